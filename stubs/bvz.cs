// Stands in for the hidden strings of CryptoHelper's file-error trace (a message format and a trace
// category). It decodes nothing and holds no text.
internal static class bvz
{
    public static readonly string xbo = string.Empty;

    public static readonly string xbp = string.Empty;
}
