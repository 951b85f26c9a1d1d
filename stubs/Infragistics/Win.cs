// Stand-in for Infragistics.Win: only the members U8DBTool's forms set. Appearance settings are
// accepted and change nothing.
namespace Infragistics.Win
{
    using System.Drawing;

    public enum UIElementBorderStyle { Solid, Dotted }
    public enum DefaultableBoolean { False, True }
    public enum GradientStyle { Vertical, Horizontal }
    public enum GradientAlignment { Element }
    public enum TextTrimming { EllipsisCharacter }
    public enum HAlign { Left }
    public enum HeaderStyle { WindowsXPCommand }

    /// <summary>
    /// Stores values only; Infragistics' Appearance has many more settings and changes how elements
    /// are drawn.
    /// </summary>
    public class Appearance
    {
        public Color BackColor { get; set; }
        public Color BackColor2 { get; set; }
        public Color BorderColor { get; set; }
        public Color ForeColor { get; set; }
        public GradientStyle BackGradientStyle { get; set; }
        public GradientAlignment BackGradientAlignment { get; set; }
        public TextTrimming TextTrimming { get; set; }
        public HAlign TextHAlign { get; set; }
    }
}
