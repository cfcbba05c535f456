namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The server a tracker connects to.
/// </summary>
public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}
