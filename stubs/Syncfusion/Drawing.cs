// Stand-in for Syncfusion.Drawing (the Color that Syncfusion.XlsIO takes): an ARGB value with the named
// colours the app uses, turned into ClosedXML's XLColor where XlsIO.cs writes it.
namespace Syncfusion.Drawing
{
    public struct Color
    {
        readonly uint _argb;
        Color(uint argb) { _argb = argb; }
        public int ToArgb() => unchecked((int)_argb);
        public static Color Gray => new Color(0xFF808080);
        public static Color LightGray => new Color(0xFFD3D3D3);
        public static Color White => new Color(0xFFFFFFFF);
        internal ClosedXML.Excel.XLColor ToXLColor() => ClosedXML.Excel.XLColor.FromArgb(ToArgb());
    }
}
