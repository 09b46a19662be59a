/*
 * Progress dialog that runs an update check and download on a background thread once it is shown,
 * then closes with Result holding the downloaded update or left null. The worker passes three
 * callbacks to VehicleLinkUpdater.CheckAndDownload: one polled for cancellation, one reporting
 * progress that is marshalled to the UI thread, and one publishing the current HttpWebRequest so
 * Skip or closing can abort it. cancelled and activeRequest are shared between the UI and worker
 * threads and are therefore volatile. Finish sets Result only while it is still null and then
 * closes the form.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace VelriNia
{
    internal sealed class UpdateProgressForm : Form
    {
        readonly Label title;
        readonly Label detail;
        readonly ProgressBar bar;
        readonly Button skip;
        /// <summary>
        /// Set by Skip or by an early close; once true, the worker returns without updating the UI
        /// or calling Finish.
        /// </summary>
        volatile bool cancelled;
        /// <summary>
        /// Read into a local before Abort so another thread cannot replace it between the null
        /// check and the call.
        /// </summary>
        volatile HttpWebRequest activeRequest;
        public VehicleLinkUpdater.UpdateInfo Result;

        public UpdateProgressForm()
        {
            Text = "VehicleLink";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // The title bar has no close button; closing by any other means goes through the
            // FormClosing handler below.
            ControlBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 132);
            BackColor = VehicleLinkTheme.Bg;
            ForeColor = VehicleLinkTheme.Text;
            Font = new Font("Segoe UI", 9.5f);
            try { VehicleLinkBrand.ApplyFormIcon(this); } catch { }

            title = new Label();
            title.AutoSize = false;
            title.Location = new Point(20, 16);
            title.Size = new Size(400, 24);
            title.Font = new Font("Segoe UI Semibold", 11f);
            title.Text = Lang.T("Suche nach Updates …", "Checking for updates …", "Güncellemeler kontrol ediliyor …");
            Controls.Add(title);

            detail = new Label();
            detail.AutoSize = false;
            detail.Location = new Point(20, 42);
            detail.Size = new Size(400, 20);
            detail.ForeColor = VehicleLinkTheme.Muted;
            detail.Text = "V" + VehicleLinkProduct.Version;
            Controls.Add(detail);

            bar = new ProgressBar();
            bar.Location = new Point(20, 70);
            bar.Size = new Size(400, 14);
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;
            Controls.Add(bar);

            skip = new Button();
            skip.Text = Lang.T("Überspringen", "Skip", "Atla");
            skip.Location = new Point(320, 94);
            skip.Size = new Size(100, 28);
            skip.FlatStyle = FlatStyle.Flat;
            skip.ForeColor = VehicleLinkTheme.Text;
            skip.BackColor = VehicleLinkTheme.Card2;
            skip.Click += delegate { Cancel(); };
            Controls.Add(skip);

            // The worker starts on Shown, not in the constructor, so the window handle exists
            // before BeginInvoke is used. As a background thread it cannot keep the process alive
            // after the form is gone.
            Shown += delegate
            {
                Thread t = new Thread(new ThreadStart(Worker));
                t.IsBackground = true;
                t.Start();
            };
            FormClosing += delegate
            {
                // A close while Result is still null and nothing was cancelled is treated as a
                // cancel and aborts any running request; a non-null Result means Finish is closing
                // after a download.
                if (Result == null && !cancelled)
                {
                    cancelled = true;
                    HttpWebRequest r = activeRequest;
                    if (r != null) { try { r.Abort(); } catch { } }
                }
            };
        }

        /// <summary>
        /// Runs on the UI thread from the Skip button, so Finish(null) closes the form at once; the
        /// worker then sees cancelled and does not finish a second time.
        /// </summary>
        void Cancel()
        {
            cancelled = true;
            HttpWebRequest r = activeRequest;
            if (r != null) { try { r.Abort(); } catch { } }
            VehicleLinkUpdater.Log("Update vom Benutzer übersprungen.");
            Finish(null);
        }

        void Worker()
        {
            VehicleLinkUpdater.UpdateInfo info = null;
            try
            {
                // Progress callbacks arrive on the worker thread, so every control change goes
                // through Ui.
                info = VehicleLinkUpdater.CheckAndDownload(
                    delegate { return cancelled; },
                    delegate(string text, int percent)
                    {
                        Ui(delegate
                        {
                            // The first progress report switches the bar from marquee to
                            // continuous and changes the title, and it does so only once.
                            if (bar.Style != ProgressBarStyle.Continuous)
                            {
                                bar.Style = ProgressBarStyle.Continuous;
                                title.Text = Lang.T("Update wird geladen …", "Downloading update …", "Güncelleme indiriliyor …");
                            }
                            // Clamped to 0–100 because ProgressBar.Value throws outside
                            // Minimum..Maximum.
                            bar.Value = Math.Max(0, Math.Min(100, percent));
                            detail.Text = percent + " %";
                        });
                    },
                    delegate(HttpWebRequest r) { activeRequest = r; });
            }
            catch (Exception ex)
            {
                // After a skip, errors from the aborted request are expected and are not logged.
                if (!cancelled)
                    VehicleLinkUpdater.Log("Update-Prüfung übersprungen: " + ex.Message);
                info = null;
            }
            // A cancelled run was already closed by Cancel or the close handler, so nothing more
            // is shown.
            if (cancelled) return;
            if (info != null)
            {
                Ui(delegate
                {
                    // Skip is disabled so the finished download cannot be thrown away while the
                    // install message is shown.
                    skip.Enabled = false;
                    bar.Style = ProgressBarStyle.Continuous;
                    bar.Value = 100;
                    title.Text = Lang.T("Update auf " + info.Version + " wird installiert …",
                        "Installing update " + info.Version + " …",
                        info.Version + " güncellemesi yükleniyor …");
                    detail.Text = Lang.T("VehicleLink startet gleich neu.", "VehicleLink will restart.", "VehicleLink yeniden başlatılacak.");
                });
                // Pause so the install message is readable before the form closes.
                Thread.Sleep(1200);
            }
            Finish(info);
        }

        void Finish(VehicleLinkUpdater.UpdateInfo info)
        {
            Ui(delegate
            {
                if (Result == null) Result = info;
                Close();
            });
        }

        /// <summary>
        /// From another thread the action is queued with BeginInvoke without waiting, so the worker
        /// never blocks on the UI. Errors, such as disposal between the check and the call, are
        /// swallowed.
        /// </summary>
        void Ui(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }
    }
}
