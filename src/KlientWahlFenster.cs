/*
 * One modal dialog asks which client a single file belongs to. The combo box lists the clients
 * that `speicher` knows, sorted, plus the name found on the sheet if there is one. Its text is
 * preselected from the last client used or that sheet name. On OK, `Uebernehmen` turns the typed
 * or chosen name into a `Klient`: the stored one if `KlientZu` finds it, otherwise a new object
 * holding only that name. The checkbox tells the caller whether to reuse that client for the other
 * files still waiting in the same run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;

// Das Fenster für eine Datei, deren Klient weder auf dem Blatt noch am Ordner zu erkennen ist: Der Nutzer wählt einen
// bekannten Klienten oder legt mit dem Namen vom Blatt (oder einem eingetippten) einen neuen an.
namespace TalraRio
{
    /// <summary>
    /// Read Klient and FuerAlle only after DialogResult.OK. Cancel skips the file.
    /// </summary>
    public class KlientWahlFenster : Form
    {
        /// <summary>
        /// Used only for reading: the list of client names and the lookup by name. This dialog adds
        /// nothing to it.
        /// </summary>
        readonly Aktenspeicher speicher;
        readonly ComboBox auswahlKlient = new ComboBox();
        readonly CheckBox hakenAlle = new CheckBox();
        readonly ToolTip hinweise = new ToolTip();

        /// <summary>
        /// `nochOffen` is the number of further files in this run. With 0 the checkbox is hidden.
        /// </summary>
        public KlientWahlFenster(Aktenspeicher speicher, string datei, string klientAufBlatt, string zuletztKlient, int nochOffen)
        {
            this.speicher = speicher;
            Aufbauen(datei, klientAufBlatt, zuletztKlient, nochOffen);
        }

        /// <summary>Der gewählte Klient; ein neuer kommt über die Akten seiner Mitarbeiter in den Speicher.</summary>
        public Klient Klient { get; private set; }

        /// <summary>
        /// Reads the checkbox directly. When it is hidden (`nochOffen` 0) the user cannot tick it,
        /// so it stays false.
        /// </summary>
        public bool FuerAlle { get { return hakenAlle.Checked; } }

        void Aufbauen(string datei, string klientAufBlatt, string zuletztKlient, int nochOffen)
        {
            Text = "Zu welchem Klienten gehört die Datei?";
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            ClientSize = new Size(520, 200);

            var tabelle = new TableLayoutPanel
            { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2, RowCount = 4 };
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 4; i++) tabelle.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // A sheet name made only of whitespace counts as no name. That changes the intro text,
            // the extra list entry and the preselection.
            bool aufBlatt = !string.IsNullOrWhiteSpace(klientAufBlatt);
            var einleitung = new Label
            {
                AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(3, 3, 3, 10),
                Text = "„" + Path.GetFileName(datei) + "“ " + (aufBlatt
                    ? "nennt den Klienten „" + klientAufBlatt.Trim() + "“, den es hier noch nicht gibt."
                    : "nennt keinen Klienten, und ihr Ordner gehört zu keinem.")
                    + " Wähl den Klienten oder tipp den Namen eines neuen ein."
            };
            tabelle.Controls.Add(einleitung, 0, 0); tabelle.SetColumnSpan(einleitung, 2);

            var schriftKlient = new Label { AutoSize = true, Text = "Klient:", Margin = new Padding(3, 6, 8, 3) };
            auswahlKlient.DropDownStyle = ComboBoxStyle.DropDown; auswahlKlient.Dock = DockStyle.Fill;
            // The known names are sorted case-insensitively by the current culture. The sheet name
            // added below goes after them, outside that order.
            foreach (string name in speicher.Klienten.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase))
                auswahlKlient.Items.Add(name);
            // The name on the sheet is offered as a new client.
            if (aufBlatt) auswahlKlient.Items.Add(klientAufBlatt.Trim());
            // The preselection order is: the last client if the store still knows it, otherwise
            // the trimmed sheet name, otherwise empty. For example, with an unknown last client
            // and a sheet reading " Berger ", the box shows "Berger".
            auswahlKlient.Text = speicher.KlientZu(zuletztKlient) != null ? zuletztKlient : aufBlatt ? klientAufBlatt.Trim() : string.Empty;
            tabelle.Controls.Add(schriftKlient, 0, 1); tabelle.Controls.Add(auswahlKlient, 1, 1);

            hakenAlle.AutoSize = true; hakenAlle.Margin = new Padding(3, 12, 3, 3);
            // Singular or plural wording: 1 gives "weitere Datei", 3 gives "weiteren 3 Dateien".
            hakenAlle.Text = "Auch für die " + (nochOffen == 1 ? "weitere Datei" : "weiteren " + nochOffen + " Dateien") + " dieses Einlesens verwenden";
            hakenAlle.Visible = nochOffen > 0;
            tabelle.Controls.Add(hakenAlle, 0, 2); tabelle.SetColumnSpan(hakenAlle, 2);

            var schaltleiste = new FlowLayoutPanel
            { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(3, 16, 3, 3) };
            var schaltUebernehmen = new Button { Text = "Übernehmen", Size = new Size(120, 30), AutoSize = true };
            // Cancel means "skip this file". The caller goes on with the remaining files.
            var schaltAuslassen = new Button { Text = "Datei überspringen", Size = new Size(160, 30), AutoSize = true, DialogResult = DialogResult.Cancel };
            schaltUebernehmen.Click += (s, e) => Uebernehmen();
            schaltleiste.Controls.Add(schaltUebernehmen); schaltleiste.Controls.Add(schaltAuslassen);
            tabelle.Controls.Add(schaltleiste, 0, 3); tabelle.SetColumnSpan(schaltleiste, 2);

            Controls.Add(tabelle);
            AcceptButton = schaltUebernehmen; CancelButton = schaltAuslassen;

            // Keeps the long hints visible for 30 seconds.
            hinweise.AutoPopDelay = 30000;
            hinweise.SetToolTip(auswahlKlient, "Die Klienten, die es schon gibt. Ein neuer Name legt einen neuen Klienten an; Ordner und Kollektivverträge gibst du ihm unter „Klienten …“.");
            hinweise.SetToolTip(hakenAlle, "Die weiteren Dateien ohne erkennbaren Klienten gehören dann zum selben, ohne dass das Programm noch einmal fragt.");
            hinweise.SetToolTip(schaltUebernehmen, "Liest die Datei für diesen Klienten ein.");
            hinweise.SetToolTip(schaltAuslassen, "Liest diese Datei nicht ein. Die anderen werden weiter gelesen.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            Gestaltung.Knopf(schaltUebernehmen, "checkmark", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(schaltAuslassen, "dismiss", M_Tools.Knopfart.Neben);
            M_Tools.LesehilfeFenster.Anmelden(this);
            Gestaltung.Einpassen(this, tabelle);
        }

        /// <summary>
        /// The typed text is trimmed before the lookup. For example, "  Berger " becomes "Berger",
        /// and if `KlientZu` finds nothing, a new `Klient` with only that name is returned. An
        /// empty entry shows a warning and keeps the dialog open without setting a result.
        /// </summary>
        void Uebernehmen()
        {
            string name = auswahlKlient.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, "Wähl einen Klienten oder tipp einen Namen ein.", "Angabe fehlt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                auswahlKlient.Focus();
                return;
            }
            // The result is either the stored `Klient` object or a new one that is not yet in
            // `speicher`. The caller must handle both.
            Klient = speicher.KlientZu(name) ?? new Klient { Name = name };
            DialogResult = DialogResult.OK; Close();
        }
    }
}
