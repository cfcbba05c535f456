// Stands in for the hidden string table that ReportSettings reads by number. It decodes nothing and
// holds no text: every number gives an empty string.
internal static class StringConstants
{
    public static string yyn(int id) => string.Empty;
}
