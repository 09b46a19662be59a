/*
 * Builds the license window with two routes to a valid license: installing a chosen license file,
 * or buying a subscription and waiting for the server to report it. When the form is shown, a
 * thread-pool job asks for the current subscription status. If that installs nothing, the job
 * fetches the plans that label and enable the purchase buttons. Buying opens a checkout URL in the
 * browser and starts one background loop that polls the status. Background work reaches controls
 * only through BeginInvoke, guarded by the volatile closing and polling flags, and either route
 * ends by setting DialogResult to OK and closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Win32;

namespace VelriNia
{
    // Activation/purchase window shown when no valid license is present.
    // The user activates via a license file, or subscribes and the license is
    // picked up automatically once the payment is confirmed.
    public class ActivationForm : Form
    {
        private TextBox hwid = new TextBox();
        private TextBox activationRequest = new TextBox();
        private Label status = new Label();
        private Label subInfo = new Label();
        private Button subMonthly;
        private Button subYearly;
        private Button subManage;
        /// <summary>
        /// Set while the license poll loop runs. PollForLicense uses it to refuse a second loop,
        /// and clearing it, on close or on success, makes the loop exit at its next check.
        /// </summary>
        private volatile bool polling;
        /// <summary>
        /// Set once by FormClosed. Background callbacks check it before touching controls or
        /// posting to a form that is closing.
        /// </summary>
        private volatile bool closing;

        public ActivationForm()
        {
            Text = Lang.T("VehicleLink Lizenzaktivierung", "VehicleLink License Activation", "VehicleLink Lisans Aktivasyonu");
            this.Size = new Size(660, 610);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(20, 23, 28);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 10F);

            Controls.Add(new Label { Text = "VehicleLink", Font = new Font("Segoe UI Semibold", 22F), AutoSize=true, Location=new Point(22,18) });
            VehicleLinkLanguageSelector.Add(this, new Point(500, 22));
            Controls.Add(new Label { Text = Lang.T("Lizenzaktivierung", "License Activation", "Lisans Aktivasyonu"), ForeColor=Color.Gainsboro, AutoSize=true, Location=new Point(25,62) });
            Controls.Add(new Label { Text = Lang.T("Hardware-ID dieses PCs:", "Hardware ID of this PC:", "Bu bilgisayarın Donanım Kimliği:"), AutoSize=true, Location=new Point(25,102) });
            hwid.Text = LicenseManager.GetMachineId(); hwid.ReadOnly=true; hwid.Location=new Point(25,127); hwid.Size=new Size(585,27);
            Controls.Add(hwid);
            Controls.Add(new Label { Text = Lang.T("Aktivierungsanfrage an TalmeNia senden:", "Send this activation request to TalmeNia:", "Bu aktivasyon isteğini TalmeNia'e gönderin:"), AutoSize=true, Location=new Point(25,171) });
            // The request text is computed once, when the form is built, and is not refreshed
            // while the window stays open.
            activationRequest.Text = VehicleLinkDeviceIdentity.GetActivationRequest(); activationRequest.ReadOnly=true; activationRequest.Location=new Point(25,196); activationRequest.Size=new Size(430,27);
            Controls.Add(activationRequest);
            var copy = StyledButton(Lang.T("KOPIEREN", "COPY", "KOPYALA"), 470, 194, 140, 31);
            copy.Click += (s,e)=>{ Clipboard.SetText(activationRequest.Text); status.Text=Lang.T("Aktivierungsanfrage kopiert.", "Activation request copied.", "Aktivasyon isteği kopyalandı."); };
            Controls.Add(copy);
            Controls.Add(new Label { Text = Lang.T("Die Anfrage bindet die Lizenz an diesen PC und die lokale VehicleLink-Geräteidentität.", "The request binds the license to this PC and its local VehicleLink device identity.", "İstek lisansı bu bilgisayara ve yerel VehicleLink cihaz kimliğine bağlar."), ForeColor=Color.Silver, AutoSize=true, Location=new Point(25,236) });

            // Offline activation via a license file
            var browse = StyledButton(Lang.T("Lizenzdatei aktivieren", "Activate license file", "Lisans dosyasını etkinleştir"), 25, 282, 200, 40);
            browse.Click += (s,e)=>{
                using (var f=new OpenFileDialog{ Filter = Lang.T("VehicleLink Lizenz (*.lic)|*.lic|Alle Dateien (*.*)|*.*", "VehicleLink License (*.lic)|*.lic|All files (*.*)|*.*", "VehicleLink Lisansı (*.lic)|*.lic|Tüm dosyalar (*.*)|*.*") })
                {
                    if(f.ShowDialog()==DialogResult.OK)
                    {
                        // Install reads the chosen file and returns a result whose Valid flag
                        // decides the branch. On failure its Error text is shown and the form
                        // stays open for another attempt.
                        var d=LicenseManager.Install(f.FileName);
                        if(d.Valid)
                        {
                            status.Text=Lang.T("Lizenz aktiviert für ", "License activated for ", "Lisans etkinleştirildi: ") + d.Customer+" • "+d.LicenseId;
                            // Setting DialogResult to OK lets the code that called ShowDialog see
                            // the success; the status text set just above is only briefly visible.
                            DialogResult=DialogResult.OK; Close();
                        }
                        else status.Text=Lang.T("Fehler: ", "Error: ", "Hata: ")+d.Error;
                    }
                }
            };
            Controls.Add(browse);
            status.AutoSize=true; status.Location=new Point(245,294); status.ForeColor=Color.Silver; Controls.Add(status);

            // ---- Subscription activation (purchase & auto-activate) ----
            AddSubscriptionSection();

            var web = new LinkLabel { Text = "info@vendor.example", AutoSize=true, Location=new Point(25,535), LinkColor=Color.FromArgb(42,163,255), ActiveLinkColor=Color.LightGreen };
            // A failure to launch a mail handler is swallowed, so a machine without one does not
            // crash the form.
            web.LinkClicked += (s,e)=>{ try{ Process.Start(new ProcessStartInfo("mailto:info@vendor.example"){UseShellExecute=true}); }catch{} };
            Controls.Add(web);
        }

        /// <summary>
        /// Creates a flat, borderless blue button at the given bounds. Callers add it to Controls
        /// themselves and may override BackColor, as the manage button does.
        /// </summary>
        private Button StyledButton(string t, int x, int y, int w, int h)
        {
            var b = new Button{ Text=t, Location=new Point(x,y), Size=new Size(w,h), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(0,122,204), ForeColor=Color.White };
            b.FlatAppearance.BorderSize=0; return b;
        }

        /// <summary>
        /// Lays out the subscription row and wires its events. Because it runs from the
        /// constructor, the FormClosed and Shown handlers are attached before the form first
        /// appears.
        /// </summary>
        private void AddSubscriptionSection()
        {
            Controls.Add(new Label { BackColor = Color.FromArgb(55,60,70), Location = new Point(25,338), Size = new Size(585,1) });
            Controls.Add(new Label { Text = Lang.T("Oder Abo abschließen – die Lizenz wird nach der Zahlung automatisch freigeschaltet:", "Or subscribe – the license is activated automatically after payment:", "Veya abone olun – lisans ödemeden sonra otomatik olarak etkinleştirilir:"), AutoSize=true, Location=new Point(25,350) });

            subMonthly = StyledButton(Lang.T("Monatlich", "Monthly", "Aylık"), 25, 380, 190, 62);
            subYearly = StyledButton(Lang.T("Jährlich", "Yearly", "Yıllık"), 225, 380, 190, 62);
            subManage = StyledButton(Lang.T("Abo verwalten", "Manage subscription", "Aboneliği yönet"), 425, 380, 185, 62);
            subManage.BackColor = Color.FromArgb(60,66,78);
            // Plan buttons stay disabled until LoadPlansAndExisting finds a matching plan, so a
            // click cannot start checkout for a plan that has no price.
            subMonthly.Enabled = subYearly.Enabled = false;
            subMonthly.Click += (s,e)=> StartSubscription("monthly");
            subYearly.Click += (s,e)=> StartSubscription("yearly");
            // The portal opens off the UI thread with no UI follow-up. An exception from it
            // appears in subInfo through RunAsync's catch.
            subManage.Click += (s,e)=> RunAsync(new Action(() => VehicleLinkSubscription.OpenPortal()), null);
            Controls.Add(subMonthly); Controls.Add(subYearly); Controls.Add(subManage);

            subInfo.AutoSize = false;
            subInfo.Location = new Point(25, 454);
            subInfo.Size = new Size(585, 64);
            subInfo.ForeColor = Color.Silver;
            subInfo.Text = Lang.T("Preise werden geladen …", "Loading prices …", "Fiyatlar yükleniyor …");
            Controls.Add(subInfo);

            // Clearing polling here stops a running poll loop at its next check, after the current
            // sleep and status request finish.
            FormClosed += (s,e)=>{ closing = true; polling = false; };
            // Loading waits for Shown so the window handle exists before the background job calls
            // BeginInvoke.
            Shown += (s,e)=> LoadPlansAndExisting();
        }

        /// <summary>
        /// From a worker thread this re-posts itself to the UI thread, where the closing and
        /// disposed checks run again. A BeginInvoke failure during teardown is swallowed.
        /// </summary>
        private void SetSubInfo(string text)
        {
            if (closing || IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SetSubInfo(text))); } catch {} return; }
            subInfo.Text = text;
        }

        /// <summary>
        /// Runs work on a thread-pool thread, then posts onUi only if work finished without
        /// throwing and the form is still open. An exception from work or from BeginInvoke is shown
        /// as an error line in subInfo. onUi runs later on the UI thread, outside this try, so its
        /// exceptions are not caught here.
        /// </summary>
        private void RunAsync(Action work, Action onUi)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { work(); if (onUi != null && !closing && !IsDisposed) BeginInvoke(onUi); }
                catch (Exception ex) { SetSubInfo(Lang.T("Fehler: ", "Error: ", "Hata: ") + ex.Message); }
            });
        }

        /// <summary>
        /// Checks for an already paid subscription first, so a returning buyer is activated without
        /// choosing a plan; plans are fetched only when nothing installs. The worker fills the
        /// captured locals and the UI callback reads them.
        /// </summary>
        private void LoadPlansAndExisting()
        {
            List<SubscriptionPlan> plans = null; int trialDays = 0; LicenseData found = null;
            RunAsync(new Action(delegate
            {
                // Any failure while fetching or installing the status is swallowed and treated
                // like no subscription, so the plan list still loads.
                try { found = VehicleLinkSubscription.InstallIfNewer(VehicleLinkSubscription.FetchStatus(8000)); } catch {}
                // GetPlans is outside the inner try. If it throws, RunAsync reports the error, the
                // UI callback never runs, and both plan buttons stay disabled.
                if (found == null) plans = VehicleLinkSubscription.GetPlans(out trialDays);
            }), new Action(delegate
            {
                if (found != null) { OnSubscriptionActivated(found); return; }
                foreach (var p in plans)
                {
                    // Plans are matched by the exact strings monthly and yearly, and any other
                    // plan is ignored. A plan listed twice simply overwrites its button label.
                    if (p.Plan == "monthly") { subMonthly.Text = Lang.T("Monatlich", "Monthly", "Aylık") + "\n" + p.PriceText; subMonthly.Enabled = true; }
                    if (p.Plan == "yearly") { subYearly.Text = Lang.T("Jährlich", "Yearly", "Yıllık") + "\n" + p.PriceText; subYearly.Enabled = true; }
                }
                // A button whose plan was not offered is hidden rather than only left disabled.
                subMonthly.Visible = subMonthly.Enabled; subYearly.Visible = subYearly.Enabled;
                // For example, a trialDays of 14 produces the 14-day trial text, while zero or a
                // negative count selects the plain renewal text.
                subInfo.Text = trialDays > 0 ? string.Format(Lang.T("{0} Tage kostenlos testen, danach automatische Verlängerung. Jederzeit über \"Abo verwalten\" kündbar.", "{0}-day free trial, then renews automatically. Cancel any time via \"Manage subscription\".", "{0} gün ücretsiz deneme, sonra otomatik yenilenir. \"Aboneliği yönet\" ile istediğiniz zaman iptal edin."), trialDays) : Lang.T("Verlängert sich automatisch. Jederzeit über \"Abo verwalten\" kündbar.", "Renews automatically. Cancel any time via \"Manage subscription\".", "Otomatik yenilenir. \"Aboneliği yönet\" ile istediğiniz zaman iptal edin.");
            }));
        }

        /// <summary>
        /// Disables both plan buttons to block double clicks and asks for a checkout URL off the UI
        /// thread. It then opens that URL and begins polling.
        /// </summary>
        private void StartSubscription(string plan)
        {
            subMonthly.Enabled = subYearly.Enabled = false;
            SetSubInfo(Lang.T("Bezahlseite wird geöffnet …", "Opening payment page …", "Ödeme sayfası açılıyor …"));
            string url = null;
            RunAsync(delegate { url = VehicleLinkSubscription.StartCheckout(plan); },
                     delegate
                     {
                         // A browser launch failure is swallowed. Polling still starts, so a
                         // payment completed some other way is still picked up.
                         try { VehicleLinkSubscription.OpenBrowser(url); } catch {}
                         SetSubInfo(Lang.T("Bitte die Zahlung im Browser abschließen. Dieses Fenster wartet und schaltet die Lizenz automatisch frei …", "Please complete the payment in your browser. This window waits and activates the license automatically …", "Lütfen ödemeyi tarayıcıda tamamlayın. Bu pencere bekler ve lisansı otomatik olarak etkinleştirir …"));
                         PollForLicense();
                     });
            // A one-shot 15-second UI timer re-enables the buttons if no poll loop is running by
            // then, for example when StartCheckout threw. While a poll runs, the buttons stay
            // disabled until the loop ends.
            var retry = new System.Windows.Forms.Timer { Interval = 15000 };
            retry.Tick += (s,e)=>{ retry.Stop(); retry.Dispose(); if(!polling && !closing) subMonthly.Enabled = subYearly.Enabled = true; };
            retry.Start();
        }

        private void PollForLicense()
        {
            // The check and the set below are not atomic, but every caller reaches this method on
            // the UI thread, so a repeat call while a loop runs returns here.
            if (polling) return;
            polling = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The loop ends on success, on form close, or after 30 minutes. Each round sleeps
                // four seconds first, so the first check comes four seconds after polling starts.
                var deadline = DateTime.UtcNow.AddMinutes(30);
                while (polling && !closing && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(4000);
                    try
                    {
                        // A non-null result means a license was installed. Null, or any exception
                        // such as a network error, just means the loop tries again next round.
                        LicenseData d = VehicleLinkSubscription.InstallIfNewer(VehicleLinkSubscription.FetchStatus(8000));
                        if (d != null)
                        {
                            polling = false;
                            if (!closing && !IsDisposed) BeginInvoke(new Action(delegate { OnSubscriptionActivated(d); }));
                            return;
                        }
                    }
                    catch {}
                }
                // Reached on timeout or on close. On close, SetSubInfo and the guard below do
                // nothing, so only a timeout shows the message and re-enables the buttons.
                polling = false;
                SetSubInfo(Lang.T("Noch keine Zahlung eingegangen. Nach erfolgreicher Zahlung dieses Fenster erneut öffnen – die Lizenz wird dann sofort übernommen.", "No payment received yet. After a successful payment reopen this window – the license is then picked up at once.", "Henüz ödeme alınmadı. Başarılı ödemeden sonra bu pencereyi yeniden açın – lisans hemen alınır."));
                if (!closing && !IsDisposed) { try { BeginInvoke(new Action(delegate { subMonthly.Enabled = subYearly.Enabled = true; })); } catch {} }
            });
        }

        /// <summary>
        /// Runs on the UI thread after both the initial status check and the poll loop. It shows
        /// the expiry, blocks on a message box, then closes the form with OK.
        /// </summary>
        private void OnSubscriptionActivated(LicenseData d)
        {
            status.Text = Lang.T("Abo aktiv bis ", "Subscription active until ", "Abonelik şu tarihe kadar aktif: ") + d.Expiry;
            MessageBox.Show(this, Lang.T("Ihr VehicleLink Abo ist aktiv.\nLizenz gültig bis ", "Your VehicleLink subscription is active.\nLicense valid until ", "VehicleLink aboneliğiniz aktif.\nLisans geçerlilik tarihi: ") + d.Expiry, "VehicleLink", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }
    }
}
