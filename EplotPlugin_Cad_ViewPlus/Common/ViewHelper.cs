/*
 * Builds WPF window pieces in code, without XAML: window sizing and placement, styled buttons in a
 * right-aligned row, label-and-control rows in a two-column Grid, and a multi-select DWG file
 * picker. The windows in this document assemble their layouts from these calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EplotPlugin_Cad_ViewPlus.Common
{
    /// <summary>
    /// 代码构建界面的小工具
    /// </summary>
    internal static class ViewHelper
    {
        public static void Setup(Window window, string title, double width)
        {
            window.Title = title;
            window.Width = width;
            // The caller fixes the width and the height follows the content, so adding rows makes
            // the window taller.
            window.SizeToContent = SizeToContent.Height;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ResizeMode = ResizeMode.CanResizeWithGrip;
        }

        public static Button Button(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, MinWidth = 72, Margin = new Thickness(6, 8, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += click;
            return button;
        }

        public static StackPanel ButtonRow(params UIElement[] buttons)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (UIElement button in buttons) panel.Children.Add(button);
            return panel;
        }

        /// <summary>两列表单：左标签，右控件</summary>
        public static void AddRow(Grid grid, string label, UIElement control)
        {
            // Columns are added only when the Grid has none. The first call creates the Auto label
            // column and the star-sized control column, and later calls only add rows.
            if (grid.ColumnDefinitions.Count == 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The new row's index is the row count minus one. For example, the third call on an
            // empty grid puts its pair in row 2.
            int row = grid.RowDefinitions.Count - 1;
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
            if (control is FrameworkElement element) element.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(text, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(text);
            grid.Children.Add(control);
        }

        /// <summary>选择多个 DWG 文件，取消时为空</summary>
        public static List<string> PickDwgFiles()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "AutoCAD 图纸 (*.dwg)|*.dwg", Multiselect = true, Title = "选择图纸" };
            return dialog.ShowDialog() == true ? dialog.FileNames.ToList() : new List<string>();
        }
    }
}
