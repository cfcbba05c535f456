namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// A tag of a timeline (UserTimeline.Id).
/// </summary>
public class TimelineTag
{
    public int Id { get; set; }
    public int TimelineId { get; set; }
    public string Tag { get; set; } = "";
}
