namespace Oblatix.CodeGeneration;

/// <summary>
/// Names of the authentication types a server can be set to; they are also the user types.
/// </summary>
public static class AuthenticationType
{
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
    public const string OpenIdConnect = "OpenIdConnect";
}
