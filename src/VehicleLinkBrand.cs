/*
 * Supplies a branding image decoded once from embedded base64 data and shared by every caller,
 * places it on forms as a zooming, transparent picture box, and sets a form's icon from the
 * running executable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VelriNia {
    public static partial class VehicleLinkBrand {
        /// <summary>
        /// Cache filled on the first read of Mark; later reads return the same Image.
        /// </summary>
        private static Image mark;
        private static readonly string MarkBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";

        public static Image Mark {
            get {
                if (mark == null) {
                    var bytes = Convert.FromBase64String(MarkBase64);
                    // Copying into a new Bitmap lets the stream and the stream-backed image be
                    // disposed, since GDI+ needs a stream kept open for the life of an image
                    // loaded from it.
                    using (var stream = new MemoryStream(bytes))
                    using (var image = Image.FromStream(stream))
                        mark = new Bitmap(image);
                }
                return mark;
            }
        }

        /// <summary>
        /// Each box added shares the one cached Mark image.
        /// </summary>
        public static PictureBox AddMark(Control parent, Point location, Size size) {
            var pictureBox = new PictureBox {
                Location = location,
                Size = size,
                Image = Mark,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                TabStop = false
            };
            parent.Controls.Add(pictureBox);
            return pictureBox;
        }

        public static void ApplyFormIcon(Form form) {
            // Any exception is swallowed, so the form keeps its current icon.
            try {
                var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null)
                    form.Icon = icon;
            } catch {
            }
        }
    }
}
