namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The response of a request that answers nothing.
/// </summary>
public record struct Unit;
