// Stand-in for the launcher's hidden string table. The real table hides its strings; this one
// decodes nothing and guesses no text: each member returns its own name.
namespace Localization;

public static class StringTable
{
    public static string cP() => nameof(cP);
    public static string dd() => nameof(dd);
    public static string dE() => nameof(dE);
    public static string de() => nameof(de);
    public static string df() => nameof(df);
    public static string dD() => nameof(dD);
    public static string dF() => nameof(dF);
    public static string GetString17() => nameof(GetString17);
    public static string GetString18() => nameof(GetString18);
    public static string GetString19() => nameof(GetString19);
    public static string GetString20() => nameof(GetString20);
    public static string GetString21() => nameof(GetString21);
    public static string GetString28() => nameof(GetString28);
    public static string GetString41() => nameof(GetString41);
}
