using System.Drawing;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// Colours, labels and buttons of the VehicleLink Agent window; the same dark palette as
    /// MainForm (background, panel, accent and status colours).
    /// </summary>
    public static class VehicleLinkTheme
    {
        public static readonly Color Bg = Color.FromArgb(20, 23, 28);
        public static readonly Color Card = Color.FromArgb(28, 32, 39);
        public static readonly Color Card2 = Color.FromArgb(38, 43, 51);
        public static readonly Color Border = Color.FromArgb(52, 58, 68);
        public static readonly Color Text = Color.White;
        public static readonly Color Muted = Color.FromArgb(170, 178, 188);
        public static readonly Color Accent = Color.FromArgb(0, 122, 204);
        public static readonly Color Good = Color.LightGreen;
        public static readonly Color Warn = Color.Gold;
        public static readonly Color Bad = Color.OrangeRed;

        /// <summary>
        /// A self-sizing label with a transparent background, so it sits on cards as well as on
        /// the form.
        /// </summary>
        public static Label Label(string text, float size, bool bold, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Primary buttons are filled with the accent colour, the others with the card colour.
        /// </summary>
        public static Button Button(string text, int width, int height, bool primary)
        {
            var b = new VehicleLinkButton
            {
                Text = text,
                Size = new Size(width, height),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Text,
                Cursor = Cursors.Hand
            };
            if (primary)
            {
                b.NormalBackColor = Accent;
                b.HoverBackColor = Color.FromArgb(20, 142, 224);
                b.DownBackColor = Color.FromArgb(0, 102, 176);
                b.NormalBorderColor = Accent;
            }
            else
            {
                b.NormalBackColor = Card2;
                b.HoverBackColor = Color.FromArgb(50, 56, 66);
                b.DownBackColor = Card;
                b.NormalBorderColor = Border;
            }
            return b;
        }
    }
}
