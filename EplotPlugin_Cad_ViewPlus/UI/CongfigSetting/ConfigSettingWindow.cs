/*
 * Edits the shared Config singleton through a form built in code. The constructor copies the
 * current values into the controls, formatting numbers with the invariant culture. Save parses and
 * checks the two numeric fields, writes every field back to the singleton, persists it with
 * SaveConfig, and closes only on success. Cancel closes without touching Config, because nothing
 * is written before Save.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Enum;
using EplotPlugin_Cad_ViewPlus.Common;

namespace EplotPlugin_Cad_ViewPlus.UI.CongfigSetting
{
    /// <summary>
    /// 出图设置：编辑后保存到 ApplicationConfig.json
    /// </summary>
    public class ConfigSettingWindow : Window
    {
        /// <summary>
        /// Each ComboBox lists every value of its enum, so Save casts SelectedItem straight back to
        /// that enum.
        /// </summary>
        private readonly ComboBox plotterTypeBox = new ComboBox { ItemsSource = Enum.GetValues(typeof(Enum_Type_PlotterType)) };
        private readonly TextBox styleSheetBox = new TextBox();
        private readonly TextBox outputPathBox = new TextBox();
        private readonly TextBox ignoreLengthBox = new TextBox();
        private readonly TextBox ignoreLayersBox = new TextBox { ToolTip = "多个图层以逗号分隔" };
        private readonly ComboBox shadePlotBox = new ComboBox { ItemsSource = Enum.GetValues(typeof(Enum_Type_ShadePlotType)) };
        private readonly ComboBox qualityBox = new ComboBox { ItemsSource = Enum.GetValues(typeof(ShadePlotResLevel)) };
        private readonly TextBox dpiBox = new TextBox();
        private readonly CheckBox offlineBox = new CheckBox { Content = "使用离线授权（重新加载插件后生效）" };

        public ConfigSettingWindow()
        {
            ViewHelper.Setup(this, "出图设置", 480);
            Config config = Singleton<Config>.Instance;
            plotterTypeBox.SelectedItem = config.PlotterType;
            styleSheetBox.Text = config.PlotStyleSheet;
            outputPathBox.Text = config.OutputPath;
            ignoreLengthBox.Text = config.IgnoreLengthThreshold.ToString(CultureInfo.InvariantCulture);
            // Layer names are shown joined with commas, and Save splits them back into a list.
            ignoreLayersBox.Text = string.Join(",", config.IgnoreLayerNames);
            shadePlotBox.SelectedItem = config.ShadePlotType;
            qualityBox.SelectedItem = config.PlotQualityType;
            dpiBox.Text = config.CustomDPI.ToString(CultureInfo.InvariantCulture);
            offlineBox.IsChecked = config.UseOfflineAuthentication;

            // The browse button is docked right before the text box is added, so the text box, as
            // the DockPanel's last child, fills the remaining width.
            var outputRow = new DockPanel();
            var browse = ViewHelper.Button("...", (s, e) => BrowseOutput());
            browse.MinWidth = 30;
            browse.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            outputRow.Children.Add(browse);
            outputRow.Children.Add(outputPathBox);

            var grid = new Grid();
            ViewHelper.AddRow(grid, "出图设备：", plotterTypeBox);
            ViewHelper.AddRow(grid, "打印样式表：", styleSheetBox);
            ViewHelper.AddRow(grid, "输出目录：", outputRow);
            ViewHelper.AddRow(grid, "忽略长度阈值：", ignoreLengthBox);
            ViewHelper.AddRow(grid, "忽略图层：", ignoreLayersBox);
            ViewHelper.AddRow(grid, "着色打印：", shadePlotBox);
            ViewHelper.AddRow(grid, "打印质量：", qualityBox);
            ViewHelper.AddRow(grid, "DPI：", dpiBox);
            ViewHelper.AddRow(grid, "授权：", offlineBox);

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(grid);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("保存", (s, e) => Save()),
                ViewHelper.Button("取消", (s, e) => Close())));
            Content = panel;
        }

        private void BrowseOutput()
        {
            // The dialog opens at the folder in the box, and the box changes only when OK is
            // pressed.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = outputPathBox.Text })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) outputPathBox.Text = dialog.SelectedPath;
            }
        }

        private void Save()
        {
            // Parsing with the invariant culture matches how the value was displayed. '0.5' is
            // accepted, but a comma decimal such as '0,5' fails. Negative values are rejected and
            // zero is allowed.
            if (!float.TryParse(ignoreLengthBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float ignoreLength) || ignoreLength < 0)
            {
                MessageBox.Show(this, "忽略长度阈值应为非负数字");
                return;
            }
            // DPI must be a positive whole number, such as '300'; '0' and '-1' fail.
            if (!int.TryParse(dpiBox.Text, out int dpi) || dpi <= 0)
            {
                MessageBox.Show(this, "DPI 应为正整数");
                return;
            }
            // Nothing is written to Config until both checks pass, so a rejected Save leaves the
            // singleton unchanged.
            Config config = Singleton<Config>.Instance;
            config.PlotterType = (Enum_Type_PlotterType)plotterTypeBox.SelectedItem;
            config.PlotStyleSheet = styleSheetBox.Text.Trim();
            config.OutputPath = outputPathBox.Text.Trim();
            config.IgnoreLengthThreshold = ignoreLength;
            // ASCII commas, full-width commas and semicolons all split the text, and blank entries
            // are trimmed away. For example, 'A, B，;C' becomes [A, B, C].
            config.IgnoreLayerNames = ignoreLayersBox.Text.Split(new[] { ',', '，', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            config.ShadePlotType = (Enum_Type_ShadePlotType)shadePlotBox.SelectedItem;
            config.PlotQualityType = (ShadePlotResLevel)qualityBox.SelectedItem;
            config.CustomDPI = dpi;
            config.UseOfflineAuthentication = offlineBox.IsChecked == true;
            // If saving throws, the window stays open showing the message, but the singleton
            // already holds the new values.
            try
            {
                config.SaveConfig();
                Close();
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("保存配置失败：" + ex);
                MessageBox.Show(this, "保存配置失败：" + ex.Message);
            }
        }
    }
}
