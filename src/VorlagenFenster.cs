/*
 * Lets the user edit the store's collective agreement templates on working copies and write them
 * back in one step. The constructor copies every template from the store and maps each copy to its
 * original. The list, the property grid and the salary table editor all work on these copies. The
 * salary grid is written back into whichever copy it currently shows, on every cell change, when
 * the selection changes, and before "Übernehmen". Only when all names pass their checks does
 * "Übernehmen" hand the copies and the copy-to-original map to the store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using M_Tools;
using System.Windows.Forms;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>
    /// Der Pflegebildschirm für die Vorlagen der Kollektivverträge.
    ///
    /// Links steht die Liste der Vorlagen, rechts die Werte der gewählten und darunter
    /// ihre Gehaltstabelle. Bearbeitet werden Arbeitskopien, die erst mit "Übernehmen"
    /// in den Speicher gelangen.
    /// </summary>
    public class VorlagenFenster : Form
    {
        private readonly Aktenspeicher speicher;
        /// <summary>
        /// Working copies that the list, grid and table editor change, including new ones made with
        /// "Neu als Kopie", which have no entry in herkunft.
        /// </summary>
        private readonly List<Kollektivvertrag> kopien;

        // Ursprüngliche Vorlage je Arbeitskopie
        private readonly Dictionary<Kollektivvertrag, Kollektivvertrag> herkunft = new Dictionary<Kollektivvertrag, Kollektivvertrag>();

        private readonly ListBox liste = new ListBox();
        private readonly PropertyGrid raster = new PropertyGrid();
        private readonly Button knopfNeu = new Button();
        private readonly Button knopfLoeschen = new Button();
        private readonly Button knopfUebernehmen = new Button();
        private readonly Button knopfAbbrechen = new Button();
        private readonly Label schriftZweck = new Label();
        private readonly ToolTip hinweise = new ToolTip();
        private readonly SplitContainer teiler = new SplitContainer();

        // Teiler je Vorlage: oben die Werte, unten die Gehaltstabelle
        private readonly SplitContainer werteTeiler = new SplitContainer();
        private readonly Label schriftTabelleTitel = new Label();
        private readonly DataGridView gitterTabelle = new DataGridView();
        private readonly ComboBox auswahlArt = new ComboBox();
        private readonly NumericUpDown feldFaktor = new NumericUpDown();
        private readonly TextBox feldQuelle = new TextBox();
        private readonly Button knopfNeuesDatum = new Button();
        private readonly DateTimePicker feldNeuesDatum = new DateTimePicker();
        private readonly Label schriftArt = new Label();
        private readonly Label schriftFaktor = new Label();
        private readonly Label schriftQuelle = new Label();
        private readonly Label schriftTabelle = new Label();

        /// <summary>
        /// Every write-back from the type box, factor field, source field and grid goes to this
        /// copy; null means no template is selected and all write-backs are skipped.
        /// </summary>
        private Kollektivvertrag tabelleVon;     // die Vorlage, deren Tabelle gerade gezeigt wird
        /// <summary>
        /// Filling the controls raises their change events (clearing the grid raises RowsRemoved,
        /// setting SelectedIndex raises ArtGeaendert). Without this flag those events would write
        /// half-filled values back, and Rows.Clear would empty the newly shown template's rows.
        /// </summary>
        private bool tabelleFuellt;              // Schutz gegen Zurückschreiben beim Anzeigen

        public VorlagenFenster(Aktenspeicher speicher)
        {
            if (speicher == null) throw new ArgumentNullException("speicher");
            this.speicher = speicher;
            kopien = new List<Kollektivvertrag>();
            // Copies are built in name order; the map from copy to original is what lets delete
            // check usage and lets the store match copies to their sources.
            foreach (Kollektivvertrag v in speicher.Vorlagen.Values.OrderBy(v => v.Name))
            {
                Kollektivvertrag kopie = v.Kopie();
                kopien.Add(kopie);
                herkunft[kopie] = v;
            }
            Aufbauen();
            // Preselects the alphabetically first copy, or nothing when the store holds no
            // templates.
            ListeFuellen(kopien.FirstOrDefault());
        }

        private void Aufbauen()
        {
            Text = "Vorlagen der Kollektivverträge";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(860, 720);
            MinimumSize = new Size(700, 480);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;

            // Three rows: explanation text (auto height), the split area (takes all remaining
            // height), and the OK/Cancel bar (auto height).
            TableLayoutPanel hauptflaeche = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
            hauptflaeche.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            hauptflaeche.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            hauptflaeche.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            hauptflaeche.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            schriftZweck.AutoSize = true;
            schriftZweck.MaximumSize = new Size(820, 0);
            schriftZweck.Margin = new Padding(3, 3, 3, 10);
            schriftZweck.Text = "Links die Vorlagen, rechts ihre Werte. Die Werte ändern sich meist jedes Jahr mit dem Kollektivvertragsabschluss, etwa die Nachtzulage. Eine Änderung wirkt bei allen Mitarbeitern, die diese Vorlage verwenden. Unter jedem Feld steht, was es bedeutet.";
            hauptflaeche.Controls.Add(schriftZweck, 0, 0);

            // links: Liste der Vorlagen mit Neu/Löschen darunter
            TableLayoutPanel links = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            links.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            links.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            liste.Dock = DockStyle.Fill;
            liste.IntegralHeight = false;
            // Selecting a template points the property grid at the same copy, so grid edits change
            // the working copy directly.
            liste.SelectedIndexChanged += delegate {
                // Eine geänderte Tabelle zurückschreiben, ehe die andere gezeigt wird
                raster.SelectedObject = liste.SelectedItem;
                TabelleZeigen(liste.SelectedItem as Kollektivvertrag);
            };
            links.Controls.Add(liste, 0, 0);

            FlowLayoutPanel knopfleiste = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            Knopf(knopfNeu, "Neu als Kopie", 130);
            knopfNeu.Click += KnopfNeu_Click;
            Knopf(knopfLoeschen, "Löschen", 110);
            knopfLoeschen.Click += KnopfLoeschen_Click;
            knopfleiste.Controls.Add(knopfNeu);
            knopfleiste.Controls.Add(knopfLoeschen);
            links.Controls.Add(knopfleiste, 0, 1);

            // Liste links, die Werte je Vorlage in einem Teiler rechts – verstellbarer Spalt dazwischen
            teiler.Dock = DockStyle.Fill;
            teiler.Orientation = Orientation.Vertical;
            teiler.Margin = new Padding(0);
            teiler.Panel1.Controls.Add(links);
            teiler.Panel2.Controls.Add(ReiterBauen());
            Gestaltung.Karten(teiler);
            hauptflaeche.Controls.Add(teiler, 0, 1);

            raster.Dock = DockStyle.Fill;
            raster.ToolbarVisible = false;
            raster.HelpVisible = true;                 // die Beschreibung steht unter dem Raster
            raster.PropertySort = PropertySort.Categorized;
            // Reassigning the item at its own index makes the ListBox redraw its text, so a
            // renamed template shows its new name at once.
            raster.PropertyValueChanged += delegate {
                // geänderte Vorlage auch in der Liste neu anzeigen
                liste.Items[liste.SelectedIndex] = liste.SelectedItem;
            };
            // Knöpfe unten rechts
            FlowLayoutPanel knoepfe = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(3, 10, 3, 3) };
            Knopf(knopfUebernehmen, "Übernehmen", 120);
            knopfUebernehmen.Click += KnopfUebernehmen_Click;
            Knopf(knopfAbbrechen, "Abbrechen", 120);
            // Cancel closes the dialog without touching the store, also past a cell still being
            // checked.
            knopfAbbrechen.DialogResult = DialogResult.Cancel;
            knopfAbbrechen.CausesValidation = false;
            knoepfe.Controls.Add(knopfUebernehmen);
            knoepfe.Controls.Add(knopfAbbrechen);
            hauptflaeche.Controls.Add(knoepfe, 0, 2);

            Controls.Add(hauptflaeche);
            // Enter triggers "Übernehmen" and Escape triggers "Abbrechen" through the form's
            // accept and cancel buttons.
            AcceptButton = knopfUebernehmen;
            CancelButton = knopfAbbrechen;

            hinweise.AutoPopDelay = 30000;
            hinweise.SetToolTip(schriftZweck, "Wozu die Vorlagen da sind: Jede hält die Werte eines Kollektivvertrags, die das Programm zum Rechnen braucht. Die Arbeitszeitmodelle der Mitarbeiter verweisen darauf.");
            hinweise.SetToolTip(liste, "Alle Vorlagen. Wähl eine aus, um ihre Werte rechts zu sehen und zu ändern.");
            hinweise.SetToolTip(knopfNeu, "Legt eine neue Vorlage als Kopie der gewählten an. Gib ihr dann rechts einen eigenen Kurznamen und Titel.");
            hinweise.SetToolTip(knopfLoeschen, "Löscht die gewählte Vorlage. Das geht nur, wenn kein Mitarbeiter sie verwendet.");
            hinweise.SetToolTip(raster, "Die Werte der gewählten Vorlage. Unten im Feld steht zu jedem Wert, was er bedeutet.");
            hinweise.SetToolTip(knopfUebernehmen, "Übernimmt alle Vorlagen. Die Mitarbeiter, die eine geänderte Vorlage verwenden, rechnen danach mit den neuen Werten.");
            hinweise.SetToolTip(knopfAbbrechen, "Schließt das Fenster, ohne etwas zu ändern.");
            TabelleHinweise();
            hinweise.SetToolTip(teiler, "Zieh den grauen Spalt, um die Liste oder die Werte breiter zu machen. Die Lage bleibt beim nächsten Öffnen.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            // Knöpfe gestalten, die Liste ruhig und ohne Rahmen
            Gestaltung.Knopf(knopfNeu, "copy", Knopfart.Neben);
            Gestaltung.Knopf(knopfLoeschen, "delete", Knopfart.Neben);
            Gestaltung.Knopf(knopfUebernehmen, "checkmark", Knopfart.Haupt);
            Gestaltung.Knopf(knopfAbbrechen, "dismiss", Knopfart.Neben);
            BackColor = Gestaltung.Grund;
            liste.BorderStyle = BorderStyle.None;
            raster.LineColor = Gestaltung.Linie;
            // Monos PropertyGrid hat keine Randfarben; wo es sie gibt, bekommen sie die Linienfarbe.
            foreach (string rand in new[] { "ViewBorderColor", "HelpBorderColor" })
                typeof(PropertyGrid).GetProperty(rand)?.SetValue(raster, Gestaltung.Linie);

            LesehilfeFenster.Anmelden(this);
            Ansicht.FensterMerken(this, "Vorlagen");
            // Die Beschreibungsleiste soll unter den Zeilen Platz für den Erklärtext haben
            Shown += delegate { HilfeflaecheAnpassen(); };
            // The handler is kept in a variable so the same delegate can be removed again.
            // Lesehilfe.Geaendert is static, and a subscription left behind would keep this closed
            // form reachable.
            EventHandler stufe = delegate { HilfeflaecheAnpassen(); };
            M_Tools.Lesehilfe.Geaendert += stufe;
            FormClosed += delegate { M_Tools.Lesehilfe.Geaendert -= stufe; };
            // Minimum sizes are set on Shown, when the split container has its real size. They
            // come before the ratio and before the saved position is restored, so neither is
            // clamped by the default minimums.
            Shown += delegate {
                teiler.Panel1MinSize = LesehilfeFenster.Mass(this, 160);
                teiler.Panel2MinSize = LesehilfeFenster.Mass(this, 300);
                Ansicht.SetzeAnteil(teiler, 0.33);
                Ansicht.TeilerMerken(teiler, "Vorlagen.ListeWerte");
            };
        }

        /// <summary>
        /// Passt die Beschreibungsfläche unter dem Raster an die Schrift an: der Titel
        /// fett, darunter Platz für drei Zeilen Erklärtext.
        /// </summary>
        private void HilfeflaecheAnpassen()
        {
            // Looks for the grid's help panel by its runtime type name; on a runtime whose grid
            // has no child named "DocComment", nothing is changed.
            foreach (Control leiste in raster.Controls)
            {
                if (leiste.GetType().Name != "DocComment") continue;
                foreach (Control schrift in leiste.Controls)
                {
                    if (schrift.Font.Bold)
                        schrift.Font = new Font(leiste.Font, FontStyle.Bold);
                }
                // Title line at 1.4 font heights plus three text lines plus 12 pixels; with a font
                // height of 15 this is round(21) + 45 + 12 = 78 pixels.
                leiste.Height = (int)Math.Round(raster.Font.Height * 1.4) + raster.Font.Height * 3 + 12;
                // Als vom Benutzer gesetzt markieren, damit das Raster die Höhe nicht zurücksetzt
                System.Reflection.FieldInfo vomBenutzerGesetzt = leiste.GetType().GetField("userSized", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (vomBenutzerGesetzt != null) vomBenutzerGesetzt.SetValue(leiste, true);
                raster.PerformLayout();
            }
        }

        private static void Knopf(Button knopf, string text, int breite)
        {
            // With AutoSize on, the given width acts as a lower bound and longer captions still
            // widen the button.
            knopf.AutoSize = true;
            knopf.Size = new Size(breite, 30);
            knopf.Text = text;
            knopf.UseVisualStyleBackColor = true;
        }

        private void ListeFuellen(Kollektivvertrag auswaehlen)
        {
            // Rebuilding the items clears the selection. Setting SelectedItem afterwards raises
            // the selection handler, which first writes back the table shown before and then shows
            // the new one.
            liste.Items.Clear();
            foreach (Kollektivvertrag v in kopien.OrderBy(k => k.Name))
                liste.Items.Add(v);
            if (auswaehlen != null)
                liste.SelectedItem = auswaehlen;
        }

        private void KnopfNeu_Click(object sender, EventArgs e)
        {
            // With nothing selected, a fresh Metallgewerbe template serves as the source of the
            // copy.
            Kollektivvertrag vorlage = (liste.SelectedItem as Kollektivvertrag) ?? Kollektivvertrag.Metallgewerbe();
            Kollektivvertrag kopie = vorlage.Kopie();
            string name = vorlage.Name + " (Kopie)";
            int zaehler = 2;
            // Picks the first free name, compared case-insensitively in the current culture: "X
            // (Kopie)", then "X (Kopie 2)", "X (Kopie 3)" and so on. If "X (Kopie)" and "X (Kopie
            // 2)" exist, the new copy becomes "X (Kopie 3)".
            while (kopien.Any(k => string.Equals(k.Name, name, StringComparison.CurrentCultureIgnoreCase)))
                name = vorlage.Name + " (Kopie " + zaehler++ + ")";
            kopie.Name = name;
            // A new copy gets no herkunft entry, so the store receives it as a template without an
            // original.
            kopien.Add(kopie);
            ListeFuellen(kopie);
            raster.Focus();
        }

        private void KnopfLoeschen_Click(object sender, EventArgs e)
        {
            Kollektivvertrag gewaehlt = liste.SelectedItem as Kollektivvertrag;
            if (gewaehlt == null) return;
            Kollektivvertrag original;
            // Only copies that come from the store are checked for use. A copy made in this window
            // has no original and can always be deleted.
            if (herkunft.TryGetValue(gewaehlt, out original) && speicher.WirdVerwendet(original))
            {
                MessageBox.Show(this, "Die Vorlage „" + gewaehlt.Name + "“ wird noch von einem Mitarbeiter verwendet. Stell dort zuerst einen anderen Kollektivvertrag ein.", "Vorlage verwendet", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The last remaining template is never removed; the click then does nothing and shows
            // no message.
            if (kopien.Count <= 1) return;
            kopien.Remove(gewaehlt);
            // After deleting, the alphabetically first remaining template is selected.
            ListeFuellen(kopien.OrderBy(k => k.Name).FirstOrDefault());
        }

        private void KnopfUebernehmen_Click(object sender, EventArgs e)
        {
            // A cell that fails validation keeps its edit open and stops the whole save, so no
            // half-entered value is lost or stored.
            if (!TabelleSichern()) return;
            if (kopien.Any(k => string.IsNullOrWhiteSpace(k.Name)))
            {
                MessageBox.Show(this, "Jede Vorlage braucht einen Kurznamen.", "Vorlagen prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Names are grouped after trimming and ignoring case. "Metall" and " metall " count as
            // duplicates even though the empty-name check above did not compare them.
            if (kopien.GroupBy(k => k.Name.Trim(), StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1))
            {
                MessageBox.Show(this, "Zwei Vorlagen haben denselben Kurznamen. Gib jeder einen eigenen.", "Vorlagen prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The store gets all copies plus the copy-to-original map; templates deleted here are
            // simply absent from the list.
            speicher.VorlagenErsetzen(kopien, herkunft);
            // Setting DialogResult tells the caller that templates were stored; Close then ends a
            // modal dialog.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Teiler Kollektivvertrag | Gehaltstabelle: oben die Werte, unten die
        /// Tabelle mit einer Zeile je Gruppe, Stufe und Datum, weil Kollektivverträge
        /// die Mindestgehälter sprungweise anheben und man die jeweils alte Tabelle
        /// zur Nachrechnung behält.
        /// </summary>
        private Control ReiterBauen()
        {
            werteTeiler.Name = "werteTeiler";
            werteTeiler.Dock = DockStyle.Fill;
            // Horizontal orientation stacks the panels: the property grid on top, the salary table
            // below.
            werteTeiler.Orientation = Orientation.Horizontal;

            werteTeiler.Panel1.Controls.Add(raster);

            // Six rows: title, explanation, type, factor and source each at auto height, and the
            // grid area taking the rest.
            TableLayoutPanel tabelle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6 };
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int zeile = 0; zeile < 5; zeile++)
                tabelle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabelle.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            schriftTabelleTitel.AutoSize = true;
            schriftTabelleTitel.Text = "Gehaltstabelle";
            schriftTabelleTitel.Margin = new Padding(3, 0, 3, 4);
            Gestaltung.Ueberschrift(schriftTabelleTitel);
            tabelle.Controls.Add(schriftTabelleTitel, 0, 0);
            tabelle.SetColumnSpan(schriftTabelleTitel, 2);

            schriftTabelle.AutoSize = true;
            schriftTabelle.MaximumSize = new Size(560, 0);
            schriftTabelle.Margin = new Padding(3, 3, 3, 8);
            schriftTabelle.Text = "Die Mindestgehälter nach Gruppe und Stufe. Für eine KV-Erhöhung legst du die Zeilen mit neuem Datum an; ältere Monate rechnen weiter mit den alten Werten.";
            tabelle.Controls.Add(schriftTabelle, 0, 1);
            tabelle.SetColumnSpan(schriftTabelle, 2);

            Beschriftung(schriftArt, "Die Beträge sind:");
            auswahlArt.DropDownStyle = ComboBoxStyle.DropDownList;
            auswahlArt.Width = 260;
            auswahlArt.Items.AddRange(new object[] { "Monatsgehälter", "Stundenlöhne" });
            auswahlArt.SelectedIndexChanged += delegate { ArtGeaendert(); };
            tabelle.Controls.Add(schriftArt, 0, 2);
            tabelle.Controls.Add(auswahlArt, 1, 2);

            Beschriftung(schriftFaktor, "Wochen je Monat:");
            feldFaktor.DecimalPlaces = 2;
            feldFaktor.Increment = 0.01M;
            // Weeks per month is limited to 1–6 with two decimals. Stored factors outside that
            // range are clamped when shown (see TabelleZeigen).
            feldFaktor.Minimum = 1M;
            feldFaktor.Maximum = 6;
            feldFaktor.Width = 90;
            // Set while tabelleVon is still null, so the ValueChanged handler writes nothing.
            feldFaktor.Value = 4.33M;
            feldFaktor.ValueChanged += delegate {
                // Writes through to the shown copy's table at once, unless the controls are being
                // filled.
                if (!tabelleFuellt && tabelleVon != null) tabelleVon.Gehaltstabelle.Monatsfaktor = feldFaktor.Value;
            };
            tabelle.Controls.Add(schriftFaktor, 0, 3);
            tabelle.Controls.Add(feldFaktor, 1, 3);

            Beschriftung(schriftQuelle, "Quelle:");
            feldQuelle.Dock = DockStyle.Fill;
            feldQuelle.TextChanged += delegate {
                if (!tabelleFuellt && tabelleVon != null) tabelleVon.Gehaltstabelle.Quelle = feldQuelle.Text;
            };
            tabelle.Controls.Add(schriftQuelle, 0, 4);
            tabelle.Controls.Add(feldQuelle, 1, 4);

            TableLayoutPanel gitterflaeche = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            gitterflaeche.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            gitterflaeche.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            gitterTabelle.Dock = DockStyle.Fill;
            gitterTabelle.AllowUserToAddRows = true;
            gitterTabelle.AllowUserToDeleteRows = true;
            gitterTabelle.RowHeadersWidth = 28;
            gitterTabelle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitterTabelle.Columns.Add("ab", "gültig ab");
            gitterTabelle.Columns.Add("gruppe", "Gruppe");
            gitterTabelle.Columns.Add("stufe", "Stufe");
            gitterTabelle.Columns.Add("betrag", "Betrag, Euro");
            gitterTabelle.Columns["ab"].FillWeight = 18;
            gitterTabelle.Columns["gruppe"].FillWeight = 28;
            gitterTabelle.Columns["stufe"].FillWeight = 28;
            gitterTabelle.Columns["betrag"].FillWeight = 26;
            gitterTabelle.Columns["betrag"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Validation runs on leaving a cell and can keep the user in it; CellEndEdit then
            // clears the row's error once the edit has ended.
            gitterTabelle.CellValidating += GitterPruefen;
            gitterTabelle.CellEndEdit += delegate(object sender, DataGridViewCellEventArgs e) { gitterTabelle.Rows[e.RowIndex].ErrorText = string.Empty; };
            // Every committed cell change and every deleted row rebuilds the whole row list of the
            // shown template from the grid.
            gitterTabelle.CellValueChanged += delegate { TabelleAusGitter(); };
            gitterTabelle.RowsRemoved += delegate { TabelleAusGitter(); };
            gitterflaeche.Controls.Add(gitterTabelle, 0, 0);

            FlowLayoutPanel leiste = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            feldNeuesDatum.Format = DateTimePickerFormat.Short;
            feldNeuesDatum.Width = 120;
            // Defaults to 1 January of next year as the date of the next raise.
            feldNeuesDatum.Value = new DateTime(DateTime.Today.Year + 1, 1, 1);
            feldNeuesDatum.Margin = new Padding(3, 5, 3, 3);
            Knopf(knopfNeuesDatum, "Zeilen für dieses Datum kopieren", 240);
            knopfNeuesDatum.Click += delegate { NeuesDatum(); };
            leiste.Controls.Add(feldNeuesDatum);
            leiste.Controls.Add(knopfNeuesDatum);
            gitterflaeche.Controls.Add(leiste, 0, 1);
            tabelle.Controls.Add(gitterflaeche, 0, 5);
            tabelle.SetColumnSpan(gitterflaeche, 2);

            werteTeiler.Panel2.Controls.Add(tabelle);
            Gestaltung.Tabelle(gitterTabelle);
            gitterTabelle.RowHeadersDefaultCellStyle.BackColor = Gestaltung.Kopf;
            gitterTabelle.RowHeadersDefaultCellStyle.SelectionBackColor = Gestaltung.Auswahl;
            gitterTabelle.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            Gestaltung.Knopf(knopfNeuesDatum, "copy", Knopfart.Neben);
            Gestaltung.Karten(werteTeiler);

            // Same order as for the outer divider: minimums first, then the half-and-half default,
            // then the saved position.
            Shown += delegate {
                werteTeiler.Panel1MinSize = LesehilfeFenster.Mass(this, 120);
                werteTeiler.Panel2MinSize = LesehilfeFenster.Mass(this, 200);
                Ansicht.SetzeAnteil(werteTeiler, 0.5);
                Ansicht.TeilerMerken(werteTeiler, "Vorlagen.WerteTabelle");
            };
            return werteTeiler;
        }

        private static void Beschriftung(Label schrift, string text)
        {
            schrift.AutoSize = true;
            schrift.Margin = new Padding(3, 6, 8, 3);
            schrift.Text = text;
        }

        private void TabelleHinweise()
        {
            hinweise.SetToolTip(werteTeiler, "Zieh den grauen Spalt, um die Werte oder die Gehaltstabelle höher zu machen. Die Lage bleibt beim nächsten Öffnen.");
            hinweise.SetToolTip(schriftTabelleTitel, "Die Mindestgehälter nach Einstufung. Die All-In-Deckung rechnet damit, wenn beim Mitarbeiter Gruppe und Stufe gewählt sind.");
            hinweise.SetToolTip(auswahlArt, "Monatsgehälter bei Angestellten. Stundenlöhne bei Arbeitern: dann wird der Monatswert aus Stundenlohn mal Wochenstunden des Kollektivvertrags mal den Wochen je Monat gerechnet.");
            hinweise.SetToolTip(feldFaktor, "Nur bei Stundenlöhnen: mit wie vielen Wochen je Monat aus dem Wochenlohn ein Monatslohn wird. Üblich ist 4,33.");
            hinweise.SetToolTip(feldQuelle, "Woher die Werte stammen, mit Datum, etwa die Gehaltstabelle der Wirtschaftskammer. So lässt sich jeder Wert nachprüfen.");
            hinweise.SetToolTip(gitterTabelle, "Je Zeile: ab wann, Gruppe, Stufe und das Mindestgehalt brutto im Monat (oder der Stundenlohn). Eine neue Zeile legst du in der leeren untersten Zeile an, löschen mit Entf.");
            hinweise.SetToolTip(feldNeuesDatum, "Das Datum der KV-Erhöhung, meist der 1. Jänner oder der 1. November.");
            hinweise.SetToolTip(knopfNeuesDatum, "Kopiert alle Zeilen des jüngsten Datums auf das gewählte Datum. Danach trägst du nur noch die neuen Beträge ein.");
        }

        /// <summary>
        /// Zeigt die Tabelle der gewählten Vorlage. War eben eine andere Vorlage
        /// gezeigt, wird deren bearbeitete Tabelle zurückgeschrieben.
        /// </summary>
        private void TabelleZeigen(Kollektivvertrag kv)
        {
            // The table shown so far is written back before tabelleVon moves on, because after
            // that assignment the grid rows would land in the wrong template.
            if (tabelleVon != null && !ReferenceEquals(tabelleVon, kv))
                TabelleAusGitter();
            tabelleVon = kv;
            tabelleFuellt = true;
            gitterTabelle.Rows.Clear();
            bool aktiv = kv != null;
            auswahlArt.Enabled = aktiv;
            // The factor field's final enabled state is decided by ArtGeaendert below, which also
            // requires hourly wages.
            feldFaktor.Enabled = aktiv;
            feldQuelle.Enabled = aktiv;
            gitterTabelle.Enabled = aktiv;
            knopfNeuesDatum.Enabled = aktiv;
            feldNeuesDatum.Enabled = aktiv;
            if (aktiv)
            {
                Gehaltstabelle t = kv.Gehaltstabelle;
                auswahlArt.SelectedIndex = t.Art == Entgeltart.Stundenlohn ? 1 : 0;
                // Clamped into the field's range, because assigning a NumericUpDown value outside
                // Minimum..Maximum throws; 7 shows as 6 and 0.5 as 1.
                feldFaktor.Value = Math.Max(feldFaktor.Minimum, Math.Min(feldFaktor.Maximum, t.Monatsfaktor));
                feldQuelle.Text = t.Quelle;
                // Rows are shown sorted by date, then group, then level, as strings. The amount
                // uses "N2" in the current culture, which TabelleAusGitter parses back with
                // NumberStyles.Number, including group separators.
                foreach (Gehaltszeile z in t.Zeilen.OrderBy(z => z.GueltigAb).ThenBy(z => z.Gruppe).ThenBy(z => z.Stufe))
                    gitterTabelle.Rows.Add(z.GueltigAb.ToString("dd.MM.yyyy"), z.Gruppe, z.Stufe, z.Betrag.ToString("N2"));
            }
            tabelleFuellt = false;
            // Runs after the flag is cleared. It sets the factor's enabled state and the amount
            // column title, and writes back the type it has just shown.
            ArtGeaendert();
        }

        private void ArtGeaendert()
        {
            bool stundenlohn = auswahlArt.SelectedIndex == 1;
            schriftFaktor.Enabled = stundenlohn;
            // The factor only matters for hourly wages, so it is editable only then and only while
            // a template is shown.
            feldFaktor.Enabled = stundenlohn && tabelleVon != null;
            gitterTabelle.Columns["betrag"].HeaderText = stundenlohn ? "Stundenlohn, Euro" : "Monatsgehalt, Euro";
            if (!tabelleFuellt && tabelleVon != null)
                tabelleVon.Gehaltstabelle.Art = stundenlohn ? Entgeltart.Stundenlohn : Entgeltart.Monatsgehalt;
        }

        /// <summary>
        /// Prüft eine Zelle, ehe sie verlassen wird: Datum, Gruppe und Betrag.
        /// Ein Fehler erscheint als Hinweis an der Zeile.
        /// </summary>
        private void GitterPruefen(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // The empty row for adding entries is not checked, so leaving it never blocks.
            if (gitterTabelle.Rows[e.RowIndex].IsNewRow) return;
            string wert = Convert.ToString(e.FormattedValue).Trim();
            string spalte = gitterTabelle.Columns[e.ColumnIndex].Name;
            string was = null;
            DateTime datum;
            // The level column is not checked here; an empty level is allowed and is stored as an
            // empty string.
            if (spalte == "ab" && !DateTime.TryParse(wert, CultureInfo.CurrentCulture, DateTimeStyles.None, out datum))
                was = "Trag das Datum so ein: 01.01.2026.";
            else if (spalte == "gruppe" && wert.Length == 0)
                was = "Jede Zeile braucht eine Gruppe.";
            else if (spalte == "betrag")
            {
                decimal betrag;
                // Zero is accepted; negative amounts and anything that does not parse in the
                // current culture are rejected.
                if (!decimal.TryParse(wert, NumberStyles.Number, CultureInfo.CurrentCulture, out betrag) || betrag < 0)
                    was = "Trag den Betrag als Zahl ein, etwa 3100,00.";
            }
            if (was != null)
            {
                gitterTabelle.Rows[e.RowIndex].ErrorText = was;
                // Cancelling keeps focus in the cell until its value is valid or the edit is
                // abandoned.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Übernimmt die Gitterzeilen in die Tabelle der gezeigten Vorlage;
        /// ungültige Zeilen (kein Datum, keine Gruppe, kein Betrag) werden
        /// dafür nicht gezählt.
        /// </summary>
        private void TabelleAusGitter()
        {
            // Monos DataGridView leert sich beim Schließen; die Tabelle der Vorlage bleibt dabei stehen.
            if (tabelleFuellt || tabelleVon == null || Disposing || IsDisposed) return;
            // The row list is cleared and rebuilt from the grid, so the grid is the only source of
            // the table while a template is shown.
            tabelleVon.Gehaltstabelle.Zeilen.Clear();
            foreach (DataGridViewRow zeile in gitterTabelle.Rows)
            {
                if (zeile.IsNewRow) continue;
                DateTime datum;
                decimal betrag;
                // Rows whose date or amount does not parse, or whose group is blank, are skipped
                // without notice. A row still being filled in therefore does not enter the table
                // until it is complete.
                if (!DateTime.TryParse(Convert.ToString(zeile.Cells["ab"].Value), CultureInfo.CurrentCulture, DateTimeStyles.None, out datum)
                    || !decimal.TryParse(Convert.ToString(zeile.Cells["betrag"].Value), NumberStyles.Number, CultureInfo.CurrentCulture, out betrag)
                    || string.IsNullOrWhiteSpace(Convert.ToString(zeile.Cells["gruppe"].Value))) continue;
                tabelleVon.Gehaltstabelle.Zeilen.Add(new Gehaltszeile
                {
                    GueltigAb = datum.Date,
                    Gruppe = Convert.ToString(zeile.Cells["gruppe"].Value).Trim(),
                    Stufe = Convert.ToString(zeile.Cells["stufe"].Value ?? string.Empty).Trim(),
                    Betrag = betrag
                });
            }
        }

        /// <summary>
        /// Laufende Bearbeitung abschließen und die Tabelle zurückschreiben, ehe ein
        /// Knopf die Kopien einsammelt.
        /// </summary>
        private bool TabelleSichern()
        {
            // EndEdit runs the cell's validation; if that fails it returns false and the caller
            // stops.
            if (gitterTabelle.IsCurrentCellInEditMode && !gitterTabelle.EndEdit())
                return false;
            TabelleAusGitter();
            return true;
        }

        private void NeuesDatum()
        {
            if (tabelleVon == null) return;
            // The grid is written back first, so rows typed in just now count as the newest date's
            // rows.
            TabelleAusGitter();
            if (tabelleVon.Gehaltstabelle.Leer)
            {
                MessageBox.Show(this, "Die Tabelle ist noch leer. Trag zuerst die Zeilen eines Datums ein.", "Gehaltstabelle", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Whether rows were added is judged only by the row count. An unchanged count is taken
            // to mean the chosen date was not later than the newest one.
            int vorher = tabelleVon.Gehaltstabelle.Zeilen.Count;
            tabelleVon.Gehaltstabelle.ZeilenFuerNeuesDatum(feldNeuesDatum.Value.Date);
            if (tabelleVon.Gehaltstabelle.Zeilen.Count == vorher)
            {
                MessageBox.Show(this, "Das Datum muss nach dem jüngsten Datum der Tabelle liegen.", "Gehaltstabelle", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Redisplays the same template; because tabelleVon already equals it, no write-back
            // happens before the grid is refilled with the copied rows.
            TabelleZeigen(tabelleVon);
        }
    }
}
