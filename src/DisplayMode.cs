/// <summary>
/// How key bytes are written as text.
/// </summary>
internal enum DisplayMode
{
    Hex,
    Base32,
}
