// Stand-ins for this part's tables of hidden strings and numbers. The tables themselves are not
// shipped with the project and are not recreated (see README): every read throws, naming the table.

internal static class StringResources
{
    public static string GetString(int id) =>
        throw new InvalidOperationException($"StringResources: the table of hidden strings is not shipped with this project (entry {id}).");
}

internal static class ConstantData
{
    public static int GetInt(int id) =>
        throw new InvalidOperationException($"ConstantData: the table of hidden numbers is not shipped with this project (entry {id}).");
}
