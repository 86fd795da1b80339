// Stand-in for the AutoCAD .NET API (AutoCAD is not on this machine): the table entity (rows, columns, cells, merges) and table styles.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Table : BlockReference
    {
        internal sealed partial class CellData
        {
            public string Text = "";
            public CellAlignment? Alignment;
            public double? TextHeight;
            public string Style;
        }

        internal List<List<CellData>> cells = new List<List<CellData>>();
        internal List<double> rowHeights = new List<double>();
        internal List<double> columnWidths = new List<double>();
        internal List<string> rowStyles = new List<string>();
        internal List<CellRange> merges = new List<CellRange>();

        public Table() { Rows = new RowsCollection(this); Columns = new ColumnsCollection(this); }

        public override string DxfName => "ACAD_TABLE";
        public ObjectId TableStyle { get; set; }
        public RowsCollection Rows { get; }
        public ColumnsCollection Columns { get; }
        public int NumRows => rowHeights.Count;
        public int NumColumns => columnWidths.Count;
        public CellRange Cells => new CellRange(this, 0, 0, NumRows - 1, NumColumns - 1);
        public double Width => columnWidths.Sum();
        public double Height => rowHeights.Sum();

        public void SetSize(int rows, int columns)
        {
            if (rows < 1 || columns < 1) throw new ArgumentOutOfRangeException(nameof(rows), "A table needs at least one row and one column.");
            while (rowHeights.Count < rows) { rowHeights.Add(10); rowStyles.Add(null); cells.Add(new List<CellData>()); }
            while (rowHeights.Count > rows) { rowHeights.RemoveAt(rowHeights.Count - 1); rowStyles.RemoveAt(rowStyles.Count - 1); cells.RemoveAt(cells.Count - 1); }
            while (columnWidths.Count < columns) columnWidths.Add(30);
            while (columnWidths.Count > columns) columnWidths.RemoveAt(columnWidths.Count - 1);
            foreach (List<CellData> row in cells)
            {
                while (row.Count < columns) row.Add(new CellData());
                while (row.Count > columns) row.RemoveAt(row.Count - 1);
            }
            merges.RemoveAll(m => m.BottomRow >= rows || m.RightColumn >= columns);
        }

        internal CellData Data(int row, int column)
        {
            if (row < 0 || row >= NumRows || column < 0 || column >= NumColumns)
                throw new ArgumentOutOfRangeException(nameof(row), "Cell (" + row + "," + column + ") is outside the table.");
            return cells[row][column];
        }

        public void MergeCells(CellRange range)
        {
            foreach (CellRange m in merges)
                if (!(m.BottomRow < range.TopRow || m.TopRow > range.BottomRow || m.RightColumn < range.LeftColumn || m.LeftColumn > range.RightColumn))
                    throw new InvalidOperationException("The range overlaps a merged range.");
            merges.Add(CellRange.Create(this, range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn));
        }


        internal CellRange MergeAt(int row, int column) =>
            merges.FirstOrDefault(m => row >= m.TopRow && row <= m.BottomRow && column >= m.LeftColumn && column <= m.RightColumn);

        // Grows each row to hold its tallest text (lines x height x 1.5, plus the default margins).
        public void GenerateLayout()
        {
            for (int r = 0; r < NumRows; r++)
                for (int c = 0; c < NumColumns; c++)
                {
                    CellData d = cells[r][c];
                    if (string.IsNullOrEmpty(d.Text) || MergeAt(r, c) != null) continue;
                    double needed = d.Text.Split('\n').Length * (d.TextHeight ?? 2.5) * 1.5 + 1.5;
                    if (rowHeights[r] < needed) rowHeights[r] = needed;
                }
        }

        public override Extents3d? Bounds
        {
            get
            {
                if (NumRows == 0 || NumColumns == 0) return null;
                Matrix3d m = Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
                double w = Width, h = Height;
                return Box(new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(0, -h, 0), new Point3d(w, -h, 0) }.Select(p => p.TransformBy(m)));
            }
        }
    }

    public partial class Row
    {
        private readonly Table table;
        private readonly int index;
        internal Row(Table table, int index) { this.table = table; this.index = index; }
        public double Height { get => table.rowHeights[index]; set => table.rowHeights[index] = value; }
    }

    public partial class Column
    {
        private readonly Table table;
        private readonly int index;
        internal Column(Table table, int index) { this.table = table; this.index = index; }
        public double Width { get => table.columnWidths[index]; set => table.columnWidths[index] = value; }
    }

    public partial class RowsCollection : IEnumerable<Row>
    {
        private readonly Table table;
        internal RowsCollection(Table table) { this.table = table; }
        public int Count => table.NumRows;
        public Row this[int index] => index >= 0 && index < Count ? new Row(table, index) : throw new ArgumentOutOfRangeException(nameof(index));
        public IEnumerator<Row> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ColumnsCollection : IEnumerable<Column>
    {
        private readonly Table table;
        internal ColumnsCollection(Table table) { this.table = table; }
        public int Count => table.NumColumns;
        public Column this[int index] => index >= 0 && index < Count ? new Column(table, index) : throw new ArgumentOutOfRangeException(nameof(index));
        public IEnumerator<Column> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A rectangular block of cells; reading a property reads its top-left cell, setting one sets every cell.
    // A column of -1 stands for the whole row (its Style is the row's style).
    public partial class CellRange
    {
        internal readonly Table Owner;

        internal CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            Owner = table; TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
        }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, Math.Min(topRow, bottomRow), Math.Min(leftColumn, rightColumn), Math.Max(topRow, bottomRow), Math.Max(leftColumn, rightColumn));

        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }

        public Cell this[int row, int column] => new Cell(Owner, row, column);

        private bool IsRow => LeftColumn < 0;

        private IEnumerable<Table.CellData> All()
        {
            for (int r = TopRow; r <= BottomRow; r++)
                for (int c = IsRow ? 0 : LeftColumn; c <= (IsRow ? Owner.NumColumns - 1 : RightColumn); c++)
                    yield return Owner.Data(r, c);
        }

        private Table.CellData First => Owner.Data(TopRow, IsRow ? 0 : LeftColumn);

        public string TextString { get => First.Text; set { foreach (var d in All()) d.Text = value ?? ""; } }
        // A cell with no alignment of its own reports its table style's data-row alignment.
        public CellAlignment? Alignment
        {
            get => First.Alignment ?? ((Owner.TableStyle.IsNull ? null : Owner.TableStyle.GetObject(OpenMode.ForRead)) as TableStyle)?.Alignment(RowType.DataRow) ?? CellAlignment.TopLeft;
            set { foreach (var d in All()) d.Alignment = value; }
        }
        public double? TextHeight { get => First.TextHeight; set { foreach (var d in All()) d.TextHeight = value; } }

        public string Style
        {
            get => IsRow ? Owner.rowStyles[TopRow] : First.Style ?? Owner.rowStyles[TopRow];
            set
            {
                if (IsRow) for (int r = TopRow; r <= BottomRow; r++) Owner.rowStyles[r] = value;
                else foreach (var d in All()) d.Style = value;
            }
        }

        public bool? IsMerged => Owner.MergeAt(TopRow, Math.Max(0, LeftColumn)) != null;

        public CellRange GetMergeRange() => Owner.MergeAt(TopRow, Math.Max(0, LeftColumn)) ?? Create(Owner, TopRow, LeftColumn, TopRow, LeftColumn);

        public override string ToString() => "(" + TopRow + "," + LeftColumn + ")-(" + BottomRow + "," + RightColumn + ")";
    }

    public partial class Cell : CellRange
    {
        internal Cell(Table table, int row, int column) : base(table, row, column, row, column) { }
    }

    // Of a style only the alignment per row type is kept: it is what a table reads.
    public partial class TableStyle : DBObject
    {
        private readonly Dictionary<RowType, CellAlignment> alignments = new Dictionary<RowType, CellAlignment>();
        private static readonly RowType[] RowTypes = { RowType.TitleRow, RowType.HeaderRow, RowType.DataRow };

        public TableStyle() { }

        /// <summary>
        /// Ignored in this stub, while AutoCAD's table style stores the text height for the given
        /// row types.
        /// </summary>
        public void SetTextHeight(double height, int rowTypes) { }

        public void SetAlignment(CellAlignment alignment, int rowTypes) { foreach (var r in RowTypes.Where(r => (rowTypes & (int)r) != 0)) alignments[r] = alignment; }
        public CellAlignment Alignment(RowType rowType) => alignments.TryGetValue(rowType, out var a) ? a : CellAlignment.TopLeft;

        /// <summary>
        /// These three setters ignore all their arguments in this stub, while AutoCAD's table style
        /// stores grid colour, grid line weight and cell margins.
        /// </summary>
        public void SetGridColor(Color color, int borders, int rowTypes) { }
        public void SetGridLineWeight(LineWeight lineWeight, int borders, int rowTypes) { }
        public void SetMargin(CellMargins margin, double value, string cellStyle) { }
    }
}
