using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelriNia
{
    public static class VehicleLinkLanguageSelector
    {
        /// <summary>
        /// Adds a drop-down of the supported languages with the current one selected. A choice is
        /// saved with Lang.Save and applies from the next start, because the windows build their
        /// texts once.
        /// </summary>
        public static ComboBox Add(Control parent, Point location)
        {
            var box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = location,
                Size = new Size(125, 28),
                BackColor = VehicleLinkTheme.Card2,
                ForeColor = VehicleLinkTheme.Text
            };
            foreach (string code in Lang.SupportedCodes) box.Items.Add(Lang.DisplayName(code));
            box.SelectedIndex = Math.Max(0, Array.IndexOf(Lang.SupportedCodes, (Lang.Current ?? "").ToUpperInvariant()));
            // Attached after the initial selection, so only a user's choice is saved.
            box.SelectedIndexChanged += delegate
            {
                if (box.SelectedIndex >= 0) Lang.Save(Lang.SupportedCodes[box.SelectedIndex]);
            };
            parent.Controls.Add(box);
            return box;
        }
    }
}
