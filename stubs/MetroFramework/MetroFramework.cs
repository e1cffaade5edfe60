// Stand-in for the MetroFramework WinForms library, which NuGet does not serve: only the types and members
// that src/UPDATER.cs uses, each doing its work on the plain WinForms control it derives from.
using System.Drawing;
using System.Windows.Forms;

namespace MetroFramework
{
    public enum MetroThemeStyle { Dark }
    public enum MetroColorStyle { Green }
    public enum MetroLabelWeight { Regular }

    internal static class MetroPaint
    {
        public static readonly Color Back = Color.FromArgb(17, 17, 17);
        public static readonly Color Fore = Color.FromArgb(170, 170, 170);
        public static readonly Color Bar = Color.FromArgb(51, 51, 51);
        /// <summary>
        /// Ignores its argument and always gives one green, whereas the real library gives each
        /// style its own colour.
        /// </summary>
        public static Color Of(MetroColorStyle style) => Color.FromArgb(0, 177, 89);
    }
}

namespace MetroFramework.Forms
{
    public class MetroForm : Form
    {
        public enum MetroFormShadowType { None }

        public MetroThemeStyle Theme { set { BackColor = MetroPaint.Back; ForeColor = MetroPaint.Fore; } }
        public MetroColorStyle Style { get; set; }
        public bool Resizable { set { FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle; } }
        public MetroFormShadowType ShadowType { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var brush = new SolidBrush(MetroPaint.Of(Style))) e.Graphics.FillRectangle(brush, 0, 0, Width, 5);
        }
    }
}

namespace MetroFramework.Controls
{
    public class MetroLabel : Label
    {
        public bool CustomForeColor { get; set; }
        public MetroThemeStyle Theme { set { BackColor = MetroPaint.Back; if (!CustomForeColor) ForeColor = MetroPaint.Fore; } }
        /// <summary>
        /// Ignores the value and always sets a regular 14-pixel font, whereas the real label takes
        /// its font from its weight and size settings.
        /// </summary>
        public MetroLabelWeight FontWeight { set { Font = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel); } }
    }

    public class MetroProgressBar : ProgressBar
    {
        public MetroProgressBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true); }

        public MetroThemeStyle Theme { set { BackColor = MetroPaint.Bar; } }
        public new MetroColorStyle Style { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (var brush = new SolidBrush(MetroPaint.Of(Style)))
                e.Graphics.FillRectangle(brush, 0, 0, Width * (Value - Minimum) / (Maximum - Minimum), Height);
        }
    }
}
