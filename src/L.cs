/*
 * T, F and A each pass their arguments straight to the Localization method of the same name and
 * return its result.
 */
namespace RepoGeral
{
    internal static class L
    {
        internal static string T(string portuguese) => Localization.T(portuguese);
        internal static string F(string portugueseFormat, params object[] args) => Localization.F(portugueseFormat, args);
        internal static string[] A(string[] portuguese) => Localization.A(portuguese);
    }
}
