/*
 * Edits the directory template held in Config. A DataGrid shows a copy of its columns, and text
 * boxes hold rows per page, row height and header height. Pick buttons measure values in the
 * drawing through the core picking service and put positive results into the selected column or a
 * text box. Save validates the three numbers, builds a new TemplateDefinition and persists Config,
 * so cancelling leaves the stored template untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.Common;
using EplotPlugin_Cad_Core.DataClass;
using EplotPlugin_Cad_Core.Design;
using EplotPlugin_Cad_Core.Interface;
using EplotPlugin_Cad_ViewPlus.Common;
using Newtonsoft.Json;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace EplotPlugin_Cad_ViewPlus.UI.CongfigSetting
{
    /// <summary>
    /// 图纸目录模板：列（文字、宽度、对齐、字高、宽度系数）、每页行数、行高与表头高，可从图面拾取
    /// </summary>
    public class DirectoryTemplateConfigWindow : Window
    {
        private static readonly Dictionary<string, string> Headers = new Dictionary<string, string>
        {
            ["ColumnText"] = "列名", ["Width"] = "列宽", ["HeaderAlign"] = "表头对齐", ["HeaderTextHeight"] = "表头字高",
            ["HeaderWidthRatio"] = "表头宽度系数", ["CellAlign"] = "内容对齐", ["CellTextHeight"] = "内容字高", ["CellWidthRatio"] = "内容宽度系数",
        };

        private readonly ObservableCollection<ColumnTemplate> columns;
        /// <summary>
        /// Columns are generated from the ColumnTemplate properties, and users can add and delete
        /// rows directly in the copied list.
        /// </summary>
        private readonly DataGrid columnGrid = new DataGrid { AutoGenerateColumns = true, CanUserAddRows = true, CanUserDeleteRows = true, Height = 240 };
        private readonly TextBox rowCountBox = new TextBox();
        private readonly TextBox cellHeightBox = new TextBox();
        private readonly TextBox headerHeightBox = new TextBox();
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };

        public DirectoryTemplateConfigWindow()
        {
            ViewHelper.Setup(this, "图纸目录模板", 760);
            TemplateDefinition template = Singleton<Config>.Instance.DirectoryTemplate ?? new TemplateDefinition();
            // 编辑副本，取消时配置不变
            columns = new ObservableCollection<ColumnTemplate>(JsonConvert.DeserializeObject<List<ColumnTemplate>>(JsonConvert.SerializeObject(template.Columns)));
            // Because the grid is bound to an ObservableCollection, rows added or deleted in the
            // grid appear in columns, which Save reads.
            columnGrid.ItemsSource = columns;
            columnGrid.AutoGeneratingColumn += (s, e) => { if (Headers.TryGetValue(e.PropertyName, out string header)) e.Column.Header = header; };
            rowCountBox.Text = template.RowCount.ToString(CultureInfo.InvariantCulture);
            cellHeightBox.Text = template.CellHeight.ToString(CultureInfo.InvariantCulture);
            headerHeightBox.Text = template.HeaderHeight.ToString(CultureInfo.InvariantCulture);

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "列（表头文字即数据键）：" });
            panel.Children.Add(columnGrid);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("拾取列宽", (s, e) => PickColumn(p => p.PickDistance("\n拾取列宽（两点）："), (c, v) => c.Width = v)),
                ViewHelper.Button("拾取表头字高", (s, e) => PickColumn(p => p.PickTextHeight("\n选择表头文字："), (c, v) => c.HeaderTextHeight = v)),
                ViewHelper.Button("拾取内容字高", (s, e) => PickColumn(p => p.PickTextHeight("\n选择内容文字："), (c, v) => c.CellTextHeight = v)),
                ViewHelper.Button("拾取表头宽度系数", (s, e) => PickColumn(p => p.PickTextScaleFactor("\n选择表头文字："), (c, v) => c.HeaderWidthRatio = v)),
                ViewHelper.Button("拾取内容宽度系数", (s, e) => PickColumn(p => p.PickTextScaleFactor("\n选择内容文字："), (c, v) => c.CellWidthRatio = v))));
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            ViewHelper.AddRow(grid, "每页行数：", rowCountBox);
            ViewHelper.AddRow(grid, "行高：", WithPick(cellHeightBox, "\n拾取行高（两点）："));
            ViewHelper.AddRow(grid, "表头高：", WithPick(headerHeightBox, "\n拾取表头高（两点）："));
            panel.Children.Add(grid);
            panel.Children.Add(statusText);
            panel.Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("保存", (s, e) => Save()),
                ViewHelper.Button("取消", (s, e) => Close())));
            Content = panel;
        }

        /// <summary>
        /// Pairs a text box with a pick button that measures a two-point distance. Only a positive
        /// result replaces the text, so a cancelled pick, which returns 0, keeps the old value.
        /// </summary>
        private DockPanel WithPick(TextBox box, string prompt)
        {
            var row = new DockPanel();
            var pick = ViewHelper.Button("拾取", (s, e) =>
            {
                float value = Pick(p => p.PickDistance(prompt));
                if (value > 0) box.Text = value.ToString(CultureInfo.InvariantCulture);
            });
            pick.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(pick, Dock.Right);
            row.Children.Add(pick);
            row.Children.Add(box);
            return row;
        }

        /// <summary>拾取值写入选中的列</summary>
        private void PickColumn(Func<IEntityPropertyPick, float> pick, Action<ColumnTemplate, double> apply)
        {
            // Nothing is picked until a column row is selected. The grid's new-item placeholder
            // row is not a ColumnTemplate, so selecting it also fails this check.
            if (!(columnGrid.SelectedItem is ColumnTemplate column))
            {
                statusText.Text = "请先选择一列";
                return;
            }
            float value = Pick(pick);
            if (value <= 0) return;
            // Commits the row edit first, so text typed into the row is kept before the picked
            // value is applied.
            columnGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Rounds the value to four decimals; for example, 3.141592 becomes 3.1416.
            apply(column, Math.Round(value, 4));
            columnGrid.Items.Refresh();
        }

        /// <summary>在 CAD 交互上下文中拾取；取消或失败为 0</summary>
        private float Pick(Func<IEntityPropertyPick, float> pick)
        {
            // Any exception is logged, shown in the status line and turned into 0, which both
            // callers treat as no value.
            try
            {
                var editor = AcApp.DocumentManager.MdiActiveDocument.Editor;
                using (CoreServiceLocator.UiInteractionService.UseContext(editor, this))
                using (CoreServiceLocator.UiInteractionService.BeginInteraction())
                {
                    return pick(CoreServiceLocator.EntityPropertyPick);
                }
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("拾取失败：" + ex);
                statusText.Text = "拾取失败：" + ex.Message;
                return 0f;
            }
        }

        private void Save()
        {
            // All three values must parse and be above zero. The row count is parsed with the
            // current culture, and the heights use the invariant culture to match how they were
            // displayed.
            if (!int.TryParse(rowCountBox.Text, out int rowCount) || rowCount <= 0
                || !double.TryParse(cellHeightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double cellHeight) || cellHeight <= 0
                || !double.TryParse(headerHeightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double headerHeight) || headerHeight <= 0)
            {
                statusText.Text = "行数、行高、表头高应为正数";
                return;
            }
            // Commits an open row edit, so the last typed cell is in columns before they are
            // copied.
            columnGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Config config = Singleton<Config>.Instance;
            // Columns with blank text are dropped, because the column text is the data key in the
            // generated directory. For example, a newly added row left unnamed is not saved.
            config.DirectoryTemplate = new TemplateDefinition
            {
                Columns = columns.Where(c => !string.IsNullOrWhiteSpace(c.ColumnText)).ToList(),
                RowCount = rowCount,
                CellHeight = cellHeight,
                HeaderHeight = headerHeight,
            };
            try
            {
                // If saving fails, the new template is already in the singleton while the window
                // stays open showing the error.
                config.SaveConfig();
                Close();
            }
            catch (Exception ex)
            {
                Singleton<Logger>.Instance.Error("保存目录模板失败：" + ex);
                statusText.Text = "保存失败：" + ex.Message;
            }
        }
    }
}
