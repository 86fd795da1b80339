// Stand-in for DevExpress.Xpf.Core (not served by any registry here): only the application theme name is kept.
namespace DevExpress.Xpf.Core
{
    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }
}
