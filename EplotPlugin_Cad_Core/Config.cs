/*
 * Holds the plugin settings, with their defaults set in initializers, and saves them as indented
 * JSON to ApplicationConfig.json in the plugin directory. ApplicationPath is static, so Json.NET
 * does not write it by default; it is shared by every instance and by other helpers such as
 * WriteProbe. Every public instance property is written out, including values computed by getters.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Enum;
using Newtonsoft.Json;

namespace EplotPlugin_Cad_Core
{
    /// <summary>
    /// 插件配置，读写插件目录下的 ApplicationConfig.json
    /// </summary>
    public class Config
    {
        /// <summary>
        /// 插件 dll 所在目录，末尾不带反斜杠
        /// </summary>
        public static string ApplicationPath { get; set; } = Path.GetDirectoryName(typeof(Config).Assembly.Location);

        /// <summary>
        /// Default CAD type; the config file can replace it with a stored value.
        /// </summary>
        public string CadType { get; set; } = "Acad";
        public string CadVersion { get; set; } = "";

        // 路径
        private string autoLispSavePath = "";

        /// <summary>工具箱 LISP 脚本目录，未配置时为插件目录下的 AutoLisp</summary>
        public string AutoLispSavePath
        {
            // A blank or whitespace value falls back to ApplicationPath\AutoLisp. Because
            // SaveConfig serializes through this getter, the fallback path is written to the file
            // and is stored explicitly from then on.
            get => string.IsNullOrWhiteSpace(autoLispSavePath) ? Path.Combine(ApplicationPath, "AutoLisp") : autoLispSavePath;
            set => autoLispSavePath = value;
        }
        public string OutputPath { get; set; } = "";
        /// <summary>
        /// The relative default paths begin with a backslash.
        /// </summary>
        public string DefaultRelativeOutputPath { get; set; } = "\\Output";
        public string DefaultRelativePc3PackPath { get; set; } = "\\Plotters";
        public string DefaultRelativePmpPackPath { get; set; } = "\\Plotters";
        public string Pc3PackPath { get; set; } = "";
        public string PmpPackPath { get; set; } = "";
        public string Pc3TargetPath { get; set; } = "";
        public string PmpTargetPath { get; set; } = "";
        /// <summary>
        /// Starts as an empty list so callers can add to it without a null check.
        /// </summary>
        public List<string> RoamingCadPatterns { get; set; } = new List<string>();

        // 网络服务
        public string ServerUrl { get; set; } = "";
        public string EditionWebAppHomeURL { get; set; } = "";
        public string EplotWebUserUrl { get; set; } = "";
        public string EplotHelpUrl { get; set; } = "";
        public string EplotFeedbackURL { get; set; } = "";
        public string EplotChatURL { get; set; } = "";
        public bool UseOfflineAuthentication { get; set; }

        // 图框识别
        public List<string> IgnoreLayerNames { get; set; } = new List<string>();
        /// <summary>
        /// Default threshold of 100 drawing units for frame recognition.
        /// </summary>
        public float IgnoreLengthThreshold { get; set; } = 100f;

        // 打印
        public Enum_Type_PlotterType PlotterType { get; set; } = Enum_Type_PlotterType.SystemPrinter;
        public string PlotStyleSheet { get; set; } = "monochrome.ctb";
        public Enum_Type_ShadePlotType ShadePlotType { get; set; } = Enum_Type_ShadePlotType.none;
        public string VisualStyleName { get; set; } = "";
        /// <summary>
        /// This uses the AutoCAD ShadePlotResLevel type directly, so the config class depends on
        /// the AutoCAD API.
        /// </summary>
        public ShadePlotResLevel PlotQualityType { get; set; } = ShadePlotResLevel.Normal;
        /// <summary>
        /// Default resolution of 300.
        /// </summary>
        public int CustomDPI { get; set; } = 300;

        // 字体替换
        public string ReplaceFontName { get; set; } = "simplex.shx";
        public string ReplaceBigFontName { get; set; } = "gbcbig.shx";

        // 图纸目录模板
        public TemplateDefinition DirectoryTemplate { get; set; } = new TemplateDefinition();

        /// <summary>
        /// 保存配置到插件目录下的 ApplicationConfig.json
        /// </summary>
        public void SaveConfig()
        {
            // Overwrites the whole file on every save. An IO failure, such as an unwritable plugin
            // directory, propagates to the caller as an exception.
            File.WriteAllText(Path.Combine(ApplicationPath, "ApplicationConfig.json"), JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
