/*
 * A modal WinForms dialog lets the user pick one connection candidate from a list and exposes that
 * pick through SelectedIcom. IcomCandidate holds a device's address and identity strings, and its
 * ToString builds the text each list row shows. The constructor fills the list in the given order,
 * preselects the first entry, and wires both buttons to set DialogResult and close the form.
 * SelectedIcom is set only when OK is clicked with an item selected.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VelriNia
{
    public class IcomCandidate
    {
        public string Ip = "";
        public string DevType = "";
        public string Serial = "";
        public string DevId = "";
        public string Mac = "";
        public string RawAttrs = "";
        public string LocalAdapterIp = "";
        public string LocalAdapterName = "";

        /// <summary>
        /// Defaults to "ICOM"; ToString puts it before the address unless it is blank.
        /// </summary>
        public string ConnectionType = "ICOM";
        public string Vin = "";
        public string SerialPortName = "";
        public string FriendlyName = "";

        /// <summary>
        /// The serial port name is used instead of Ip when it is not blank, and each non-blank
        /// field after it is appended in a fixed order with " | ". Example: ConnectionType "ICOM",
        /// SerialPortName "COM3", Serial "X1", all else blank gives "ICOM | COM3 | X1".
        /// </summary>
        public override string ToString()
        {
            string main = !string.IsNullOrWhiteSpace(SerialPortName) ? SerialPortName : Ip;
            string text = string.IsNullOrWhiteSpace(ConnectionType) ? main : ConnectionType + " | " + main;
            if (!string.IsNullOrWhiteSpace(FriendlyName)) text += " | " + FriendlyName;
            if (!string.IsNullOrWhiteSpace(Vin)) text += " | VIN " + Vin;
            if (!string.IsNullOrWhiteSpace(DevType)) text += " | " + DevType;
            if (!string.IsNullOrWhiteSpace(Serial)) text += " | " + Serial;
            if (!string.IsNullOrWhiteSpace(DevId)) text += " | " + DevId;
            if (!string.IsNullOrWhiteSpace(Mac)) text += " | " + Mac;
            return text;
        }
    }

    public class IcomSelectionForm : Form
    {
        /// <summary>
        /// Holds the candidate objects themselves, so each row shows ToString and SelectedItem can
        /// be cast back to IcomCandidate.
        /// </summary>
        private ListBox list = new ListBox();
        public IcomCandidate SelectedIcom { get; private set; }

        public IcomSelectionForm(List<IcomCandidate> items)
        {
            Text = Lang.T("Fahrzeugverbindung auswählen", "Select vehicle connection", "Araç bağlantısını seç");
            Size = new Size(760, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20,23,28);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);

            Label prompt = new Label();
            prompt.Text = Lang.T("Mehrere echte BMW ICOMs gefunden. Bitte das gewünschte Gerät auswählen:", "Multiple genuine BMW ICOMs were found. Select the desired device:", "Birden fazla gerçek BMW ICOM bulundu. İstediğiniz cihazı seçin:");
            prompt.AutoSize = true;
            prompt.Location = new Point(22, 20);
            Controls.Add(prompt);

            list.Location = new Point(22, 55);
            list.Size = new Size(700, 245);
            list.BackColor = Color.FromArgb(13,16,20);
            list.ForeColor = Color.White;
            foreach(IcomCandidate c in items) list.Items.Add(c);
            // Preselecting the first entry lets OK work at once; an empty list leaves nothing
            // selected.
            if(list.Items.Count > 0) list.SelectedIndex = 0;
            Controls.Add(list);

            Button ok = new Button();
            ok.Text = Lang.T("ÜBERNEHMEN", "USE SELECTED", "SEÇİLİ CİHAZI KULLAN");
            ok.Location = new Point(22, 320);
            ok.Size = new Size(190, 38);
            ok.FlatStyle = FlatStyle.Flat;
            ok.BackColor = Color.FromArgb(0,122,204);
            ok.ForeColor = Color.White;
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += delegate {
                // With no selection the cast yields null, so the dialog stays open and
                // DialogResult is unchanged.
                SelectedIcom = list.SelectedItem as IcomCandidate;
                if(SelectedIcom == null) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = Lang.T("ABBRECHEN", "CANCEL", "İPTAL");
            cancel.Location = new Point(225, 320);
            cancel.Size = new Size(135, 38);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.BackColor = Color.FromArgb(55,60,68);
            cancel.ForeColor = Color.White;
            cancel.FlatAppearance.BorderSize = 0;
            // Cancel does not touch SelectedIcom.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
        }
    }
}
