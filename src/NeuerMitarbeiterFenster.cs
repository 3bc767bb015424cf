/*
 * Asks once for each newly seen employee which collective agreement and working-time model to use,
 * and shows the weekday target hours from the time record as a guide. The constructor stores the
 * store and the client, then builds the whole form in Aufbauen, filling the two lists from the
 * store's Vorlagen and Modelle. Übernehmen runs Uebernehmen, which requires both choices, adds the
 * agreement to the client if it is missing and closes with OK. The skip button closes with Cancel
 * through its DialogResult alone, and the caller then reads Kollektivvertrag, Modell and FuerAlle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;

// Das Fenster für einen Mitarbeiter, der beim Einlesen zum ersten Mal vorkommt: Der Nutzer wählt Kollektivvertrag und
// Arbeitszeitmodell; als Hilfe steht die Sollzeit je Wochentag aus dem Zeitnachweis dabei.
namespace TalraRio
{
    public class NeuerMitarbeiterFenster : Form
    {
        /// <summary>
        /// Supplies the agreement templates and model templates offered in the two lists.
        /// </summary>
        readonly Aktenspeicher speicher;
        /// <summary>
        /// The client whose agreement names filter the first list; Uebernehmen adds the chosen
        /// agreement to this client.
        /// </summary>
        readonly Klient klient;
        readonly ComboBox auswahlVertrag = new ComboBox();
        readonly ComboBox auswahlModell = new ComboBox();
        readonly Label schriftModell = new Label();
        readonly CheckBox hakenAlle = new CheckBox();
        readonly ToolTip hinweise = new ToolTip();

        /// <summary>
        /// The Monatsdaten are only read while the form is built, for the intro text and the
        /// target-hour line, and are not kept.
        /// </summary>
        public NeuerMitarbeiterFenster(Aktenspeicher speicher, Klient klient, Monatsdaten daten)
        {
            this.speicher = speicher;
            this.klient = klient;
            Aufbauen(daten);
        }

        /// <summary>
        /// Set only in Uebernehmen from the selected items. Both are non-null only after the dialog
        /// ends with OK, because a rejected attempt can leave one of them assigned.
        /// </summary>
        public Kollektivvertrag Kollektivvertrag { get; private set; }
        public Modellvorlage Modell { get; private set; }

        // Hakt der Nutzer das Kästchen, gelten diese Vorgaben für die weiteren neuen Mitarbeiter dieses Einlesens, und er
        // wird nicht noch einmal gefragt. Einzelne lassen sich hinterher unter „Mitarbeiter …“ ändern.
        public bool FuerAlle { get { return hakenAlle.Checked; } }

        /// <summary>
        /// Builds a two-column, six-row table. The intro and the target hours span both columns,
        /// followed by a label-and-list row for the agreement and one for the model, then the check
        /// box and the button bar. The first column sizes to its labels and the second takes the
        /// rest.
        /// </summary>
        void Aufbauen(Monatsdaten daten)
        {
            Text = "Neuer Mitarbeiter: Kollektivvertrag und Modell";
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            ClientSize = new Size(580, 280);

            var tabelle = new TableLayoutPanel
            { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2, RowCount = 6 };
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 6; i++) tabelle.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Without a personnel number, the bracketed part is left out entirely rather than
            // shown empty.
            string nr = string.IsNullOrWhiteSpace(daten.Personalnummer) ? string.Empty : " (Personalnummer " + daten.Personalnummer + ")";
            var einleitung = new Label
            {
                AutoSize = true, MaximumSize = new Size(540, 0), Margin = new Padding(3, 3, 3, 8),
                Text = "„" + daten.Mitarbeiter + "“" + nr + " von " + klient.Name + " wird zum ersten Mal eingelesen. Wähl seinen Kollektivvertrag und sein Arbeitszeitmodell; ohne beides stimmen Überstunden und Zuschläge nicht."
            };
            tabelle.Controls.Add(einleitung, 0, 0); tabelle.SetColumnSpan(einleitung, 2);

            var sollzeit = new Label
            {
                AutoSize = true, MaximumSize = new Size(540, 0), Margin = new Padding(3, 0, 3, 10),
                ForeColor = Gestaltung.TextLeise, Text = SollText(daten)
            };
            tabelle.Controls.Add(sollzeit, 0, 1); tabelle.SetColumnSpan(sollzeit, 2);

            var schriftVertrag = new Label { AutoSize = true, Text = "Kollektivvertrag:", Margin = new Padding(3, 6, 8, 3) };
            auswahlVertrag.DropDownStyle = ComboBoxStyle.DropDownList; auswahlVertrag.Dock = DockStyle.Fill;
            // Zur Auswahl stehen die Verträge, die dieser Klient gewählt hat. Hat er noch keine gewählt, sind es alle,
            // die es gibt; der hier gewählte kommt beim Übernehmen zu seinen.
            var vertraege = klient.Kollektivvertraege.Count > 0
                ? speicher.Vorlagen.Values.Where(v => klient.HatKollektivvertrag(v.Name))
                : speicher.Vorlagen.Values;
            // The items are the template objects themselves, sorted by name with a
            // current-culture, case-insensitive comparison, so the list shows what their ToString
            // returns.
            foreach (Kollektivvertrag v in vertraege.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
                auswahlVertrag.Items.Add(v);
            // Preselects only when the client has exactly one agreement and exactly one template
            // matches it. A client with no agreements sees every template with nothing chosen,
            // even if there is only one.
            if (auswahlVertrag.Items.Count == 1 && klient.Kollektivvertraege.Count == 1)
                auswahlVertrag.SelectedIndex = 0;
            tabelle.Controls.Add(schriftVertrag, 0, 2); tabelle.Controls.Add(auswahlVertrag, 1, 2);

            schriftModell.Text = "Arbeitszeitmodell:"; schriftModell.AutoSize = true;
            schriftModell.Margin = new Padding(3, 6, 8, 3);
            auswahlModell.DropDownStyle = ComboBoxStyle.DropDownList; auswahlModell.Dock = DockStyle.Fill;
            // Models are neither filtered by client nor preselected, so the user always has to
            // pick one.
            foreach (Modellvorlage m in speicher.Modelle.Values.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
                auswahlModell.Items.Add(m);
            tabelle.Controls.Add(schriftModell, 0, 3); tabelle.Controls.Add(auswahlModell, 1, 3);

            hakenAlle.AutoSize = true; hakenAlle.Margin = new Padding(3, 12, 3, 3);
            hakenAlle.Text = "Auch für die weiteren neuen Mitarbeiter von " + klient.Name + " in diesem Einlesen verwenden";
            tabelle.Controls.Add(hakenAlle, 0, 4); tabelle.SetColumnSpan(hakenAlle, 2);

            var schaltleiste = new FlowLayoutPanel
            { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(3, 16, 3, 3) };
            var schaltUebernehmen = new Button { Text = "Übernehmen", Size = new Size(120, 30), AutoSize = true };
            // Its DialogResult of Cancel closes the dialog without any handler, and the employee
            // is left out.
            var schaltAuslassen = new Button { Text = "Mitarbeiter überspringen", Size = new Size(180, 30), AutoSize = true, DialogResult = DialogResult.Cancel };
            schaltUebernehmen.Click += (s, e) => Uebernehmen();
            schaltleiste.Controls.Add(schaltUebernehmen); schaltleiste.Controls.Add(schaltAuslassen);
            tabelle.Controls.Add(schaltleiste, 0, 5); tabelle.SetColumnSpan(schaltleiste, 2);

            Controls.Add(tabelle);
            // Enter triggers Übernehmen, and Escape triggers the skip button.
            AcceptButton = schaltUebernehmen; CancelButton = schaltAuslassen;

            // Die Hilfetexte bleiben lange genug stehen, um sie zu lesen.
            hinweise.AutoPopDelay = 30000;

            hinweise.SetToolTip(einleitung, "Jeder Mitarbeiter braucht einen Kollektivvertrag und ein Arbeitszeitmodell. Später änderst du beides unter „Mitarbeiter …“ im Hauptfenster.");
            hinweise.SetToolTip(sollzeit, "Die Sollzeit je Wochentag, wie sie im Zeitnachweis steht. Sie hilft beim Wählen des Modells.");
            hinweise.SetToolTip(schriftVertrag, "Nach welchem Kollektivvertrag der Mitarbeiter gerechnet wird.");
            // The hint follows the same test as the list above: either the list is filtered by the
            // client's agreements, or it offers all templates.
            hinweise.SetToolTip(auswahlVertrag, klient.Kollektivvertraege.Count > 0
                ? "Die Kollektivverträge von " + klient.Name + ". Welche das sind, hakst du unter „Klienten …“ an."
                : klient.Name + " hat noch keine Kollektivverträge angehakt, deshalb stehen alle zur Wahl. Der gewählte kommt zum Klienten dazu.");
            hinweise.SetToolTip(schriftModell, "Nach welchem Arbeitszeitmodell der Mitarbeiter gerechnet wird.");
            hinweise.SetToolTip(auswahlModell, "Das Arbeitszeitmodell aus der Sammlung: Wochenstunden, Gleitzeit, Rahmen, All-In und Abgeltung.");
            hinweise.SetToolTip(hakenAlle, "Liest du ein Monatsjournal mit vielen neuen Mitarbeitern, fragt das Programm dann nicht bei jedem. Einzelne änderst du danach unter „Mitarbeiter …“.");
            hinweise.SetToolTip(schaltUebernehmen, "Legt den Mitarbeiter mit dieser Wahl an und liest seinen Zeitnachweis ein.");
            hinweise.SetToolTip(schaltAuslassen, "Liest diesen Mitarbeiter nicht ein. Die anderen werden weiter gelesen.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            Gestaltung.Knopf(schaltUebernehmen, "checkmark", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(schaltAuslassen, "dismiss", M_Tools.Knopfart.Neben);
            M_Tools.LesehilfeFenster.Anmelden(this);
            Gestaltung.Einpassen(this, tabelle);
        }

        // Welche Sollzeit der Zeitnachweis je Wochentag nennt – die häufigste je Tag –, sonst nur ein kurzer Hinweis.
        static string SollText(Monatsdaten daten)
        {
            string[] kurz = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
            var je = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                // Maps i = 0…6 to Monday…Sunday. DayOfWeek counts Sunday as 0, so (0+1)%7 = 1
                // gives Monday and (6+1)%7 = 0 gives Sunday, keeping kurz[i] in step with the day.
                DayOfWeek tag = (DayOfWeek)(((i + 1) % 7));   // Montag zuerst
                // Groups this weekday's rows that have positive target hours by value and takes
                // the most frequent, so Mondays with 8, 8 and 6 give 8. On a tie, the group met
                // first in row order wins because OrderByDescending is stable. With no such rows,
                // FirstOrDefault yields 0.
                decimal sollzeit = daten.Zeilen
                    .Where(z => z.Datum.DayOfWeek == tag && z.SollStunden > 0)
                    .GroupBy(z => z.SollStunden).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
                // A zero result leaves the day out, so a Monday-to-Friday record lists five days.
                // The decimal hours pass through TimeSpan, so 7.5 becomes 7 hours 30 minutes
                // before StundenKonverter formats them.
                if (sollzeit > 0) je.Add(kurz[i] + " " + StundenKonverter.Text(TimeSpan.FromHours((double)sollzeit)));
            }
            return je.Count > 0 ? "Sollzeit laut Zeitnachweis: " + string.Join(" · ", je)
                                : "Der Zeitnachweis nennt keine Sollzeit; sie kommt dann aus den Wochentagen des Modells.";
        }

        void Uebernehmen()
        {
            // The as casts turn an empty selection into null, which the check below catches.
            Kollektivvertrag = auswahlVertrag.SelectedItem as Kollektivvertrag;
            Modell = auswahlModell.SelectedItem as Modellvorlage;
            if (Kollektivvertrag == null || Modell == null)
            {
                // Names exactly what is missing: both, only the agreement, or only the model.
                // Focus then goes to the agreement list if it is empty, otherwise to the model
                // list.
                MessageBox.Show(this, Kollektivvertrag == null && Modell == null
                    ? "Wähl Kollektivvertrag und Arbeitszeitmodell." : Kollektivvertrag == null
                    ? "Wähl den Kollektivvertrag." : "Wähl das Arbeitszeitmodell.", "Angaben fehlen",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (Kollektivvertrag == null ? auswahlVertrag : (Control)auswahlModell).Focus();
                // Returns without closing, so the user can correct the choice and press again.
                return;
            }
            // Der gewählte Kollektivvertrag kommt zu den Verträgen des Klienten, falls er noch nicht dort steht.
            if (!klient.HatKollektivvertrag(Kollektivvertrag.Name)) klient.Kollektivvertraege.Add(Kollektivvertrag.Name);
            // This is the only path that ends with OK, and by then the chosen agreement is already
            // on the client's list.
            DialogResult = DialogResult.OK; Close();
        }
    }
}
