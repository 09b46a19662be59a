/*
 * A flat WinForms button whose colour properties read and write its back colour and its
 * flat-appearance hover, pressed and border colours, so a form can theme it by plain assignment.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// A flat button; the flat style itself switches to the hover and pressed colours.
    /// </summary>
    public class VehicleLinkButton : Button
    {
        public VehicleLinkButton()
        {
            FlatStyle = FlatStyle.Flat;
            // A border width of 1 keeps NormalBorderColor visible; at 0 it would not show.
            FlatAppearance.BorderSize = 1;
            // Without this, visual styles would paint over BackColor.
            UseVisualStyleBackColor = false;
        }

        public Color NormalBackColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Color HoverBackColor
        {
            get { return FlatAppearance.MouseOverBackColor; }
            set { FlatAppearance.MouseOverBackColor = value; }
        }

        public Color DownBackColor
        {
            get { return FlatAppearance.MouseDownBackColor; }
            set { FlatAppearance.MouseDownBackColor = value; }
        }

        public Color NormalBorderColor
        {
            get { return FlatAppearance.BorderColor; }
            set { FlatAppearance.BorderColor = value; }
        }
    }
}
