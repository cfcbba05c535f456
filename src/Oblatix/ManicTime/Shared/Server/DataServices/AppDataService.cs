namespace Oblatix.ManicTime.Shared.Server.DataServices;

public static class AppDataService
{
    /// <summary>This server's id, which user sources of this server carry; new at each start.</summary>
    public static Guid ServerId { get; } = Guid.NewGuid();
}
