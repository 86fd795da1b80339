/*
 * Builds throwaway plug-in folders in the temp directory from the build's ApplicationConfig.json
 * and points both Config.ApplicationPath and the Config singleton at them. The tests then drive
 * AcadPlugin's startup steps: Initialize/Terminate, LoadConfig, InstallFonts and its private
 * ExtractAutodeskPath through reflection. They also test Acad_SetupPlotterSupportHandler and
 * EplotApplicationUpdater, the latter against a local HttpListener. Each test sets the ACADPREFIX
 * system variable to control which support and font folders the plug-in derives paths from. State
 * passes through the static App, the Config singleton and the config file written to the plug-in
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AcadPlotting;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using Newtonsoft.Json;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    public class PluginLoadTests
    {
        /// <summary>
        /// Appended to a temp root to imitate the per-user roaming support folder. Plotter targets
        /// derived from ACADPREFIX are expected under this folder.
        /// </summary>
        private const string Roaming = "\\AppData\\Roaming\\Autodesk\\AutoCAD 2026\\R25.1\\enu\\";

        // A plug-in folder with the shipped config (changed by edit) set as Config.ApplicationPath.
        internal static string NewPluginFolder(Action<Config> edit = null)
        {
            // App is reset before anything else, so every folder starts with a fresh application
            // state.
            App.Reset();
            // A GUID in "N" format (32 hex digits, no dashes) keeps each test's root separate.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string plugin = root + "\\plugin";
            Directory.CreateDirectory(plugin);
            Config.ApplicationPath = plugin;
            // The edit is applied before the config is both saved and installed as the singleton,
            // so the file and the in-memory config agree.
            var config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(Path.Combine(BuiltFolder, "ApplicationConfig.json")));
            edit?.Invoke(config);
            File.WriteAllText(plugin + "\\ApplicationConfig.json", JsonConvert.SerializeObject(config));
            Singleton<Config>.Instance = config;
            return root;
        }

        // The build output; the runner may load a shadow copy of the dll from elsewhere.
        private static string BuiltFolder => Path.GetDirectoryName(new Uri(typeof(AcadPlugin).Assembly.CodeBase).LocalPath);

        private static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// Returns "font|bigfont" for the named text style. An empty big font gives, for example,
        /// "txt|".
        /// </summary>
        private static string StyleFont(Document doc, string style)
        {
            var table = (TextStyleTable)doc.Database.TextStyleTableId.GetObject(OpenMode.ForRead);
            var record = (TextStyleTableRecord)table[style].GetObject(OpenMode.ForRead);
            return record.FileName + "|" + record.BigFontFileName;
        }

        [Fact]
        public void Initialize_SetsUpThePlugin_AndTerminateStopsFontReplacement()
        {
            // No web service here: the startup calls that would ask one fail at once.
            string root = NewPluginFolder(c => { c.AutoLispSavePath = Config.ApplicationPath + "\\AutoLisp"; c.ServerUrl = ""; });
            // This folder stands in for the product's installed Fonts folder, which ACADPREFIX
            // lists second.
            string plugin = Config.ApplicationPath, fonts = root + "\\Program Files\\Autodesk\\AutoCAD 2026\\Fonts";
            foreach (string name in new[] { "Acad_Eplot", "Acad_DWF_Eplot" })
            {
                // Each pack file holds its own name and extension as text, so the copied targets
                // can be identified by their content.
                Write(plugin + "\\Plotters\\AcadPlottersPack\\" + name + ".pc3", name + " pc3");
                Write(plugin + "\\Plotters\\AcadPlottersPack\\" + name + ".pmp", name + " pmp");
            }
            // The plug-in ships simplex and gbcbig, while the installed Fonts folder starts with
            // only txt.
            Write(plugin + "\\Fonts\\simplex.shx", "simplex");
            Write(plugin + "\\Fonts\\gbcbig.shx", "gbcbig");
            Write(fonts + "\\txt.shx", "txt");
            Directory.CreateDirectory(root + Roaming + "Support");
            App.SetSystemVariable("ACADPREFIX", root + Roaming + "Support\\;" + fonts + "\\;");
            // The template's EP style points at fonts that exist nowhere, so a document opened
            // from it needs replacement fonts.
            var db = new Database();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
                var style = new TextStyleTableRecord { Name = "EP", FileName = "nofont.shx", BigFontFileName = "nobig.shx" };
                table.Add(style);
                tr.AddNewlyCreatedDBObject(style, true);
                tr.Commit();
            }
            string template = root + "\\template.dwg";
            db.SaveAs(template, DwgVersion.Current);
            App.DocumentManager.Add("");
            // LoadRibbonPanel looks beside the loaded dll, where the menu ships.
            string loaded = Path.GetDirectoryName(typeof(AcadPlugin).Assembly.Location);
            // When the runner has shadow-copied the dll, the menu file is copied next to the
            // loaded copy.
            if (loaded != BuiltFolder) File.Copy(Path.Combine(BuiltFolder, "易普出图.cuix"), Path.Combine(loaded, "易普出图.cuix"), true);

            var acad = new AcadPlugin();
            acad.Initialize();
            Document replaced;
            try
            {
                // Opened while the plug-in is active, so font replacement applies to this
                // document. Terminate sits in finally so it runs even if opening fails.
                replaced = App.DocumentManager.Add(template);
            }
            finally
            {
                acad.Terminate();
            }
            // Opened after Terminate, so it must keep its original fonts and receive no commands.
            Document untouched = App.DocumentManager.Add(template);

            Config config = Singleton<Config>.Instance;
            // Separators are normalised because the derived paths may mix '/' and '\'.
            string target = (root + Roaming + "Plotters\\").Replace('/', '\\');
            Assert.Equal(target, config.Pc3TargetPath.Replace('/', '\\'));
            Assert.Equal(target + "PMP Files\\", config.PmpTargetPath.Replace('/', '\\'));
            Assert.Equal("26", config.CadVersion);
            Assert.True(Directory.Exists(config.PmpTargetPath) && Directory.Exists(plugin + "\\Output"));
            var saved = JsonConvert.DeserializeObject<Config>(File.ReadAllText(plugin + "\\ApplicationConfig.json"));
            Assert.Equal(plugin + "\\Plotters\\AcadPlottersPack\\", saved.Pc3PackPath);
            Assert.Equal(plugin + "\\Plotters\\AcadPlottersPack\\", saved.PmpPackPath);
            Assert.Equal(plugin + "\\Output", saved.OutputPath);
            Assert.Equal("Acad_DWF_Eplot pmp", File.ReadAllText(config.PmpTargetPath + "Acad_DWF_Eplot.pmp"));
            Assert.Equal("Acad_Eplot pc3", File.ReadAllText(config.Pc3TargetPath + "Acad_Eplot.pc3"));
            Assert.Equal(2, PlotSettingsValidator.Current.RefreshCount);
            // gbcbig was missing from the installed Fonts folder, so it was copied there from the
            // plug-in.
            Assert.Equal("gbcbig", File.ReadAllText(fonts + "\\gbcbig.shx"));
            string menu = Assert.Single(Autodesk.AutoCAD.ApplicationServices.Application.LoadedMenus);
            Assert.Equal("易普出图.cuix", Path.GetFileName(menu));
            Assert.Equal(0, Convert.ToInt32(App.GetSystemVariable("BACKGROUNDPLOT")));
            Assert.Contains(plugin + "\\AutoLisp\\...", App.GetSystemVariable("TRUSTEDPATHS").ToString().Split(';'));
            // The empty ServerUrl must not produce any alert during startup.
            Assert.Empty(App.Alerts);

            // EP's missing fonts are swapped for the plug-in's, Standard keeps txt because that
            // font exists, and a single REGEN is sent to redraw.
            Assert.Equal("simplex.shx|gbcbig.shx", StyleFont(replaced, "EP"));
            Assert.Equal("txt|", StyleFont(replaced, "Standard"));
            Assert.Equal(new[] { "REGEN " }, replaced.SentStrings);
            Assert.Equal("nofont.shx|nobig.shx", StyleFont(untouched, "EP"));
            Assert.Empty(untouched.SentStrings);
        }

        [Fact]
        public void Initialize_WithNoFontsFolderKnown_ReplacesNoFont()
        {
            string root = NewPluginFolder(c => c.ServerUrl = "");
            // ACADPREFIX lists only the support folder here, so there is no fonts folder to
            // install into or replace from.
            App.SetSystemVariable("ACADPREFIX", root + Roaming + "Support\\;");
            App.DocumentManager.Add("");
            var acad = new AcadPlugin();
            acad.Initialize();

            Document opened = App.DocumentManager.Add("");
            acad.Terminate();

            Assert.Equal("txt|", StyleFont(opened, "Standard"));
            Assert.Empty(opened.SentStrings);
        }

        [Theory]
        [InlineData("C:\\Users\\u\\AppData\\Roaming\\Autodesk\\AutoCAD 2026\\R25.1\\enu\\Support", "C:\\Users\\u\\AppData\\Roaming\\Autodesk\\AutoCAD 2026\\R25.1\\enu\\")]
        [InlineData("C:\\Program Files\\Autodesk\\AutoCAD 2026\\Support;C:\\A\\Roaming\\Autodesk\\AutoCAD 2026\\enu\\SupportA\\\\/", "C:\\A\\Roaming\\Autodesk\\AutoCAD 2026\\enu\\")]
        [InlineData("C:\\A\\Roaming\\Autodesk\\AutoCAD Mechanical 2026\\chs\\Acadm\\Support\\", "C:\\A\\Roaming\\Autodesk\\AutoCAD Mechanical 2026\\chs\\")]
        [InlineData("C:\\Program Files\\Autodesk\\AutoCAD 2026\\Support;C:\\Fonts", "")]
        [InlineData(" ", "")]
        public void ExtractAutodeskPath_ClimbsToTheProductRoot(string prefix, string expected)
        {
            // The method is private and per-instance, so it is fetched by reflection. A failure
            // inside it surfaces as a TargetInvocationException.
            MethodInfo extract = typeof(AcadPlugin).GetMethod("ExtractAutodeskPath", BindingFlags.Instance | BindingFlags.NonPublic);
            // The more specific Mechanical pattern is listed first.
            string[] patterns = { "\\Roaming\\Autodesk\\AutoCAD Mechanical ", "\\Roaming\\Autodesk\\" };
            var result = (string)extract.Invoke(new AcadPlugin(), new object[] { prefix, patterns });
            // For example, "...\Roaming\Autodesk\AutoCAD 2026\R25.1\enu\Support" gives
            // "...\AutoCAD 2026\R25.1\enu\". A prefix with no matching entry, or one that is only
            // whitespace, gives "".
            Assert.Equal(expected, result.Replace('/', '\\'));
        }

        [Theory]
        [InlineData(new string[0], Roaming + "Support", true)]
        [InlineData(new[] { " " }, Roaming + "Support", true)]
        [InlineData(new[] { "\\Custom\\" }, Roaming + "Support", false)]
        [InlineData(new string[0], "\\Program Files\\Autodesk\\AutoCAD 2026\\Support", false)]
        public void LoadConfig_DerivesTargetsFromAcadPrefix_OrKeepsTheFilesPaths(string[] patterns, string prefix, bool derived)
        {
            // The targets start as X:\ paths, so a derived value and a kept one can be told apart.
            string root = NewPluginFolder(c =>
            {
                c.RoamingCadPatterns = patterns.ToList();
                c.Pc3TargetPath = "X:\\pc3\\";
                c.PmpTargetPath = "X:\\pmp\\";
            });
            App.SetSystemVariable("ACADPREFIX", root + prefix);
            new AcadPlugin().LoadConfig();
            Config config = Singleton<Config>.Instance;
            Assert.Equal(derived ? (root + Roaming + "Plotters\\").Replace('/', '\\') : "X:\\pc3\\", config.Pc3TargetPath.Replace('/', '\\'));
            Assert.Equal(derived, config.PmpTargetPath != "X:\\pmp\\");
            // The PMP Files folder is created only when the targets are derived.
            Assert.Equal(derived, Directory.Exists(root + Roaming + "Plotters\\PMP Files"));
        }

        [Theory]
        [InlineData("pmp", false)]
        [InlineData("pmp changed", true)]
        public void SetUpPlotterSupport_CopiesOnlyWhenAFileDiffers(string targetPmp, bool copied)
        {
            string root = NewPluginFolder();
            Config config = Singleton<Config>.Instance;
            // Pack folder and targets are set to separate paths under root. The pc3 copy matches
            // its pack file, and only the pmp may differ.
            config.Pc3PackPath = config.PmpPackPath = root + "\\pack\\";
            config.Pc3TargetPath = root + "\\pc3\\";
            config.PmpTargetPath = root + "\\pmp\\";
            Write(root + "\\pack\\Acad_Eplot.pc3", "pc3");
            Write(root + "\\pack\\Acad_Eplot.pmp", "pmp");
            Write(root + "\\pc3\\Acad_Eplot.pc3", "pc3");
            Write(root + "\\pmp\\Acad_Eplot.pmp", targetPmp);

            // The result is true only when a copy happened. After the call, the target pmp matches
            // the pack in both cases.
            Assert.Equal(copied, new Acad_SetupPlotterSupportHandler().SetUpPlotterSupport("Acad_Eplot"));
            Assert.Equal("pmp", File.ReadAllText(root + "\\pmp\\Acad_Eplot.pmp"));
            // A name with no pack files gives false.
            Assert.False(new Acad_SetupPlotterSupportHandler().SetUpPlotterSupport("Acad_Missing"));
        }

        [Fact]
        public void InstallFonts_NeverOverwritesAUserFont()
        {
            string root = NewPluginFolder();
            Write(Config.ApplicationPath + "\\Fonts\\hztxt.shx", "plugin");
            Write(Config.ApplicationPath + "\\Fonts\\new.shx", "plugin");
            Write(root + "\\Fonts\\hztxt.shx", "user");
            // The second ACADPREFIX entry is the fonts folder that InstallFonts writes into.
            App.SetSystemVariable("ACADPREFIX", root + "\\Support\\;" + root + "\\Fonts\\;");
            App.DocumentManager.Add("");

            new AcadPlugin().InstallFonts();

            Assert.Equal("user", File.ReadAllText(root + "\\Fonts\\hztxt.shx"));
            // Fonts the user lacks are still added.
            Assert.Equal("plugin", File.ReadAllText(root + "\\Fonts\\new.shx"));
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read back and released
            // for the HTTP listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Theory]
        [InlineData("newer", true)]
        [InlineData("same", false)]
        [InlineData("unreachable", false)]
        public void CheckApplicatiionUpdate_TrueOnlyForANewerVersion(string server, bool newer)
        {
            NewPluginFolder();
            Singleton<Config>.Instance.ServerUrl = "http://127.0.0.1:" + FreePort() + "/";
            var updater = new EplotApplicationUpdater("acad");
            Version current = updater.CurrentVersion;
            // "newer" raises the major version by one, and "same" reports the current version.
            string version = (server == "newer" ? new Version(current.Major + 1, 0) : current).ToString();
            string asked = null;
            var http = new HttpListener();
            Task serving = Task.CompletedTask;
            // When the server is "unreachable" nothing listens on the port, so the request fails
            // and the check returns false.
            if (server != "unreachable")
            {
                http.Prefixes.Add(Singleton<Config>.Instance.ServerUrl);
                http.Start();
                // The server answers exactly one request, records its path and query, and replies
                // with a JSON object holding Success and Data.
                serving = Task.Run(() =>
                {
                    HttpListenerContext context = http.GetContext();
                    asked = context.Request.Url.PathAndQuery;
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Success = true, Data = new VersionData { Version = version, ReleaseNotes = "notes", DownloadUrl = "setup.exe" } }));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
            }
            var data = new VersionData();
            try
            {
                // data is filled only when the server reports a newer version.
                Assert.Equal(newer, updater.CheckApplicatiionUpdate(ref data));
                // Waits up to five seconds so the recorded request path is set before it is
                // checked.
                serving.Wait(5000);
            }
            finally
            {
                // The listener was never started in the unreachable case, hence the IsListening
                // check.
                if (http.IsListening) http.Stop();
            }
            Assert.Equal(newer ? version : null, data.Version);
            // The query's app value matches the name given to the updater's constructor.
            Assert.Equal(server == "unreachable" ? null : "/api/app/version?app=acad", asked);
        }
    }
}
