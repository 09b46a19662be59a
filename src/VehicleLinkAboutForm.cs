/*
 * Builds a fixed-size info dialog that shows product branding, contact links and, when a valid
 * licence is found, a second card with licence details. The constructor asks the licence manager
 * once and uses the answer both to choose the dialog height and to decide whether the licence card
 * is built. A running vertical offset, bottomY, is set by that choice and places the footer labels
 * and the close button. Link clicks hand their target to the shell, and the subscription portal is
 * opened on a pool thread whose result is brought back to the UI thread.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// Modal-style about box built entirely in code; all layout is absolute pixel positions.
    /// </summary>
    public class VehicleLinkAboutForm : Form
    {
        public VehicleLinkAboutForm()
        {
            // A null result or an invalid licence both hide the licence card, so later members of
            // license are read only inside the showLicense branch.
            LicenseData license = LicenseManager.ValidateCurrent();
            bool showLicense = license != null && license.Valid;
            // The 175 extra pixels make room for the 180-pixel licence card placed at y 365 and
            // the footer pushed down from 375 to 570.
            int dialogHeight = showLicense ? 675 : 500;

            Text = "VehicleLink • Info";
            // Equal minimum and maximum sizes, together with FixedDialog, keep the absolute layout
            // below from being stretched or clipped.
            Size = new Size(520, dialogHeight);
            MinimumSize = new Size(520, dialogHeight);
            MaximumSize = new Size(520, dialogHeight);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = VehicleLinkTheme.Bg;
            ForeColor = VehicleLinkTheme.Text;
            Font = new Font("Segoe UI", 9.5f);
            VehicleLinkBrand.ApplyFormIcon(this);

            VehicleLinkBrand.AddMark(this, new Point(24, 18), new Size(58, 58));
            Label title = VehicleLinkTheme.Label("VehicleLink", 25f, true, VehicleLinkTheme.Text);
            title.Location = new Point(96, 24);
            Controls.Add(title);
            Label version = VehicleLinkTheme.Label("Version " + VehicleLinkProduct.Version, 10f, true, VehicleLinkTheme.Accent);
            version.Location = new Point(99, 70);
            Controls.Add(version);

            // Child controls of this card use coordinates relative to the card, so the card spans
            // y 140 to 350 on the form.
            RoundedCard infoCard = new RoundedCard();
            infoCard.Location = new Point(28, 140);
            infoCard.Size = new Size(450, 210);
            Controls.Add(infoCard);
            Label author = VehicleLinkTheme.Label("TalmeNia", 15f, true, VehicleLinkTheme.Text);
            author.Location = new Point(22, 20);
            infoCard.Controls.Add(author);
            // All three language variants passed to Lang.T are the same text, so this label reads
            // the same whatever variant is picked.
            Label tagline = VehicleLinkTheme.Label(Lang.T("ICOM • ENET • DoIP • MHD • THOR • K+DCAN","ICOM • ENET • DoIP • MHD • THOR • K+DCAN","ICOM • ENET • DoIP • MHD • THOR • K+DCAN"), 9.5f, false, VehicleLinkTheme.Muted);
            tagline.Location = new Point(22, 55);
            infoCard.Controls.Add(tagline);
            Label support = VehicleLinkTheme.Label(Lang.T("Bei Fragen, technischem Support oder Lizenzanfragen:","For questions, technical support or license inquiries:","Sorular, teknik destek veya lisans talepleri için:"), 9.5f, false, VehicleLinkTheme.Text);
            support.Location = new Point(22, 91);
            infoCard.Controls.Add(support);

            LinkLabel email = new LinkLabel();
            email.Text = "info@talmenia.example";
            email.AutoSize = true;
            email.Location = new Point(22, 120);
            email.Font = new Font("Segoe UI Semibold", 11f);
            email.LinkColor = VehicleLinkTheme.Accent;
            email.ActiveLinkColor = VehicleLinkTheme.Good;
            email.VisitedLinkColor = VehicleLinkTheme.Accent;
            email.BackColor = Color.Transparent;
            // Any error from starting the mail client is swallowed, so a click with no handler
            // registered simply does nothing.
            email.LinkClicked += delegate
            {
                // UseShellExecute lets the shell resolve the mailto scheme to the registered
                // program instead of treating it as an executable path.
                try { Process.Start(new ProcessStartInfo("mailto:info@talmenia.example") { UseShellExecute = true }); } catch { }
            };
            infoCard.Controls.Add(email);

            LinkLabel web = new LinkLabel();
            web.Text = "vehiclelink.example";
            web.AutoSize = true;
            web.Location = new Point(22, 151);
            web.Font = new Font("Segoe UI Semibold", 10f);
            web.LinkColor = VehicleLinkTheme.Accent;
            web.ActiveLinkColor = VehicleLinkTheme.Good;
            web.VisitedLinkColor = VehicleLinkTheme.Accent;
            web.BackColor = Color.Transparent;
            web.LinkClicked += delegate
            {
                try { Process.Start(new ProcessStartInfo("https://vehiclelink.example") { UseShellExecute = true }); } catch { }
            };
            infoCard.Controls.Add(web);

            // Footer anchor for the unlicensed layout; it is replaced below when the licence card
            // is added.
            int bottomY = 375;
            if (showLicense)
            {
                RoundedCard licenseCard = new RoundedCard();
                licenseCard.Location = new Point(28, 365);
                licenseCard.Size = new Size(450, 180);
                Controls.Add(licenseCard);
                Label licenseTitle = VehicleLinkTheme.Label(Lang.T("LIZENZINFORMATIONEN","LICENSE INFORMATION","LİSANS BİLGİLERİ"), 8.5f, true, VehicleLinkTheme.Muted);
                licenseTitle.Location = new Point(22, 14);
                licenseCard.Controls.Add(licenseTitle);
                // Blank or whitespace-only values are shown as a dash, as are the login email and
                // licence ID below.
                Label customer = VehicleLinkTheme.Label(Lang.T("Lizenznehmer","License holder","Lisans sahibi") + ": " + (string.IsNullOrWhiteSpace(license.Customer) ? "-" : license.Customer), 10f, true, VehicleLinkTheme.Text);
                customer.Location = new Point(22, 39);
                licenseCard.Controls.Add(customer);
                Label loginEmail = VehicleLinkTheme.Label(Lang.T("Login-E-Mail","Login email","Giriş e-postası") + ": " + (string.IsNullOrWhiteSpace(VehicleLinkLoginState.Email) ? "-" : VehicleLinkLoginState.Email), 9f, false, VehicleLinkTheme.Muted);
                loginEmail.Location = new Point(22, 66);
                licenseCard.Controls.Add(loginEmail);
                Label licenseId = VehicleLinkTheme.Label(Lang.T("Lizenz-ID","License ID","Lisans ID") + ": " + (string.IsNullOrWhiteSpace(license.LicenseId) ? "-" : license.LicenseId), 9f, false, VehicleLinkTheme.Muted);
                licenseId.Location = new Point(22, 91);
                licenseCard.Controls.Add(licenseId);
                Label sessions = VehicleLinkTheme.Label(Lang.T("Sitzungen","Sessions","Oturumlar") + ": " + license.MaxSessions, 9f, false, VehicleLinkTheme.Muted);
                sessions.Location = new Point(22, 118);
                licenseCard.Controls.Add(sessions);
                // No expiry, NEVER or LIFETIME in any letter case shows the lifetime text; any
                // other value is shown as given, prefixed by the subscription wording when
                // IsSubscription is set, for example a subscription with expiry 2030-01-31 shows
                // the prefix followed by 2030-01-31.
                string validity = string.IsNullOrWhiteSpace(license.Expiry) || license.Expiry.Equals("NEVER", StringComparison.OrdinalIgnoreCase) || license.Expiry.Equals("LIFETIME", StringComparison.OrdinalIgnoreCase) ? Lang.T("Unbegrenzt","Lifetime","Süresiz") : ((license.IsSubscription ? Lang.T("Abo bis ","Subscription until ","Abonelik bitişi ") : "") + license.Expiry);
                Label valid = VehicleLinkTheme.Label(Lang.T("Gültigkeit","Validity","Geçerlilik") + ": " + validity, 9f, false, VehicleLinkTheme.Muted);
                // Placed on the same row as the session count at x 210 so both fit on one line of
                // the card.
                valid.Location = new Point(210, 118);
                licenseCard.Controls.Add(valid);
                if (license.IsSubscription)
                {
                    LinkLabel manage = new LinkLabel();
                    manage.Text = Lang.T("Abo verwalten (kündigen, Zahlungsart, Rechnungen)","Manage subscription (cancel, payment method, invoices)","Aboneliği yönet (iptal, ödeme yöntemi, faturalar)");
                    manage.AutoSize = true;
                    manage.Location = new Point(22, 146);
                    manage.LinkColor = VehicleLinkTheme.Accent;
                    manage.ActiveLinkColor = VehicleLinkTheme.Good;
                    manage.VisitedLinkColor = VehicleLinkTheme.Accent;
                    manage.BackColor = Color.Transparent;
                    manage.LinkClicked += delegate
                    {
                        // Disabling the link stops repeated clicks from starting several portal
                        // requests while one is still running.
                        manage.Enabled = false;
                        // OpenPortal runs off the UI thread so the dialog stays responsive while
                        // it works; its exception message is kept in error for the UI thread.
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate
                        {
                            string error = null;
                            try { VehicleLinkSubscription.OpenPortal(); }
                            catch (Exception ex) { error = ex.Message; }
                            try
                            {
                                // BeginInvoke hands the re-enable and any warning back to the UI
                                // thread; the surrounding catch drops the case where the form can
                                // no longer accept the call, such as after it has been closed.
                                this.BeginInvoke((Action)(delegate
                                {
                                    manage.Enabled = true;
                                    if (error != null) MessageBox.Show(this, error, "VehicleLink", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }));
                            }
                            catch { }
                        });
                    };
                    licenseCard.Controls.Add(manage);
                }
                // Licence card ends at y 545, so the footer starts 25 pixels below it.
                bottomY = 570;
            }

            Label copyright = VehicleLinkTheme.Label("© 2026 TalmeNia • All rights reserved.", 9f, false, VehicleLinkTheme.Muted);
            // Footer rows sit at bottomY and bottomY plus 26, which is 570 and 596 with a licence
            // or 375 and 401 without.
            copyright.Location = new Point(31, bottomY);
            Controls.Add(copyright);
            Label protocols = VehicleLinkTheme.Label("ICOM  •  ENET / HSFZ  •  DoIP  •  VehicleLink Cloud", 8.5f, false, VehicleLinkTheme.Muted);
            protocols.Location = new Point(31, bottomY + 26);
            Controls.Add(protocols);

            Button close = VehicleLinkTheme.Button(Lang.T("SCHLIESSEN","CLOSE","KAPAT"), 120, 38, true);
            // With the 38-pixel height, the button spans bottomY plus 17 to bottomY plus 55, which
            // is 587 to 625 in the 675-pixel dialog, level with the two footer rows.
            close.Location = new Point(358, bottomY + 17);
            close.Click += delegate
            {
                // Close ends the dialog; no dialog result is set, so callers only learn that it
                // was dismissed.
                Close();
            };
            Controls.Add(close);
        }
    }
}
