/*
 * Backs the admin setup page under ui-api/setup. There, a user with the create-setup permission
 * can view the stored deployment file, check client credentials and download a tracker settings
 * file, and every action asserts that permission first. CheckUser validates against the server's
 * own user database when authentication is ManicTime, and otherwise against Windows local or
 * domain accounts through CheckWindowsUser, turning every failure into Invalid. Post builds the
 * download from the stored deployment content and fills in the server URL from the current request
 * when it is missing.
 */
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Oblatix.CodeGeneration;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        DeploymentFileDto? deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        ArgumentChecks.Check(deploymentFile, true);
        
        return deploymentFile;
    }

    /// <summary>
    /// Returns a ClientValidStatus boxed as object: Invalid, Locked or Valid. The posted password
    /// is used only for Windows accounts, and only when updateClientPassword is true.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, [FromForm] string clientPassword, bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername)) return ClientValidStatus.Invalid;

            IGlobalAppSettingsSnapshot settings = _globalAppSettings.GetSnapshot();

            // ManicTime accounts are looked up by a lowercased key, so "Ann" and "ann" find the
            // same user; no password is checked on this path.
            if (settings.AuthenticationType() == AuthenticationType.ManicTime)
            {
                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(AuthenticationType.ManicTime,
                        clientUsername.ToLower()), cancellationToken);
 
                if (users.Length == 0) return ClientValidStatus.Invalid;

                // Returns Locked when every matching user has a lock secret. More than one
                // unlocked match makes SingleOrDefault throw, and the catch below turns that into
                // Invalid.
                ServerUser? user = users.SingleOrDefault(a => a.LockSecret == null);
                return user == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
            }

            string[] parts = clientUsername.Split('\\');
            if (parts.Length != 2) return ClientValidStatus.Invalid;

            // Without updateClientPassword, the posted password is replaced by the one stored in
            // the deployment file's server section; if that is absent, null is passed on.
            if (!updateClientPassword)
            {
                DeploymentFileDto? deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                ArgumentChecks.Check(deploymentFile, false);
                clientPassword = deploymentFile?.Server?.Password;
            }
            return CheckWindowsUser(parts[0], parts[1], clientPassword!)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Any failure, including a throwing database lookup, is logged with the username and
            // reported as Invalid rather than as an error response.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // The JSON content type and attachment header make a browser save the response as
        // ManicTimeTrackerSettings.json instead of displaying it.
        Response.ContentType = MediaTypes.ApplicationJson;

        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        // Falls back to an empty deployment file. The ??= attaches a new server section to
        // setupContent when it has none, so the Url set below is serialized.
        var setupContent=_globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var server = setupContent.Server ??= new ClientSettingsServerDto();
        if (server.Url == null)
        {
            // Built from the request's scheme and host, including any port, so the file points at
            // the address this request arrived on.
            server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        // Always sets _override to "forbid", whatever the stored content held.
        setupContent._override = "forbid";
        // Produces indented, camel-cased output that omits null properties, so unset settings do
        // not appear in the file.
        var jsonSerializerSettings =
            new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

        return Json(setupContent, jsonSerializerSettings);
        
    }
    
    
    /// <summary>
    /// Checks local accounts when the domain part matches this machine's name, ignoring case, and
    /// treats any other value as a domain. The method is Windows-only because it relies on
    /// System.DirectoryServices.AccountManagement.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string password)
    {
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;

        try
        {
            using PrincipalContext context = new(contextType, domain);
            return context.ValidateCredentials(user, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", user);
            // Errors creating the context or validating credentials are logged and count as
            // invalid credentials.
            return false;
        }
    }
}

/// <summary>
/// Holds setup form fields; the strings may be null and the flags default to false.
/// </summary>
public class SetupPostViewModel
{
    public string? ServerUrl { get; set; }
    public string? DataFolderOption { get; set; }
    public string? DataFolder { get; set; }
    public string? LogOnAs { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string? ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
