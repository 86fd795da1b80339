/*
 * Builds a drawing-index table from the active drawing's plot frames. On load, it creates one
 * editable string list per frame, sized to the template's columns, and the DataGrid binds each
 * column to a list index. Generate turns each row into a dictionary keyed by column text. It then
 * calls the core generator inside the CAD interaction scopes and reports the result in the status
 * line.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_ViewPlus.Common;
using EplotPlugin_Cad_ViewPlus.Net.ViewModels;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EplotPlugin_Cad_ViewPlus.UI.CongfigSetting
{
    /// <summary>
    /// 生成图纸目录：当前图纸每个图框一行，按目录模板的列填写后插入表格
    /// </summary>
    public class DirectoryGenerateWindow : Window
    {
        /// <summary>
        /// A missing template is replaced by a new TemplateDefinition, so this field is never null.
        /// </summary>
        private readonly TemplateDefinition template = Singleton<Config>.Instance.DirectoryTemplate ?? new TemplateDefinition();
        private readonly List<List<string>> rows = new List<List<string>>();
        private readonly DataGrid rowGrid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, Height = 320 };
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };

        public DirectoryGenerateWindow()
        {
            ViewHelper.Setup(this, "生成图纸目录", 700);
            for (int i = 0; i < template.Columns.Count; i++)
            {
                // Each column binds to index i of its row list; for example, the third column
                // binds to '[2]'. TwoWay with LostFocus writes an edit back into the list when the
                // cell loses focus.
                rowGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = template.Columns[i].ColumnText,
                    Binding = new Binding("[" + i + "]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                });
            }
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(rowGrid);
            panel.Children.Add(statusText);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("生成", (s, e) => Generate()),
                ViewHelper.Button("关闭", (s, e) => Close())));
            Content = panel;
            // Frames are read when the window has loaded, not in the constructor.
            Loaded += (s, e) => LoadFrames();
        }

        private void LoadFrames()
        {
            if (template.Columns.Count == 0)
            {
                statusText.Text = "目录模板没有列，请先配置目录模板";
                return;
            }
            try
            {
                List<PlotFrame> frames = PlotService.GetPlotter(OutputFormat.None).GetPlotFrames();
                // 第一列预填图框序号，其余留空
                for (int i = 0; i < frames.Count; i++)
                {
                    var row = new List<string> { (i + 1).ToString() };
                    // Every row is padded to the column count, which keeps the index bindings and
                    // row[c] in Generate within range.
                    for (int c = 1; c < template.Columns.Count; c++) row.Add("");
                    rows.Add(row);
                }
                rowGrid.ItemsSource = rows;
                statusText.Text = $"共 {frames.Count} 个图框";
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("读取图框失败：" + ex);
                statusText.Text = "读取图框失败：" + ex.Message;
            }
        }

        private void Generate()
        {
            // Returns without doing anything before frames have loaded, or when the drawing has no
            // frames.
            if (rows.Count == 0) return;
            // Commits any cell still being edited, so its text is in rows before they are read.
            rowGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var data = new List<Dictionary<string, string>>();
            foreach (List<string> row in rows)
            {
                var item = new Dictionary<string, string>();
                // Keys are column texts, and a null text becomes an empty key. Two columns with
                // the same text share one key, and the later column's value wins.
                for (int c = 0; c < template.Columns.Count; c++) item[template.Columns[c].ColumnText ?? ""] = row[c];
                data.Add(item);
            }
            try
            {
                var editor = AcApp.DocumentManager.MdiActiveDocument.Editor;
                bool done;
                // 放置表格时把焦点交给 CAD
                using (CoreServiceLocator.UiInteractionService.UseContext(editor, this))
                using (CoreServiceLocator.UiInteractionService.BeginInteraction())
                {
                    done = CoreServiceLocator.DrawingDirectoryGenerator.Generate(template, data);
                }
                statusText.Text = done ? "目录已生成" : "已取消";
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("生成目录失败：" + ex);
                statusText.Text = "生成目录失败：" + ex.Message;
            }
        }
    }
}
