using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EplotPlugin_Cad_ViewPlus.Common;

namespace EplotPlugin_Cad_ViewPlus.UI.MultiTask
{
    /// <summary>
    /// 图纸文件列表（添加、移除），批量出图与合并共用
    /// </summary>
    internal class FileListPanel : StackPanel
    {
        private readonly ListBox fileList = new ListBox { SelectionMode = SelectionMode.Extended, MinHeight = 200, MaxHeight = 400 };

        public FileListPanel()
        {
            Children.Add(new TextBlock { Text = "图纸：" });
            Children.Add(fileList);
            Children.Add(ViewHelper.ButtonRow(
                ViewHelper.Button("添加图纸", (s, e) => AddFiles()),
                ViewHelper.Button("移除", (s, e) => { foreach (object item in fileList.SelectedItems.Cast<object>().ToList()) fileList.Items.Remove(item); })));
        }

        /// <summary>
        /// A copy in display order; later list changes do not affect it.
        /// </summary>
        public List<string> Files => fileList.Items.Cast<string>().ToList();

        public void AddFiles()
        {
            foreach (string file in ViewHelper.PickDwgFiles())
            {
                // Duplicates are skipped by exact, case-sensitive path comparison.
                if (!fileList.Items.Contains(file)) fileList.Items.Add(file);
            }
        }
    }
}
