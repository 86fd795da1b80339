/*
 * Shows the plot frames found in the active drawing, or in the given objects, as a multi-select
 * list, and runs the chosen business on the selected frames. DwgSplitPlot splits them, the other
 * modes plot them, and only RealWorldPrint offers a printer choice. Reload and Execute each build
 * a fresh plotter from the stored format and mode and hook its progress callbacks to the status
 * line. Callers' extra buttons come after Refresh and the plot button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.AbstractClass;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;

namespace EplotPlugin_Cad_ViewPlus.UI
{
    /// <summary>
    /// 当前图纸（或给定对象）的图框列表与出图按钮，单文档出图窗体和工作区共用
    /// </summary>
    internal class FramePlotPanel : UserControl
    {
        private readonly BusinessMode mode;
        private readonly List<object> objectIds;
        private readonly OutputFormat format;
        private readonly ListBox frameList = new ListBox { SelectionMode = SelectionMode.Extended, MinHeight = 200, MaxHeight = 400 };
        private readonly ComboBox printerBox = new ComboBox();
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly Button plotButton;

        public FramePlotPanel(CommandParameters parameters, BusinessMode mode, List<object> objectIds, params UIElement[] extraButtons)
        {
            this.mode = mode;
            this.objectIds = objectIds;
            format = parameters.BusinessOutPutType;

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "图框（可多选）：" });
            panel.Children.Add(frameList);
            if (mode == BusinessMode.RealWorldPrint)
            {
                var grid = new Grid();
                ViewHelper.AddRow(grid, "打印机：", printerBox);
                panel.Children.Add(grid);
            }
            panel.Children.Add(statusText);
            // The same button splits in DwgSplitPlot mode and plots otherwise; Execute disables it
            // while running.
            plotButton = ViewHelper.Button(mode == BusinessMode.DwgSplitPlot ? "拆分" : "出图", (s, e) => Execute());
            var buttons = new List<UIElement> { ViewHelper.Button("刷新", (s, e) => Reload()), plotButton };
            buttons.AddRange(extraButtons);
            panel.Children.Add(ViewHelper.ButtonRow(buttons.ToArray()));
            Content = panel;
        }

        /// <summary>重新读取图框（和打印机）</summary>
        public void Reload()
        {
            try
            {
                // Items are cleared before reading, so a failed read leaves the list empty rather
                // than stale.
                frameList.Items.Clear();
                AbstractPlotter plotter = CreatePlotter();
                List<PlotFrame> frames = plotter.GetPlotFrames(objectIds);
                foreach (PlotFrame frame in frames)
                {
                    // Each item keeps its PlotFrame in Tag for Execute. For example, frame 3
                    // measuring 420 by 297.5 shows as '3.  420 x 297.5'.
                    frameList.Items.Add(new ListBoxItem { Content = $"{frame.Number}.  {frame.Width:0.##} x {frame.Height:0.##}", Tag = frame });
                }
                // All frames start selected, so pressing plot right away handles every frame.
                frameList.SelectAll();
                // Printers are loaded only once, so later reloads keep the user's printer choice;
                // the first name is preselected.
                if (mode == BusinessMode.RealWorldPrint && printerBox.Items.Count == 0)
                {
                    printerBox.ItemsSource = plotter.GetPrinterNames();
                    printerBox.SelectedIndex = 0;
                }
                SetStatus($"共 {frames.Count} 个图框");
            }
            catch (Exception ex)
            {
                Fail("读取图框失败", ex);
            }
        }

        /// <summary>出图（或拆分）选中的图框</summary>
        public void Execute()
        {
            // Selection is read from each ListBoxItem's IsSelected, so frames come back in list
            // order.
            List<PlotFrame> frames = frameList.Items.Cast<ListBoxItem>().Where(i => i.IsSelected).Select(i => (PlotFrame)i.Tag).ToList();
            if (frames.Count == 0)
            {
                SetStatus("未选择图框");
                return;
            }
            // Outside RealWorldPrint, the printer box is never filled, so printer stays null and
            // is passed on as null.
            string printer = printerBox.SelectedItem as string;
            if (mode == BusinessMode.RealWorldPrint && string.IsNullOrEmpty(printer))
            {
                SetStatus("请选择打印机");
                return;
            }
            // The button is disabled for the run and re-enabled in finally, even when the work
            // throws.
            plotButton.IsEnabled = false;
            try
            {
                AbstractPlotter plotter = CreatePlotter();
                if (mode == BusinessMode.DwgSplitPlot)
                {
                    List<string> files = PlotService.SplitFrames(plotter, frames);
                    SetStatus($"已拆分 {files.Count} 张图纸：{Singleton<Config>.Instance.OutputPath}");
                }
                else
                {
                    int count = PlotService.PlotFrames(plotter, frames, printer);
                    // The count is the plotter's success count over the selected frames, for
                    // example 4/5. The output folder is appended except when printing to a device.
                    SetStatus($"出图完成 {count}/{frames.Count}" + (mode == BusinessMode.RealWorldPrint ? "" : "：" + Singleton<Config>.Instance.OutputPath));
                }
            }
            catch (Exception ex)
            {
                Fail("出图失败", ex);
            }
            finally
            {
                plotButton.IsEnabled = true;
            }
        }

        /// <summary>出图器按当时的设置取（输出格式为 None 时随 PlotterType）</summary>
        private AbstractPlotter CreatePlotter()
        {
            AbstractPlotter plotter = PlotService.GetPlotter(format, mode);
            // Callback indexes are zero-based, so Index 0 of Total 5 shows as 1/5. SetStatus
            // marshals to the UI thread if a callback runs on another thread.
            plotter.OnExecuteStart = d => SetStatus($"正在出图 ({d.Index + 1}/{d.Total}) {Path.GetFileName(d.FilePath)}");
            plotter.OnExportPdfEnd = d => SetStatus($"已完成 ({d.Index + 1}/{d.Total}) {Path.GetFileName(d.FilePath)}");
            return plotter;
        }

        private void SetStatus(string text)
        {
            if (Dispatcher.CheckAccess()) statusText.Text = text;
            else Dispatcher.Invoke(() => statusText.Text = text);
        }

        private void Fail(string title, Exception ex)
        {
            Singleton<Logger>.Instance.Error(title + "：" + ex);
            SetStatus(title + "：" + ex.Message);
        }
    }
}
