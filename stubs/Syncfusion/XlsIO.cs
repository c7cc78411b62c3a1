// Stand-in for Syncfusion.XlsIO over ClosedXML: the workbook, sheet, cell, style, hyperlink, picture, auto-filter
// and protection calls of StaticVoids.SaveReport, writing a real .xlsx. Row and column arguments are 1-based,
// the Rows/Columns arrays 0-based (Rows[0] is row 1) and cover the used range. Pixels become Excel's units at
// 96 DPI: row height in points = px * 0.75, column width in characters = (px - 5) / 7 (digit width of Calibri 11,
// less the 5 px padding that ClosedXML adds back when it writes the width).
// ClosedXML cannot write drawing shapes: the shape AddAutoShapes returns is not saved to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Color = Syncfusion.Drawing.Color;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Excel2007 }
    public enum ExcelHAlign { HAlignGeneral, HAlignLeft, HAlignCenter, HAlignRight }
    public enum ExcelVAlign { VAlignTop, VAlignCenter, VAlignBottom }
    public enum ExcelHyperLinkType { None, Url, Workbook }
    public enum ExcelSheetProtection { All }   // everything protected: the user may do nothing but read
    public enum AutoShapeType { Rectangle }

    public class ExcelEngine : IDisposable { public IApplication Excel { get; } = new Application(); public void Dispose() => Excel.Workbooks.Close(); }

    public interface IApplication { ExcelVersion DefaultVersion { get; set; } Workbooks Workbooks { get; } }
    sealed class Application : IApplication
    {
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2007;   // ClosedXML writes only .xlsx
        public Workbooks Workbooks { get; } = new Workbooks();
    }
    public sealed class Workbooks
    {
        readonly List<Workbook> _open = new List<Workbook>();
        internal Workbooks() { }
        public IWorkbook Create(int sheets) { var w = new Workbook(sheets); _open.Add(w); return w; }
        internal void Close() { _open.ForEach(w => w.Close()); _open.Clear(); }
    }

    public interface IWorkbook { Worksheets Worksheets { get; } Styles Styles { get; } void SaveAs(Stream stream); }
    sealed class Workbook : IWorkbook
    {
        readonly XLWorkbook _xl = new XLWorkbook();
        internal Workbook(int sheets) { Worksheets = new Worksheets(Enumerable.Range(1, sheets).Select(i => new Worksheet(_xl.AddWorksheet("Sheet" + i))).ToList()); }
        public Worksheets Worksheets { get; }
        public Styles Styles { get; } = new Styles();
        public void SaveAs(Stream stream) => _xl.SaveAs(stream);
        internal void Close() => _xl.Dispose();
    }
    public sealed class Worksheets { readonly List<Worksheet> _l; internal Worksheets(List<Worksheet> l) { _l = l; } public IWorksheet this[int index] => _l[index]; }

    // Named styles: ClosedXML has none, so a style keeps its format and writes it to every range it is given,
    // again after each change (after EndUpdate when changed between BeginUpdate and EndUpdate).
    public sealed class Styles
    {
        readonly Dictionary<string, Style> _d = new Dictionary<string, Style>();
        internal Styles() { }
        public IStyle Add(string name) { var s = new Style(); _d.Add(name, s); return s; }
    }
    public interface IFont { bool Bold { set; } }
    public interface IExtendedFormat { Color Color { set; } IFont Font { get; } ExcelHAlign HorizontalAlignment { set; } ExcelVAlign VerticalAlignment { set; } }
    public interface IStyle : IExtendedFormat { void BeginUpdate(); void EndUpdate(); }
    sealed class Style : IStyle, IFont
    {
        readonly List<IXLRange> _users = new List<IXLRange>();
        int _updating; Color? _color; bool _bold; ExcelHAlign _h; ExcelVAlign _v = ExcelVAlign.VAlignBottom;
                public Color Color { set { _color = value; Changed(); } }
        public IFont Font => this;
        public bool Bold { set { _bold = value; Changed(); } }
        public ExcelHAlign HorizontalAlignment { set { _h = value; Changed(); } }
        public ExcelVAlign VerticalAlignment { set { _v = value; Changed(); } }
        public void BeginUpdate() => _updating++;
        public void EndUpdate() { _updating = Math.Max(0, _updating - 1); Changed(); }
        void Changed() { if (_updating == 0) _users.ForEach(Write); }
        internal void Use(IXLRange range) { _users.Add(range); Write(range); }
        void Write(IXLRange range)
        {
            var s = range.Style;
            if (_color.HasValue) s.Fill.SetPatternType(XLFillPatternValues.Solid).Fill.SetBackgroundColor(_color.Value.ToXLColor());
            else s.Fill.PatternType = XLFillPatternValues.None;
            s.Font.Bold = _bold;
            s.Alignment.Horizontal = (XLAlignmentHorizontalValues)Enum.Parse(typeof(XLAlignmentHorizontalValues), _h.ToString().Substring(6));
            s.Alignment.Vertical = (XLAlignmentVerticalValues)Enum.Parse(typeof(XLAlignmentVerticalValues), _v.ToString().Substring(6));
        }
    }

    public interface IRange
    {
        IRange this[string address] { get; }
        string Text { set; }
        string Formula { set; }
        string NumberFormat { set; }
        IStyle CellStyle { set; }
        void AutofitColumns();
        void FreezePanes();
    }
    sealed class Range : IRange
    {
        internal readonly IXLRange XL;
        internal Range(IXLRange xl) { XL = xl; }
        public IRange this[string address] => new Range(XL.Worksheet.Range(address));
        // Text is a string value, kept as text even when it looks like a number or a time.
        public string Text { set { foreach (var c in XL.Cells()) c.Value = value; } }
        public string Formula
        {
            set { foreach (var c in XL.Cells()) c.FormulaA1 = value.StartsWith("=") ? value.Substring(1) : value; }
        }
        public string NumberFormat { set => XL.Style.NumberFormat.Format = value; }
        public IStyle CellStyle { set { ((Style)value).Use(XL); } }
        public void AutofitColumns()
        {
            var a = XL.RangeAddress;
            for (int c = a.FirstAddress.ColumnNumber; c <= a.LastAddress.ColumnNumber; c++)
                XL.Worksheet.Column(c).AdjustToContents(a.FirstAddress.RowNumber, a.LastAddress.RowNumber);
        }
        // Freezes the rows above and the columns left of the range's first cell.
        public void FreezePanes() => XL.Worksheet.SheetView.Freeze(XL.RangeAddress.FirstAddress.RowNumber - 1, XL.RangeAddress.FirstAddress.ColumnNumber - 1);
    }

    public interface IWorksheet
    {
        string Name { set; }
        IRange Range { get; }
        IRange UsedRange { get; }
        IRange[] Rows { get; }
        IRange[] Columns { get; }
        HyperLinks HyperLinks { get; }
        Pictures Pictures { get; }
        Shapes Shapes { get; }
        AutoFilters AutoFilters { get; }
        void SetRowHeightInPixels(int row, int pixels);
        int GetRowHeightInPixels(int row);
        void SetColumnWidthInPixels(int column, int pixels);
        void Protect(string password, ExcelSheetProtection options);
    }
    sealed class Worksheet : IWorksheet
    {
        readonly IXLWorksheet _xl;
        internal Worksheet(IXLWorksheet xl)
        {
            _xl = xl; HyperLinks = new HyperLinks(); Pictures = new Pictures(xl); Shapes = new Shapes(); AutoFilters = new AutoFilters(xl);
        }
        public string Name { set => _xl.Name = value; }
        public IRange Range => new Range(_xl.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));
        // An empty sheet has no used range: UsedRange falls back to A1, while Rows and Columns are empty arrays
        // as in XlsIO (SaveReport's Rows[0] then throws, and the app reads the null report as "no records").
        IXLRange Used => _xl.RangeUsed() ?? _xl.Range("A1");
        public IRange UsedRange => new Range(Used);
        public IRange[] Rows { get { if (_xl.RangeUsed() == null) return new IRange[0]; var u = Used.RangeAddress; return Enumerable.Range(1, u.LastAddress.RowNumber).Select(r => (IRange)new Range(_xl.Range(r, 1, r, u.LastAddress.ColumnNumber))).ToArray(); } }
        public IRange[] Columns { get { if (_xl.RangeUsed() == null) return new IRange[0]; var u = Used.RangeAddress; return Enumerable.Range(1, u.LastAddress.ColumnNumber).Select(c => (IRange)new Range(_xl.Range(1, c, u.LastAddress.RowNumber, c))).ToArray(); } }
        public HyperLinks HyperLinks { get; }
        public Pictures Pictures { get; }
        public Shapes Shapes { get; }
        public AutoFilters AutoFilters { get; }
        public void SetRowHeightInPixels(int row, int pixels) => _xl.Row(row).Height = pixels * 0.75;
        public int GetRowHeightInPixels(int row) => (int)Math.Round(_xl.Row(row).Height / 0.75);
        public void SetColumnWidthInPixels(int column, int pixels) => _xl.Column(column).Width = Math.Max(0, pixels - 5) / 7.0;
        public void Protect(string password, ExcelSheetProtection options) =>
            _xl.Protect(password, XLProtectionAlgorithm.Algorithm.SHA512, XLSheetProtectionElements.None);
    }

    public interface IHyperLink { ExcelHyperLinkType Type { set; } string Address { set; } string ScreenTip { set; } string TextToDisplay { set; } }
    public sealed class HyperLinks { internal HyperLinks() { } public IHyperLink Add(IRange range) => new HyperLink(((Range)range).XL.FirstCell()); }
    sealed class HyperLink : IHyperLink
    {
        readonly IXLCell _cell; ExcelHyperLinkType _type = ExcelHyperLinkType.Url; string _address, _tip;
        internal HyperLink(IXLCell cell) { _cell = cell; }
        public ExcelHyperLinkType Type { set { _type = value; Write(); } }
        public string Address { set { _address = value; Write(); } }
        public string ScreenTip { set { _tip = value; Write(); } }
        public string TextToDisplay { set => _cell.Value = value; }
        void Write() => _cell.SetHyperlink(_address == null || _type == ExcelHyperLinkType.None ? null
            : _type == ExcelHyperLinkType.Workbook ? new XLHyperlink(_address, _tip) : new XLHyperlink(new Uri(_address, UriKind.RelativeOrAbsolute), _tip));
    }

    public interface IPictureShape { int Height { set; } int Width { set; } }
    public sealed class Pictures
    {
        readonly IXLWorksheet _xl;
        internal Pictures(IXLWorksheet xl) { _xl = xl; }
        public IPictureShape AddPicture(int row, int column, Stream image) => new Picture(_xl.AddPicture(image).MoveTo(_xl.Cell(row, column)));
    }
    sealed class Picture : IPictureShape
    {
        readonly IXLPicture _p;
        internal Picture(IXLPicture p) { _p = p; }
        public int Height { set => _p.Height = value; }   // pixels
        public int Width { set => _p.Width = value; }
    }

    public interface IShape { int Height { get; set; } int Width { get; set; } ShapeLine Line { get; } ShapeFill Fill { get; } }
    public sealed class ShapeLine { public Color ForeColor { get; set; } }
    public sealed class ShapeFill { public Color BackColor { get; set; } }
    public sealed class Shapes
    {
        internal Shapes() { }
        public IShape AddAutoShapes(AutoShapeType type, int row, int column, int height, int width) => new Shape { Height = height, Width = width };
    }
    sealed class Shape : IShape
    {
        public int Height { get; set; }   // pixels
        public int Width { get; set; }
        public ShapeLine Line { get; } = new ShapeLine();
        public ShapeFill Fill { get; } = new ShapeFill();
    }

    public interface IAutoFilter { }
    public sealed class AutoFilters
    {
        readonly IXLWorksheet _xl;
        internal AutoFilters(IXLWorksheet xl) { _xl = xl; }
        public IRange FilterRange
        {
            set => ((Range)value).XL.SetAutoFilter();
        }
        // The filter of the index-th column (0-based) of the filter range. ClosedXML's own filter column is only
        // asked for when a condition is set (none is here): asking for it adds an empty one that it cannot save.
        public IAutoFilter this[int index]
        {
            get
            {
                if (!_xl.AutoFilter.IsEnabled || index < 0 || index >= _xl.AutoFilter.Range.ColumnCount()) throw new ArgumentOutOfRangeException(nameof(index));
                return new AutoFilter();
            }
        }
    }
    sealed class AutoFilter : IAutoFilter { }
}
