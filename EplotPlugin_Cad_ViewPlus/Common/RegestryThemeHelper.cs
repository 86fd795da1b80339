/*
 * Sets the DevExpress application-wide theme name to the fixed CommonThemeName each time
 * RegestryCommonTheme runs.
 */
using DevExpress.Xpf.Core;

namespace EplotPlugin_Cad_ViewPlus.Common
{
    /// <summary>
    /// 注册 DevExpress 通用主题
    /// </summary>
    public static class RegestryThemeHelper
    {
        public const string CommonThemeName = "Office2019White";

        public static void RegestryCommonTheme()
        {
            ApplicationThemeHelper.ApplicationThemeName = CommonThemeName;
        }
    }
}
