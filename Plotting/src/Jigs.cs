/*
 * Provides interactive AutoCAD drag previews. TableGridJig draws transient grid lines and text for
 * a table template and its row data at the cursor. BlockPlacementJig and TablePlacementJig move a
 * single entity with the cursor, and MultiBlockJig previews one block repeated at a fixed spacing.
 * TableResizeJig rescales an existing table between a fixed anchor and the cursor. Every class
 * follows the same jig cycle: Sampler stores the cursor point and returns NoChange when it has not
 * moved, then WorldDraw or Update redraws from that stored point, which callers read afterwards
 * through the getters or from the entity itself.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using EplotPlugin_Cad_Core;
using EplotPlugin_Cad_Core.DataClass;

namespace Plotting
{
    /// <summary>
    /// 表格布局拖拽 Jig
    /// 在拖拽过程中绘制与最终生成一致的网格线与文字：
    /// - 外框与内部所有横竖线
    /// - 表头文字（按列表头对齐方式）
    /// - 数据行文字（按单元格对齐方式）
    /// </summary>
    public class TableGridJig : DrawJig
    {
        /// <summary>
        /// Layout source for the preview: column widths and text settings, RowCount, CellHeight and
        /// HeaderHeight. WorldDraw draws nothing while it is null or has no columns.
        /// </summary>
        private readonly TemplateDefinition template;
        /// <summary>
        /// Data rows keyed by column header text. rows[0] fills the top data row, directly under
        /// the header.
        /// </summary>
        private readonly List<Dictionary<string, string>> rows;
        /// <summary>
        /// Lower-left corner of the table; the grid is built rightwards and upwards from this
        /// point.
        /// </summary>
        private Point3d currentPoint;
        /// <summary>
        /// Last accepted sample, compared in Sampler so that an unmoved cursor returns NoChange and
        /// skips a redraw.
        /// </summary>
        private Point3d lastPoint;
        /// <summary>
        /// Inset from the cell borders that ResolveAlignment applies to left, right, top and bottom
        /// aligned text.
        /// </summary>
        private const double SafeMargin = 1.0;

        public TableGridJig(TemplateDefinition template, List<Dictionary<string, string>> data, Point3d startPoint)
        {
            this.template = template;
            // A null data list becomes empty, so the preview still shows the full grid with blank
            // cells.
            rows = data ?? new List<Dictionary<string, string>>();
            this.currentPoint = startPoint;
            lastPoint = startPoint;
        }

        /// <summary>
        /// 获取拖拽后的表格左下角坐标
        /// </summary>
        public Point3d GetCurrentPoint()
        {
            return this.currentPoint;
        }

        /// <summary>
        /// 核心交互逻辑：检听鼠标移动信息
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // 定义提示选项：要求用户拾取点
            JigPromptPointOptions opts = new JigPromptPointOptions("\n移动以定位表格左下角，回车确定：");
            // These flags let the prompt accept 3D coordinates and treat a mouse release as a
            // picked point.
            opts.UserInputControls = UserInputControls.DoNotEchoCancelForCtrlC | UserInputControls.NoNegativeResponseAccepted | UserInputControls.Accept3dCoordinates | UserInputControls.AcceptMouseUpAsPoint;
            PromptPointResult res = prompts.AcquirePoint(opts);

            // OK 更新当前位置
            if (res.Status == PromptStatus.OK)
            {
                // Same point as the last sample: returning NoChange keeps AutoCAD from calling
                // WorldDraw again.
                if (res.Value.IsEqualTo(this.lastPoint))
                {
                    return SamplerStatus.NoChange;
                }
                this.currentPoint = res.Value;
                this.lastPoint = this.currentPoint;
                return SamplerStatus.OK;
            }
            else if (res.Status == PromptStatus.None)
            {
                // 回车结束拖拽
                return SamplerStatus.OK;
            }

            // Enter (status None) ends the drag with OK above and keeps the last point, unlike the
            // other jigs here; any other status cancels.
            return SamplerStatus.Cancel;
        }

        /// <summary>
        /// 世界/视口绘制逻辑：将要生成的完美图形提前在屏幕归绘，模拟成品。
        /// </summary>
        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw d)
        {
            // Nothing to lay out without columns; returning true still completes the draw pass.
            if (this.template == null || this.template.Columns == null || this.template.Columns.Count == 0)
            {
                return true;
            }

            // 1. 计算列边界（垂直线 X 坐标）
            List<double> xs = new List<double>(this.template.Columns.Count + 1) { this.currentPoint.X };
            // Column boundaries run left to right. With X 0 and widths 20 and 30, xs becomes 0,
            // 20, 50, so there is one more boundary than columns.
            for (int k = 0; k < this.template.Columns.Count; k++)
            {
                xs.Add(xs[k] + this.template.Columns[k].Width);
            }

            double leftX = xs[0];
            double totalWidth = xs[xs.Count - 1] - xs[0];
            // The grid always has RowCount data rows, whether rows holds fewer or more entries.
            int dataCount = this.template.RowCount;

            // 2. 计算Y坐标（水平线）：自下而上生成
            List<double> ys = new List<double>(dataCount + 2) { this.currentPoint.Y };
            // Row boundaries stack upwards. With Y 0, CellHeight 8, RowCount 2 and HeaderHeight
            // 10, ys becomes 0, 8, 16, 26 and the header spans 16 to 26.
            double curY = this.currentPoint.Y;
            for (int r = 0; r < dataCount; r++)
            {
                curY += this.template.CellHeight;
                ys.Add(curY);
            }

            // The header sits above all data rows, so its bottom is the top of the last data row.
            double headerBottom = curY;
            double headerTop = headerBottom + this.template.HeaderHeight;
            ys.Add(headerTop);

            // 绘制垂直线
            for (int i = 0; i < xs.Count; i++)
            {
                // Each vertical line spans the full height, from the bottom boundary through the
                // header.
                this.DrawLine(d, new Point3d(xs[i], this.currentPoint.Y, this.currentPoint.Z), new Point3d(xs[i], headerTop, this.currentPoint.Z));
            }

            // 绘制水平线
            for (int j = 0; j < ys.Count; j++)
            {
                // Every horizontal line, header top included, spans the full table width.
                this.DrawLine(d, new Point3d(leftX, ys[j], this.currentPoint.Z), new Point3d(leftX + totalWidth, ys[j], this.currentPoint.Z));
            }

            // 3. 绘制表头连线文字
            for (int i = 0; i < this.template.Columns.Count; i++)
            {
                ColumnTemplate col = this.template.Columns[i];
                double headerCellLeftX = xs[i];
                double headerCellRightX = xs[i + 1];

                Autodesk.AutoCAD.DatabaseServices.AttachmentPoint headerAtt;
                double headerTextX, headerTextY;
                // Header text is placed inside the header band using the column's header
                // alignment.
                ResolveAlignment(col.HeaderAlign, headerCellLeftX, headerCellRightX, headerBottom, headerTop, SafeMargin, out headerAtt, out headerTextX, out headerTextY);

                string headerText = string.Empty;
                if (col.ColumnText != null)
                {
                    headerText = col.ColumnText ?? string.Empty;
                }
                // The header text height is floored at 0.1; the header width ratio is passed as
                // stored.
                double headerTextHeight = this.template.Columns[i].HeaderTextHeight > 0.1 ? this.template.Columns[i].HeaderTextHeight : 0.1;
                double headerWidthRatio = this.template.Columns[i].HeaderWidthRatio;
                this.DrawText(d, headerText, new Point3d(headerTextX, headerTextY, this.currentPoint.Z), headerAtt, headerTextHeight, headerWidthRatio);
            }

            // 4. 绘制动态文字
            int dataCountToFill = (this.rows == null) ? 0 : this.rows.Count;
            // Extra data rows beyond RowCount are not shown.
            if (dataCountToFill > dataCount)
            {
                dataCountToFill = dataCount;
            }

            for (int r = 0; r < dataCount; r++)
            {
                // Maps data index to a cell, counting from the top. With dataCount 3, r 0 gives
                // logicalIndex 2 and spans ys[2] to ys[3], the row just under the header; r 2
                // spans ys[0] to ys[1].
                int logicalIndex = dataCount - 1 - r;
                int visualRow = logicalIndex + 1;
                double rowBottomY = ys[logicalIndex];
                double rowTopY = ys[visualRow];

                // Rows without data get a null dictionary, so their cells are drawn with empty
                // text.
                Dictionary<string, string>? rowData = (r < dataCountToFill) ? this.rows![r] : null;

                for (int col = 0; col < this.template.Columns.Count; col++)
                {
                    ColumnTemplate colDef = this.template.Columns[col];
                    double cellLeftX = xs[col];
                    double cellRightX = xs[col + 1];

                    string cellText = string.Empty;
                    if (rowData != null)
                    {
                        // Cell lookup uses the column header text as key. An empty key, a missing
                        // key or a null value all leave the cell blank.
                        string key = colDef.ColumnText;

                        if (!string.IsNullOrEmpty(key) && rowData.ContainsKey(key))
                        {
                            if (rowData[key] != null)
                            {
                                cellText = rowData[key];
                            }
                        }
                    }

                    Autodesk.AutoCAD.DatabaseServices.AttachmentPoint cellAttachment;
                    double textX, textY;
                    ResolveAlignment(colDef.CellAlign, cellLeftX, cellRightX, rowBottomY, rowTopY, SafeMargin, out cellAttachment, out textX, out textY);

                    // Text height is floored at 0.1, and a zero or negative width ratio falls back
                    // to 1.0.
                    double cellTextHeight = colDef.CellTextHeight > 0.1 ? colDef.CellTextHeight : 0.1;
                    double cellWidthRatio = colDef.CellWidthRatio > 0.0 ? colDef.CellWidthRatio : 1.0;
                    this.DrawText(d, cellText, new Point3d(textX, textY, this.currentPoint.Z), cellAttachment, cellTextHeight, cellWidthRatio);
                }
            }

            return true;
        }

        /// <summary>
        /// 在视口绘制辅助线
        /// </summary>
        private void DrawLine(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, Point3d p1, Point3d p2)
        {
            Point3dCollection pts = new Point3dCollection { p1, p2 };
            // A two-point polyline draws one straight line segment in the transient preview.
            draw.Geometry.Polyline(pts, Vector3d.ZAxis, IntPtr.Zero);
        }

        /// <summary>
        /// 在视口绘制辅助文字
        /// </summary>
        private void DrawText(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, string str, Point3d pt, Autodesk.AutoCAD.DatabaseServices.AttachmentPoint align, double height, double widthFactor)
        {
            Vector3d normal = Vector3d.ZAxis;
            Vector3d dir = Vector3d.XAxis; // 触底保底: 文本开关水平向东
            double oblique = 0.0;
            double x = pt.X;
            double y = pt.Y;

            // Left attachments move the text a further 1.0 right, on top of the SafeMargin already
            // added by ResolveAlignment.
            if (align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.MiddleLeft ||
                align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopLeft ||
                align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomLeft)
            {
                x += 1.0; // Only slight margin if strictly left
            }
            else if (align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.MiddleRight ||
                     align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopRight ||
                     align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomRight)
            {
                // Example: "AB" with height 2.5 and width factor 1 shifts left by 1 + 2 × 2.5 × 1
                // = 6, so the estimated text end falls just inside the right margin.
                x -= 1.0 + (str ?? string.Empty).Length * height * widthFactor; // 右对齐：按字宽估算左移，文字止于右边距
            }
            else
            {
                x -= 4.5; // Center align offset to visually center the text
            }

            // Bottom-aligned text moves up 1.0; top and middle aligned text both move down 1.0.
            if (align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomLeft ||
                align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomCenter ||
                align == Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomRight)
            {
                y += 1.0; // 底部对齐时文字上移
            }
            else
            {
                y -= 1.0; // 其他对齐时文字下移
            }
            // The attachment only selects the offsets above; the Text call itself receives just
            // the adjusted point, height and width factor.
            Point3d drawPt = new Point3d(x, y, pt.Z);
            // 绘制最终预览文字
            draw.Geometry.Text(drawPt, normal, dir, height, widthFactor, oblique, str ?? string.Empty);
        }
        /// <summary>
        /// 根据单元格边界、文本对齐方式与安全边距，计算用于绘制文本的附着点与插入坐标。
        /// 注意：绘制在视口时采用的插入点需要与最终写入一致，否则会出现堆叠看不见最终文字的问题。
        /// </summary>
        private static void ResolveAlignment(
            string align,
            double cellLeftX,
            double cellRightX,
            double cellBottomY,
            double cellTopY,
            double safeMargin,
            out Autodesk.AutoCAD.DatabaseServices.AttachmentPoint attachment,
            out double textX,
            out double textY)
        {
            // Non-null input is trimmed and lowercased, and the Chinese direction characters are
            // replaced by English words, so the checks below see one vocabulary.
            string normalized = (align == null ? "Center" : align.Trim().ToLower())
                .Replace("左", "left")
                .Replace("中", "middle")
                .Replace("右", "right")
                .Replace("上", "top")
                .Replace("下", "bottom")
                .Replace("中心", "center");

            string? horizontal = null;
            string? vertical = null;

            // Checks run in order and later matches win: "center" overrides left or right, and
            // "bottom" overrides "top".
            if (normalized.IndexOf("left") >= 0) { horizontal = "left"; }
            if (normalized.IndexOf("right") >= 0) { horizontal = "right"; }
            if (normalized.IndexOf("center") >= 0) { horizontal = "center"; }
            // "middle" sets the vertical part, and also centres horizontally only if no left or
            // right was found; a later top or bottom still overrides its vertical part.
            if (normalized.IndexOf("middle") >= 0)
            {
                if (horizontal == null) { horizontal = "center"; }
                vertical = "middle";
            }
            if (normalized.IndexOf("top") >= 0) { vertical = "top"; }
            if (normalized.IndexOf("bottom") >= 0) { vertical = "bottom"; }

            // Anything unmatched, including the capitalised "Center" used for a null input, ends
            // up as horizontal center, vertical middle.
            if (horizontal == null) { horizontal = "center"; }
            if (vertical == null) { vertical = "middle"; }

            // 计算插入点坐标（基于边界内缩 safeMargin）
            if (horizontal == "left") { textX = cellLeftX + safeMargin; }
            else if (horizontal == "right") { textX = cellRightX - safeMargin; }
            else { textX = (cellLeftX + cellRightX) * 0.5; }

            // Example: "左上" in a cell spanning 0 to 20 by 0 to 8 with margin 1 becomes "lefttop",
            // giving textX 1, textY 7 and TopLeft; a centred value gives 10 and 4.
            if (vertical == "top") { textY = cellTopY - safeMargin; }
            else if (vertical == "bottom") { textY = cellBottomY + safeMargin; }
            else { textY = (cellBottomY + cellTopY) * 0.5; }

            // 映射附着点
            if (horizontal == "left" && vertical == "top") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopLeft; return; }
            if (horizontal == "left" && vertical == "middle") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.MiddleLeft; return; }
            if (horizontal == "left" && vertical == "bottom") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomLeft; return; }
            if (horizontal == "center" && vertical == "top") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopCenter; return; }
            if (horizontal == "center" && vertical == "middle") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.MiddleCenter; return; }
            if (horizontal == "center" && vertical == "bottom") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomCenter; return; }
            if (horizontal == "right" && vertical == "top") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.TopRight; return; }
            if (horizontal == "right" && vertical == "middle") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.MiddleRight; return; }
            if (horizontal == "right" && vertical == "bottom") { attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.BottomRight; return; }

            // The nine checks above cover every combination, so this line only gives the out
            // parameter a value on every path.
            attachment = Autodesk.AutoCAD.DatabaseServices.AttachmentPoint.MiddleCenter;
        }
    }

    /// <summary>
    /// CAD实体拖动类 - 用于动态显示CAD块的拖动效果
    /// </summary>
    public class BlockPlacementJig : EntityJig
    {
        /// <summary>
        /// The entity passed to EntityJig; AutoCAD redraws it after each Update.
        /// </summary>
        private readonly BlockReference block;
        /// <summary>
        /// Subtracted from the cursor in Update. For offset (10,5,0) and cursor (100,50,0), the
        /// block Position becomes (90,45,0), so the cursor holds the point at that offset from the
        /// block's base.
        /// </summary>
        private readonly Vector3d offset;
        /// <summary>
        /// Starts at the origin, so the first real sample almost always differs and triggers
        /// Update.
        /// </summary>
        private Point3d currentPoint;

        /// <summary>
        /// 构造函数 - 创建CAD实体拖动器
        /// </summary>
        /// <param name="blockReference">要拖动的块参照</param>
        /// <param name="offset">起始偏移向量</param>
        public BlockPlacementJig(BlockReference blockReference, Vector3d offset)
            : base(blockReference)
        {
            this.block = blockReference;
            this.offset = offset;
            this.currentPoint = Point3d.Origin;
        }

        /// <summary>
        /// 获取当前位置
        /// </summary>
        public Point3d GetCurrentPoint()
        {
            return this.currentPoint;
        }

        /// <summary>
        /// 实现 JIG 动态响应逻辑
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions promptPointOptions = new JigPromptPointOptions("\n指定插入位置（按回车确定）：");
            PromptPointResult pointResult = prompts.AcquirePoint(promptPointOptions);

            // Any non-OK status, Enter included, cancels the drag.
            if (pointResult.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }

            // The cursor has not moved, so Update is skipped.
            if (pointResult.Value.IsEqualTo(this.currentPoint))
            {
                return SamplerStatus.NoChange;
            }

            this.currentPoint = pointResult.Value;
            return SamplerStatus.OK;
        }

        /// <summary>
        /// 更新块参照的位置
        /// </summary>
        protected override bool Update()
        {
            // 实现 JIG 动态更新的核心逻辑
            this.block.Position = this.currentPoint - this.offset;
            return true;
        }
    }

    /// <summary>
    /// 多页块拖拽 Jig - 按固定间距同时预览多个块参照
    /// </summary>
    public class MultiBlockJig : DrawJig
    {
        /// <summary>
        /// Used only in WorldDraw to open a transaction while the preview references are drawn.
        /// </summary>
        private readonly Database database;
        /// <summary>
        /// Block definition that each preview reference points to.
        /// </summary>
        private readonly ObjectId blockId;
        /// <summary>
        /// Subtracted from every page position in WorldDraw but not in EnumeratePoints, so those
        /// points mark the cursor-relative corners and not the block Positions.
        /// </summary>
        private readonly Vector3d baseOffset;
        /// <summary>
        /// Number of copies drawn and enumerated.
        /// </summary>
        private readonly int pageCount;
        /// <summary>
        /// Step between consecutive pages, multiplied by the page index.
        /// </summary>
        private readonly Vector3d spacing;
        /// <summary>
        /// Position of page 0, set by Sampler.
        /// </summary>
        private Point3d startPoint;

        public MultiBlockJig(Database database, ObjectId blockId, Vector3d baseOffset, int pageCount, Vector3d spacing)
        {
            this.database = database;
            this.blockId = blockId;
            this.baseOffset = baseOffset;
            // At least one page is always drawn, even for zero or negative counts.
            this.pageCount = Math.Max(1, pageCount);
            this.spacing = spacing;
            this.startPoint = Point3d.Origin;
        }

        /// <summary>
        /// 获取第一页的左下角位置
        /// </summary>
        public Point3d GetStartPoint()
        {
            return this.startPoint;
        }

        /// <summary>
        /// 依次返回每一页的位置
        /// </summary>
        public IEnumerable<Point3d> EnumeratePoints()
        {
            for (int k = 0; k < this.pageCount; k++)
            {
                // Example: start (0,0,0), spacing (420,0,0) and three pages yield x = 0, 420, 840.
                yield return this.startPoint + this.spacing.MultiplyBy(k);
            }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions promptOpts = new JigPromptPointOptions("\n指定【第一页】左下角位置（回车确认）：");
            PromptPointResult pointResult = prompts.AcquirePoint(promptOpts);

            // Enter or Esc cancels here, so callers must check the drag status before using
            // GetStartPoint.
            if (pointResult.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }

            if (pointResult.Value.IsEqualTo(this.startPoint))
            {
                return SamplerStatus.NoChange;
            }

            this.startPoint = pointResult.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw d)
        {
            // The block is opened for read inside a transaction that stays open while the
            // temporary references are drawn.
            using (Transaction tr = this.database.TransactionManager.StartTransaction())
            {
                tr.GetObject(this.blockId, OpenMode.ForRead);
                for (int k = 0; k < this.pageCount; k++)
                {
                    // Same page formula as EnumeratePoints, shifted back by baseOffset so the
                    // block base lands where the cursor-relative corner should be.
                    Point3d position = this.startPoint + this.spacing.MultiplyBy(k) - this.baseOffset;
                    // Each preview reference is created per draw pass, drawn, then disposed; none
                    // is added to the database.
                    using (BlockReference preview = new BlockReference(position, this.blockId))
                    {
                        // Every copy is drawn unscaled and unrotated, whatever the block's real
                        // insertion settings are.
                        preview.ScaleFactors = new Scale3d(1.0);
                        preview.Rotation = 0.0;
                        d.Geometry.Draw(preview);
                    }
                }
                tr.Commit();
            }
            return true;
        }
    }

    /// <summary>
    /// 表格缩放 EntityJig - 拖拽时实时调整表格尺寸
    /// 基于列宽/行高的比例进行缩放，保持表格结构不变
    /// </summary>
    public class TableResizeJig : EntityJig, IDisposable
    {
        /// <summary>
        /// Table whose position, column widths, row heights and text heights are overwritten on
        /// every Update.
        /// </summary>
        private readonly Table table;
        /// <summary>
        /// Fixed corner picked before the drag; the rubber band is drawn from it.
        /// </summary>
        private readonly Point3d anchor;
        private Point3d currentPoint;
        /// <summary>
        /// Original widths, used only as proportions. Update indexes them by table column, so the
        /// array must be at least as long as NumColumns.
        /// </summary>
        private readonly double[] colWidths;
        /// <summary>
        /// Original heights, used as proportions; the array must be at least as long as NumRows.
        /// </summary>
        private readonly double[] rowHeights;
        /// <summary>
        /// Floored at 0.0001 so that the division in Update never divides by zero.
        /// </summary>
        private readonly double totalWidth;
        private readonly double totalHeight;
        /// <summary>
        /// Unit UCS X and Y axes captured once, so cursor offsets are measured in the user's
        /// coordinate system.
        /// </summary>
        private readonly Vector3d xAxis;
        private readonly Vector3d yAxis;

        public TableResizeJig(Table table, Point3d anchor, double[] originalColWidths, double[] originalRowHeights) : base(table)
        {
            this.table = table;
            this.anchor = anchor;
            this.currentPoint = anchor;
            this.colWidths = originalColWidths;
            this.rowHeights = originalRowHeights;
            this.totalWidth = Math.Max(0.0001, this.colWidths.Sum());
            this.totalHeight = Math.Max(0.0001, this.rowHeights.Sum());

            // Reads the active document's editor, so the constructor needs an open document.
            Matrix3d ucs = Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            this.xAxis = ucs.CoordinateSystem3d.Xaxis.GetNormal();
            this.yAxis = ucs.CoordinateSystem3d.Yaxis.GetNormal();

            // The table starts at the anchor before the first sample.
            this.table.Position = anchor;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions opts = new JigPromptPointOptions("\n拖拽对角点以确定表格范围：");
            // A rubber-band line is drawn from the anchor to the cursor.
            opts.BasePoint = this.anchor;
            opts.UseBasePoint = true;

            PromptPointResult res = prompts.AcquirePoint(opts);
            if (res.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }

            if (res.Value.IsEqualTo(this.currentPoint))
            {
                return SamplerStatus.NoChange;
            }

            this.currentPoint = res.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            // Cursor offset projected onto the UCS axes; the signs show which side of the anchor
            // the cursor lies on.
            Vector3d diff = this.currentPoint - this.anchor;
            double localDx = diff.DotProduct(this.xAxis);
            double localDy = diff.DotProduct(this.yAxis);

            double minWidth = 5.0;
            double minHeight = 5.0;
            // Only sizes are used and they are floored at 5, so the table never shrinks below 5 ×
            // 5 or flips.
            double absDx = Math.Max(minWidth, Math.Abs(localDx));
            double absDy = Math.Max(minHeight, Math.Abs(localDy));

            // Insertion is absDx left of and absDy above the cursor. Anchor (0,0) and cursor
            // (30,-20) give (0,0), the anchor; cursor (30,20) gives (0,40), so dragging upwards
            // moves the table instead of keeping the anchor.
            Point3d newInsert = this.currentPoint - this.xAxis * absDx + this.yAxis * absDy;
            this.table.Position = newInsert;

            for (int j = 0; j < this.table.NumColumns; j++)
            {
                // Widths keep their proportions. Originals 10 and 30 (total 40) with absDx 80
                // become 20 and 60; each width is floored at 0.5.
                double nw = absDx * (this.colWidths[j] / this.totalWidth);
                if (nw < 0.5) { nw = 0.5; }
                this.table.Columns[j].Width = nw;
            }

            for (int i = 0; i < this.table.NumRows; i++)
            {
                // Row heights scale the same way, each floored at 0.5.
                double nh = absDy * (this.rowHeights[i] / this.totalHeight);
                if (nh < 0.5) { nh = 0.5; }
                this.table.Rows[i].Height = nh;
            }

            for (int r = 0; r < this.table.NumRows; r++)
            {
                double rowH = this.table.Rows[r].Height;
                // Text height is 60% of the row height, at least 1.8: a 5.0 row gives 3.0, a 2.0
                // row gives 1.8.
                double tH = Math.Max(1.8, rowH * 0.6);
                for (int c = 0; c < this.table.NumColumns; c++)
                {
                    this.table.Cells[r, c].TextHeight = tH;
                }
            }

            // Recomputes the table layout so that the changed sizes appear in the redraw.
            this.table.GenerateLayout();
            return true;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 表格实体拖拽 Jig 类
    /// </summary>
    public class TablePlacementJig : EntityJig
    {
        private readonly Table table;
        private Point3d currentPoint;

        public TablePlacementJig(Table table) : base(table)
        {
            // A null table throws before EntityJig can use it.
            this.table = table ?? throw new ArgumentNullException(nameof(table));
            currentPoint = Point3d.Origin;
            // The table is placed at the origin and laid out once, so it can be drawn before the
            // first sample.
            this.table.Position = currentPoint;
            this.table.GenerateLayout();
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions promptOpts = new JigPromptPointOptions("\n移动以预览表格，单击放置");
            PromptPointResult pointResult = prompts.AcquirePoint(promptOpts);

            // Enter or Esc cancels the placement.
            if (pointResult.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }

            if (pointResult.Value.IsEqualTo(currentPoint))
            {
                return SamplerStatus.NoChange;
            }

            currentPoint = pointResult.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            // Moves the table to the cursor and regenerates its layout on every change.
            this.table.Position = currentPoint;
            this.table.GenerateLayout();
            return true;
        }
    }
}
