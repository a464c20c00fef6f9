// Stand-in for AutoCAD's tables and table styles (Autodesk.AutoCAD.DatabaseServices): a grid of
// cells with text, colours, borders and merged ranges. Row 0 is the top row, drawn downwards from
// Position.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    [Flags] public enum RowType { DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public enum GridLineType { AllGridLines = 63 }
    public enum LineWeight { ByLayer = -1, LineWeight000 = 0, LineWeight013 = 13, LineWeight025 = 25 }

    public sealed class CellBorder
    {
        public Color Color { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public double Margin { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public sealed class CellBorders
    {
        public CellBorder Left { get; } = new CellBorder();
        public CellBorder Right { get; } = new CellBorder();
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
    }

    public sealed class Cell
    {
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; } = 0.18;
        public CellAlignment Alignment { get; set; } = CellAlignment.TopLeft;
        public Color ContentColor { get; set; }
        public Color BackgroundColor { get; set; }
        public bool IsBackgroundColorNone { get; set; } = true;
        public CellBorders Borders { get; } = new CellBorders();
    }

    public sealed class Column { public double Width { get; set; } = 2.5; }
    public sealed class Row { public double Height { get; set; } = 0.7; }

    public sealed class CellRange
    {
        CellRange(int top, int left, int bottom, int right) { TopRow = top; LeftColumn = left; BottomRow = bottom; RightColumn = right; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            if (topRow < 0 || leftColumn < 0 || bottomRow < topRow || rightColumn < leftColumn || bottomRow >= table.Rows.Count || rightColumn >= table.Columns.Count) throw new ArgumentOutOfRangeException(nameof(topRow));
            return new CellRange(topRow, leftColumn, bottomRow, rightColumn);
        }
    }

    public sealed class Table : Entity
    {
        List<List<Cell>> cells = new List<List<Cell>>();
        public Table() { Cells = new CellGrid(this); }
        public Point3d Position { get; set; }
        public ObjectId TableStyle { get; set; }
        public List<Column> Columns { get; private set; } = new List<Column>();
        public List<Row> Rows { get; private set; } = new List<Row>();
        public List<CellRange> MergedRanges { get; private set; } = new List<CellRange>();
        public CellGrid Cells { get; private set; }
        public sealed class CellGrid
        {
            readonly Table table;
            internal CellGrid(Table t) { table = t; }
            public Cell this[int row, int column] => table.cells[row][column];
        }
        /// <summary>Resizing starts a new grid of empty cells.</summary>
        public void SetSize(int rows, int columns)
        {
            if (rows < 1 || columns < 1) throw new ArgumentOutOfRangeException(nameof(rows));
            cells = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, columns).Select(c => new Cell()).ToList()).ToList();
            Rows = Enumerable.Range(0, rows).Select(r => new Row()).ToList(); Columns = Enumerable.Range(0, columns).Select(c => new Column()).ToList(); MergedRanges = new List<CellRange>();
        }
        public void SetRowHeight(double height) { foreach (var r in Rows) r.Height = height; }
        /// <summary>Merged ranges may not overlap.</summary>
        public void MergeCells(CellRange range)
        {
            if (MergedRanges.Any(m => m.TopRow <= range.BottomRow && range.TopRow <= m.BottomRow && m.LeftColumn <= range.RightColumn && range.LeftColumn <= m.RightColumn)) throw new InvalidOperationException("Cells are already merged.");
            MergedRanges.Add(range);
        }
        /// <summary>The stand-in lays a table out from its rows and columns whenever it is measured.</summary>
        public void GenerateLayout() { }
        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD's RecomputeTableBlock rebuilds the table's
        /// block graphics from its current cells, rows and columns.
        /// </summary>
        public void RecomputeTableBlock(bool forceUpdate) { }
        public override object Clone() { var c = (Table)base.Clone(); c.Cells = new CellGrid(c); return c; }
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "ACAD_TABLE";
        internal override IEnumerable<Point3d> Outline => Box(Position, 0, 0, -Rows.Sum(r => r.Height), Columns.Sum(c => c.Width), Rows.Sum(r => r.Height));
    }

    /// <summary>A table style: its settings are kept as set, by row type.</summary>
    public sealed class TableStyle : DBObject
    {
        readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        public string Description { get; set; } = "";
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }
        public void SetTextStyle(ObjectId id, int rowTypes) => settings["TextStyle/" + rowTypes] = id;
        public void SetGridColor(Color color, int gridLineTypes, int rowTypes) => settings["GridColor/" + gridLineTypes + "/" + rowTypes] = color;
        public void SetGridLineWeight(LineWeight weight, int gridLineTypes, int rowTypes) => settings["GridLineWeight/" + gridLineTypes + "/" + rowTypes] = weight;
        public void SetAlignment(CellAlignment alignment, int rowTypes) => settings["Alignment/" + rowTypes] = alignment;
        /// <summary>Adds the style to the drawing's table style dictionary under the name.</summary>
        public ObjectId PostTableStyleToDatabase(Database db, string name) => ((DBDictionary)db.TableStyleDictionaryId.Resolve()).SetAt(name, this);
    }
}
