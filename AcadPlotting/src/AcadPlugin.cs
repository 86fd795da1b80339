/*
 * Hosts the plotting plugin inside AutoCAD: AutoCAD calls Initialize and Terminate through
 * IExtensionApplication, and the other overrides are hooks of the EplotApplication base class.
 * LoadConfig rebuilds the shared Singleton<Config> from ApplicationConfig.json and fills its
 * plotter target paths from the ACADPREFIX support-path list. GetPlotterPackPath then adds the
 * pack paths and saves the config. InitService registers the AutoCAD-specific implementations with
 * CoreServiceLocator, including an authorization manager chosen by a Config flag. Several methods
 * read ACADPREFIX separately to find a roaming product folder, an AppData Support folder for icons
 * and a fonts folder, and Initialize and Terminate attach and detach ReplaceCadFonts on
 * DocumentCreated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DevExpress.Xpf.Core;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.UI.Other;
using Plotting;

namespace AcadPlotting
{
    public partial class AcadPlugin : EplotApplication, Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public override void Initialize()
        {
            // 中文注释：启动一次写入权限探针（Program Files 下通常不可写）
            {
                // The probe reports the path it tried through file; a failure only raises an alert
                // box, and initialization carries on.
                if (!EplotPlugin_Cad_Core.Common.WriteProbe.CanWriteDirectory(out var file))
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                        "【易普出图】提示\n当前目录不可写（可能在 Program Files 下）：\n" + file +
                        "\n请以管理员启动。\n");
                }
            }
            base.Initialize();
            new ToolboxLispHost().VerifyTrustedFolder(Singleton<Config>.Instance.AutoLispSavePath);
            // Terminate removes this same method group from the same instance, so the two lines
            // must stay matched or the handler stays attached after shutdown.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += this.ReplaceCadFonts;
            Singleton<Logger>.Instance.Debug("成功加载插件");
        }

        public override void CheckUnReadUserMessage()
        {
            // 启动时异步检查未读消息/广播，支持系统托盘通知
            EplotPlugin_Cad_ViewPlus.UI.Other.StartupUnreadNotification.CheckAsync();
        }

        public override void InitService()
        {
            // 注册自定义IMessageBox
            InvokeUiThreadService.RegisterFactory(new ViewInvokeUiThreadFactory(new EplotPlugin_Cad_ViewPlus.VoidWindow()));
            CoreServiceLocator.RegisterFactory(PlotterFactory.Instance);
            CoreServiceLocator.RegisterCadTableOperation(new TableToleranceDetector(0.1f));
            CoreServiceLocator.RegisterTableBuilder(new AutoCadTableBuilder());
            CoreServiceLocator.RegisterCustomSplashManager(EplotPlugin_Cad_ViewPlus.Common.CustomSplashManager.Instance);
            CoreServiceLocator.RegisterDrawingDirectoryGenerator(new DrawingDirectoryGenerator());
            CoreServiceLocator.RegisterEntityPropertyPick(new EntityPropertyPicker());
            // The offline-or-online choice is made here, once, from
            // Config.UseOfflineAuthentication; changing that flag later does not replace the
            // registered manager unless InitService runs again.
            CoreServiceLocator.RegisterAuthorizationManager(this.RegisterAuthorizationManagerEvents());
            CoreServiceLocator.RegisterCommandFactory(new CommandHandlers());
            CoreServiceLocator.RegisterUiInteractionService(new UiInteractionService());
        }

        public override IAuthorizationManager RegisterAuthorizationManagerEvents()
        {
            return Singleton<Config>.Instance.UseOfflineAuthentication ? this.RegisterOfflineAuthorizationManagerEvents() : this.RegisterOnlineAuthorizationManagerEvents();
        }

        private IAuthorizationManager RegisterOnlineAuthorizationManagerEvents()
        {
            return AuthorizationPromptWindow.CreateManager();
        }

        private IAuthorizationManager RegisterOfflineAuthorizationManagerEvents()
        {
            OfflineAuthorizationManager offlineAuthorizationManager = new OfflineAuthorizationManager();
            // Each LicenseErrorType gets its own message, except that LicenseInvalid and
            // LicenseParseError share one; any type not listed falls to the default, which appends
            // the event's own Message.
            offlineAuthorizationManager.LicenseErrorOccurred += async (sender, e) =>
            {
                string message;
                string title = "离线授权错误";

                switch (e.ErrorType)
                {
                    case LicenseErrorType.FileNotFound:
                        message = "未找到离线授权文件 License.lic。\n\n请将授权文件放到插件目录后重试。";
                        break;
                    case LicenseErrorType.FileEmpty:
                        message = "授权文件为空或内容无效。\n\n请确认 License.lic 是否被破坏或覆盖。";
                        break;
                    case LicenseErrorType.DecryptFailed:
                        message = "授权文件解密失败。\n\n可能是授权文件被修改，或加密密钥不一致。";
                        break;
                    case LicenseErrorType.LicenseInvalid:
                    case LicenseErrorType.LicenseParseError:
                        message = "授权文件解析错误。\n\n请确认未手动修改授权文件，或重新申请授权。";
                        break;
                    case LicenseErrorType.MachineCodeMismatch:
                        message = "当前机器的机器码与授权文件不匹配。\n\n请确认授权文件是否来自本机，或重新申请绑定本机的授权。";
                        break;
                    case LicenseErrorType.NotYetValid:
                        message = "授权尚未生效。\n\n请检查本机系统时间，或确认授权起始日期。";
                        break;
                    case LicenseErrorType.Expired:
                        message = "授权已过期。\n\n请联系管理员续费或重新申请授权。";
                        break;
                    case LicenseErrorType.TimeSpoofingDetected:
                        message = "检测到系统时间异常（可能被回调）。\n\n已阻止使用授权功能，请恢复正确时间后重试。";
                        break;
                    case LicenseErrorType.UsageSaveFailed:
                        message = "授权使用记录保存失败。\n\n可以继续尝试使用，但建议检查磁盘权限。";
                        break;
                    case LicenseErrorType.InvalidRoleType:
                        message = "授权文件中的角色类型无法识别。\n\n请确认授权文件是否来自正确版本的授权服务。";
                        break;
                    case LicenseErrorType.OnlineFunctionNotAvailable:
                        message = "该功能不支持离线授权，请连接网络后使用此功能。";
                        break;
                    default:
                        message = "发生未知的授权错误。\n\n" + e.Message;
                        break;
                }

                // DXMessageBox.Show is modal, so the handler does not finish until the user closes
                // the box.
                DXMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            };

            return offlineAuthorizationManager;
        }

        public override void LoadTheme()
        {
            RegestryThemeHelper.RegestryCommonTheme();
        }

        public override void Terminate()
        {
            // Windows tracked by TerminateExitWindowManager are disposed before the
            // DocumentCreated handler is detached.
            Singleton<TerminateExitWindowManager>.Instance.DissposeAll();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= this.ReplaceCadFonts;
        }

        public override void CheckUpdate()
        {
            VersionData appversionData = new VersionData();
            EplotApplicationUpdater updater = new EplotApplicationUpdater("acad");
            // appversionData is filled through ref by the check, and the dialog appears only when
            // an update is reported. DoUpdate runs only on a true result, so closing the window
            // (null) or cancelling (false) skips it. An exception from the check, the dialog or
            // the update goes to a plain message box instead of reaching the caller.
            try
            {
                // 先调用检查是否有更新
                if (updater.CheckApplicatiionUpdate(ref appversionData))
                {
                    CheckUpdateWindow checkupdateWindow = new CheckUpdateWindow(appversionData);
                    bool? dialogResult = checkupdateWindow.ShowDialog();
                    if (dialogResult == true)
                    {
                        updater.DoUpdate();
                    }
                }
            }
            catch (Exception err)
            {
                System.Windows.Forms.MessageBox.Show(err.Message);
            }
        }

        public override void CheckSetUpPlotterSupport()
        {
            Acad_SetupPlotterSupportHandler setupPlotterSupportHandler = new Acad_SetupPlotterSupportHandler();
            // The two plotter supports are set up independently; each one that reports success
            // calls RefreshLists with a fresh model-type PlotSettings, so AutoCAD re-reads its
            // plot device lists.
            if (setupPlotterSupportHandler.SetUpPlotterSupport("Acad_Eplot"))
            {
                PlotSettingsValidator.Current.RefreshLists(new PlotSettings(true));
            }
            if (setupPlotterSupportHandler.SetUpPlotterSupport("Acad_DWF_Eplot"))
            {
                PlotSettingsValidator.Current.RefreshLists(new PlotSettings(true));
            }
        }

        public override void LoadConfig()
        {
            var configPath = Config.ApplicationPath + "\\ApplicationConfig.json";
            // File.ReadAllText throws if the JSON file is missing. The deserialized object
            // replaces the singleton instance as a whole, and CadType and CadVersion are set
            // afterwards, so any JSON values for them are overwritten.
            var configJson = File.ReadAllText(configPath);
            Singleton<Config>.Instance = Newtonsoft.Json.JsonConvert.DeserializeObject<Config>(configJson);
            Singleton<Config>.Instance.CadType = "Acad";
            Singleton<Config>.Instance.CadVersion = this.GetCadVersion();

            var roaming = Singleton<Config>.Instance.RoamingCadPatterns;
            // Null or blank patterns are dropped; when none remain, including when the JSON has no
            // list at all, the two built-in roaming patterns are used instead.
            var validRoaming = roaming?.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();

            if (validRoaming == null || validRoaming.Length == 0)
            {
                validRoaming =
                [
                    "\\Roaming\\Autodesk\\AutoCAD Mechanical ",
                    "\\Roaming\\Autodesk\\"
                ];
            }
            // ACADPREFIX is AutoCAD's semicolon-separated list of support search folders; the
            // as-cast gives null for a non-string value, which ExtractAutodeskPath turns into an
            // empty result.
            string? acadPrefix = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .GetSystemVariable("ACADPREFIX") as string;

            Singleton<Logger>.Instance.Debug($"ACADPREFIX: {acadPrefix}");

            // ACAD 支持文件路径
            var acadPath = ExtractAutodeskPath(acadPrefix, validRoaming);

            // 设置整图打印参数PCP、PC3存储路径
            var defaultPrinterPath = string.IsNullOrEmpty(acadPath) ? string.Empty : acadPath + "Plotters\\";
            Singleton<Logger>.Instance.Debug($"Default Printer Path: {defaultPrinterPath}");
            // When no product folder was found, both derived paths are empty, and Pc3TargetPath
            // and PmpTargetPath keep whatever the JSON supplied; for acadPath
            // ...\Autodesk\Product\enu\ the PC3 path becomes ...\enu\Plotters\.
            if (!string.IsNullOrEmpty(defaultPrinterPath))
            {
                Singleton<Config>.Instance.Pc3TargetPath = PathConvertor.EnsureTrailingBackslash(defaultPrinterPath);
            }

            // 设置单图打印参数PMP、PCP存储路径
            var currentPmpPath =
                (string.IsNullOrEmpty(acadPath) ? string.Empty : acadPath + @"Plotters\PMP Files\");
            Singleton<Logger>.Instance.Debug($"Default PMP Path: {currentPmpPath}");
            if (!string.IsNullOrEmpty(currentPmpPath))
            {
                Singleton<Config>.Instance.PmpTargetPath = PathConvertor.EnsureTrailingBackslash(currentPmpPath);

                // Only the PMP folder is created on demand; the Plotters folder used for PC3 files
                // is not created here.
                if (!Directory.Exists(currentPmpPath))
                {
                    Directory.CreateDirectory(currentPmpPath);
                }
            }
        }

        /// <summary>
        /// Returns the product root folder of the first ACADPREFIX entry containing any pattern,
        /// with a trailing backslash, or an empty string. Example: the entry
        /// C:\Users\x\AppData\Roaming\Autodesk\Product\enu\Support\ matches \Roaming\Autodesk\ and
        /// is trimmed to ...\enu\Support. It then climbs once past Support to ...\enu and comes
        /// back as ...\Product\enu\.
        /// </summary>
        private string ExtractAutodeskPath(string? acadPrefix, IEnumerable<string> validRoamingPatterns)
        {
            // 空值 / 空白 / null 直接返回
            if (string.IsNullOrWhiteSpace(acadPrefix) || validRoamingPatterns == null)
            {
                return string.Empty;
            }

            // ACADPREFIX 用 ';' 分割多个目录，找出第一个匹配 roaming 特征的目录
            string? matchedPath = acadPrefix
                .Split(';')
                .Select(p => p.Trim())
                .FirstOrDefault(path =>
                    !string.IsNullOrWhiteSpace(path) &&
                    validRoamingPatterns.Any(pattern =>
                        !string.IsNullOrWhiteSpace(pattern) &&
                        path.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                );

            if (!string.IsNullOrEmpty(matchedPath))
            {
                // 1️⃣ 去掉末尾所有的 \ 或 /
                matchedPath = matchedPath.TrimEnd('\\', '/');

                // 2️⃣ 向上定位到“产品根目录”
                while (!string.IsNullOrEmpty(matchedPath))
                {
                    string dirName = Path.GetFileName(matchedPath);

                    if (!string.Equals(dirName, "Support", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(dirName, "SupportA", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(dirName, "Acadm", StringComparison.OrdinalIgnoreCase))
                    {
                        // 找到真正的产品根目录
                        break;
                    }

                    matchedPath = Path.GetDirectoryName(matchedPath);
                }

                // 3️⃣ 返回时补一个 '\'
                return !string.IsNullOrEmpty(matchedPath)
                    ? PathConvertor.EnsureTrailingBackslash(matchedPath)
                    : string.Empty;
            }

            return string.Empty;
        }

        private string GetCadVersion()
        {
            // The version is the last two characters of the executing assembly's name, so an
            // assembly named Plot24 gives 24; names shorter than two characters are returned
            // whole.
            string appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // 如果字符串的长度小于2，直接返回原字符串
            if (appName.Length < 2)
            {
                return appName;
            }
            // 取字符串的最后两个字符并返回
            return appName.Substring(appName.Length - 2);
        }

        public override void GetPlotterPackPath()
        {
            // ApplicationPath and the relative paths from Config are joined by plain
            // concatenation, with no separator inserted between them.
            if (!Directory.Exists(Config.ApplicationPath + Singleton<Config>.Instance.DefaultRelativeOutputPath))
            {
                Directory.CreateDirectory(Config.ApplicationPath + Singleton<Config>.Instance.DefaultRelativeOutputPath);
            }

            Singleton<Config>.Instance.Pc3PackPath = Config.ApplicationPath +
                                                     Singleton<Config>.Instance.DefaultRelativePc3PackPath +
                                                     "\\AcadPlottersPack\\";
            Singleton<Config>.Instance.PmpPackPath = Config.ApplicationPath +
                                                     Singleton<Config>.Instance.DefaultRelativePmpPackPath +
                                                     "\\AcadPlottersPack\\";

            // The config is saved after CheckConfigOutPutPdf runs, so the pack paths set above are
            // persisted together with whatever the Singleton<Config> holds at that point.
            CheckConfigOutPutPdf checkConfigOutPutPdf = new CheckConfigOutPutPdf();
            checkConfigOutPutPdf.Check();

            Singleton<Config>.Instance.SaveConfig();
        }

        public override void LoadMenu()
        {
        }

        public override void SetSystemValue()
        {
            // BACKGROUNDPLOT 0 turns off background plotting for both plot and publish, so plots
            // run in the foreground.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);
        }

        private void ExecuteCadCommand(string commandKey, bool isSilence = true, bool isPeriod = false,
            bool isInsert = false)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing, doc is null and the resulting exception is caught and logged
            // like any other. SendStringToExecute queues commandKey for the command line instead
            // of running it at once, with echo off.
            try
            {
                doc.SendStringToExecute(commandKey, true, false, false);
            }
            catch (Exception err)
            {
                Singleton<Logger>.Instance.Error(err.Message);
            }
        }

        /// <summary>
        /// 中文注释：从 ACADPREFIX 中选取第一个位于 AppData 下的 Support 目录，并复制 icon 到其 Icons 文件夹
        /// </summary>
        private void TryInstallIcons()
        {
            try
            {
                string? acadPrefix = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .GetSystemVariable("ACADPREFIX") as string;
                if (string.IsNullOrWhiteSpace(acadPrefix))
                {
                    return;
                }

                // 选择同时包含 "APPDATA" 与 "SUPPORT" 的路径
                string? chosen = acadPrefix.Split(';')
                    .FirstOrDefault(p => p.ToUpper().Contains("APPDATA") && p.ToUpper().Contains("SUPPORT"));
                if (string.IsNullOrEmpty(chosen))
                {
                    return;
                }

                string acadIconsDir = Path.Combine(chosen, "Icons");
                if (!Directory.Exists(acadIconsDir))
                {
                    Directory.CreateDirectory(acadIconsDir);
                }

                // Only .png files from the icon folder beside the plugin DLL are copied. A file
                // already present in Icons is never overwritten, so edited icons there survive a
                // reload.
                string sourceDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "icon");
                if (!Directory.Exists(sourceDir))
                {
                    return;
                }

                foreach (var file in Directory.GetFiles(sourceDir, "*.png"))
                {
                    string name = Path.GetFileName(file);
                    string dest = Path.Combine(acadIconsDir, name);
                    if (!File.Exists(dest))
                    {
                        try
                        {
                            File.Copy(file, dest);
                        }
                        catch
                        {
                            // 忽略单个拷贝失败，其余图标照常拷贝
                        }
                    }
                }
            }
            catch
            {
                // 忽略图标安装失败，避免影响主流程
            }
        }

        public override void LoadRibbonPanel()
        {
            // 先尝试安装 icon 到 ACAD Icons 文件夹
            TryInstallIcons();

            Database currentDwg = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                .Database;
            // 获取当前dll目录绝对路径（因dll在cuix同目录中，故带的图标本身也带有绝对路径，可重新设计）
            string curFileDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (string.IsNullOrEmpty(curFileDir))
            {
                throw new InvalidOperationException("插件路径无效，无法获取所在目录。");
            }

            // Unloading first lets repeated calls reload the menu from the .cuix file beside the
            // DLL instead of meeting an already loaded copy of the same partial menu.
            string menuFilePath = System.IO.Path.Combine(curFileDir, "易普出图.cuix");
            Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(menuFilePath);
            Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(menuFilePath);
        }

        public override void InstallFonts()
        {
            // A file from the application's Fonts folder is copied only when no file of that name
            // is already in the first ACADPREFIX fonts folder, and every copy is announced on the
            // active document's command line. When no fonts folder is found, nothing is copied.
            string userFontPath = GetUserFontPath();
            if (string.IsNullOrEmpty(userFontPath))
            {
                return;
            }

            string appFontPath = Config.ApplicationPath + "\\Fonts";
            if (Directory.Exists(appFontPath))
            {
                DirectoryInfo fd = new DirectoryInfo(appFontPath);
                foreach (var file in fd.GetFiles())
                {
                    if (File.Exists(userFontPath + "\\" + file.Name) == false)
                    {
                        File.Copy(file.FullName, userFontPath + "\\" + file.Name, true);
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                            .WriteMessage("正在安装字体文件" + file.Name + "\n");
                    }
                }
            }
        }

        private string GetUserFontPath()
        {
            string[]? userFontspath =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX").ToString().Split(';');
            foreach (string path in userFontspath)
            {
                // The first ACADPREFIX entry whose name ends in "fonts" (ignoring case) is taken;
                // a trailing backslash or slash is ignored.
                if (path.ToLower().TrimEnd('\\', '/').EndsWith("fonts"))
                {
                    return path;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true when fileName exists in the fonts folder as given or with .shx appended, or
        /// as a path of its own; romans, for example, is found as ...\fonts\romans.shx. With no
        /// fonts folder in ACADPREFIX the result is false, even if the third test would pass.
        /// </summary>
        private bool IsExsitFont(string fileName)
        {
            string userFontPath = GetUserFontPath();
            if (!string.IsNullOrEmpty(userFontPath))
            {
                if (File.Exists(userFontPath + "\\" + fileName)
                    || File.Exists(userFontPath + "\\" + fileName + ".shx")
                    || File.Exists(fileName))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
