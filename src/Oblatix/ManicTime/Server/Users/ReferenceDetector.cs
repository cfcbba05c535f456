namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Finds and clears ids of deleted users kept in denormalized fields (project security data,
/// screenshot areas, screenshot serial numbers). This server keeps none of those fields yet, so
/// there is nothing to load or clear.
/// </summary>
public class ReferenceDetector
{
    public void Init(UserService userService, CancellationToken cancellationToken)
    {
    }

    public Task Init_GetScreenshotAreas() => Task.CompletedTask;

    public Task Init_GetScreenshotSerialNumberDatas() => Task.CompletedTask;

    public Task UpdateProjectSecurityDatas() => Task.CompletedTask;

    public Task UpdateScreenshotAreas() => Task.CompletedTask;

    public Task UpdateScreenshotSerialNumberDatas() => Task.CompletedTask;
}
