// Stands in for the hidden constant table that ReportSettings reads by number. It decodes nothing and
// holds no values: every number gives 0.
internal static class ConstantProvider
{
    public static int yyt(int id) => 0;
}
