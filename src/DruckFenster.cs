/*
 * A dialog that edits a Druckauswahl in place: eleven check boxes for report sections, a portrait
 * or landscape choice, and optionally which employees to cover and, for PDF output, one file or
 * one per employee. The one-argument constructor builds the controls, loads the stored values
 * through Fuelle and wires every check box to KnopfAllesAnpassen. The longer constructor then
 * inserts the employee-scope block and adapts the title, button and hint to the output target.
 * Values are written back into the same Druckauswahl only in KnopfWeiter_Click, so Abbrechen
 * leaves it untouched, and the caller reads it through Auswahl.
 */
using TalraRio.Kern;
using M_Tools;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TalraRio
{
    /// <summary>
    /// Fenster, in dem gewählt wird, welche Teile in den Bericht kommen, für welche Mitarbeiter und in welchem Format.
    /// </summary>
    public class DruckFenster : Form
    {
        /// <summary>
        /// The caller's selection object; the reference never changes, but its properties are
        /// overwritten when Weiter is clicked.
        /// </summary>
        readonly Druckauswahl auswahl;

        IContainer components;
        TableLayoutPanel gliederung;
        Label schriftZweck;
        Label schriftImmer;
        CheckBox hakenErsatzruhe;
        CheckBox hakenHinweise;
        CheckBox hakenErklaerungen;
        CheckBox hakenTagesruhe;
        CheckBox hakenZuschlagszeiten;
        CheckBox hakenArbeitszeitmodell;
        CheckBox hakenRechtsgrundlage;
        CheckBox hakenNichtleistungen;
        CheckBox hakenGleitzeit;
        CheckBox hakenGegenprobe;
        CheckBox hakenPersonalverrechnung;
        FlowLayoutPanel formatbereich;
        RadioButton wahlHochformat;
        RadioButton wahlQuerformat;
        FlowLayoutPanel wahlbereich;
        Button knopfAlles;
        FlowLayoutPanel knopfbereich;
        Button knopfWeiter;
        Button knopfAbbrechen;
        ToolTip hinweise;

        /// <summary>
        /// this(auswahl) runs first, so all controls exist and hold the stored values before the
        /// scope block and the target-specific changes are added.
        /// </summary>
        public DruckFenster(Druckauswahl auswahl, string gewaehlt, int angehakt, int alle, Ausgabeziel ziel = Ausgabeziel.Drucken) : this(auswahl)
        {
            UmfangEinrichten(gewaehlt, angehakt, alle);
            ZielEinrichten(ziel);
        }

        /// <summary>
        /// These buttons get no parent in InitializeComponent, only in UmfangEinrichten or
        /// ZielEinrichten. KnopfWeiter_Click checks Parent to tell whether they were shown. Radio
        /// buttons exclude each other per container, so the scope, PDF and page-format groups act
        /// independently.
        /// </summary>
        readonly RadioButton wahlGewaehlter = new RadioButton();
        readonly RadioButton wahlAngehakte = new RadioButton();
        readonly RadioButton wahlAlle = new RadioButton();
        readonly RadioButton wahlPdfEine = new RadioButton();
        readonly RadioButton wahlPdfJe = new RadioButton();
        /// <summary>
        /// Default hint for Weiter, the same as the tooltip set in InitializeComponent;
        /// ZielEinrichten replaces it and KnopfAllesAnpassen shows it while at least one box is
        /// checked.
        /// </summary>
        string weiterHinweis = "Übernimmt die Auswahl und geht weiter zur Seitenansicht oder zum Drucker.";

        public DruckFenster(Druckauswahl auswahl)
        {
            // Checked before InitializeComponent, because Fuelle reads from it at the end of
            // construction.
            this.auswahl = auswahl ?? throw new ArgumentNullException(nameof(auswahl));
            InitializeComponent();
            Tooltiptext.UmbrechenFuer(this, hinweise);
            Gestaltung.Knopf(knopfAlles, "checkbox_unchecked", Knopfart.Neben);
            Gestaltung.Knopf(knopfWeiter, "arrow_right", Knopfart.Haupt);
            Gestaltung.Knopf(knopfAbbrechen, "dismiss", Knopfart.Neben);
            LesehilfeFenster.Anmelden(this);
            Gestaltung.Einpassen(this, gliederung);
            // Fuelle overrides the all-checked defaults from SetzeHaken. The handlers are attached
            // after it, so loading does not fire them, and the explicit call below sets the button
            // state once.
            Fuelle();

            foreach (var c in Haken())
                c.CheckedChanged += (s, e) => KnopfAllesAnpassen();
            KnopfAllesAnpassen();
        }

        /// <summary>
        /// Builds a new array on each call, in the same order as the rows in the layout.
        /// </summary>
        CheckBox[] Haken() => new[] { hakenErsatzruhe, hakenHinweise, hakenErklaerungen, hakenTagesruhe,
            hakenZuschlagszeiten, hakenArbeitszeitmodell, hakenRechtsgrundlage, hakenNichtleistungen,
            hakenGleitzeit, hakenGegenprobe, hakenPersonalverrechnung };

        /// <summary>
        /// Example: with all 11 boxes checked, the button reads "Alle abwählen" and shows the
        /// unchecked icon for what a click will do. With none checked, Weiter is disabled and its
        /// tooltip explains why.
        /// </summary>
        void KnopfAllesAnpassen()
        {
            bool alleAn = Haken().All(h => h.Checked);
            bool keinerAn = Haken().All(h => !h.Checked);
            knopfAlles.Text = alleAn ? "Alle abwählen" : "Alle auswählen";
            Gestaltung.Knopf(knopfAlles, alleAn ? "checkbox_unchecked" : "checkbox_checked", Knopfart.Neben);
            knopfWeiter.Enabled = !keinerAn;
            hinweise.SetToolTip(knopfWeiter, Tooltipstil.Formatieren(keinerAn
                ? "Wähl mindestens einen Teil aus, sonst gäbe es nichts auszugeben."
                : weiterHinweis, knopfWeiter.Text));
        }

        /// <summary>
        /// Dasselbe Fenster dient drei Zwecken: Drucken, PDF und Kopieren.
        /// </summary>
        void ZielEinrichten(Ausgabeziel ziel)
        {
            // For PDF, a second row with one-file or per-employee is added under the page-format
            // buttons.
            if (ziel == Ausgabeziel.Pdf)
            {
                Text = "Was soll ins PDF?";
                knopfWeiter.Text = "Speichern …";
                Gestaltung.Knopf(knopfWeiter, "save", Knopfart.Haupt);
                weiterHinweis = "Übernimmt die Auswahl und fragt, wo die PDF gespeichert wird.";

                var pdfbereich = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
                wahlPdfEine.AutoSize = true;
                wahlPdfEine.Text = "eine PDF-Datei mit allen Berichten";
                wahlPdfJe.AutoSize = true;
                wahlPdfJe.Margin = new Padding(20, 3, 3, 3);
                wahlPdfJe.Text = "je Mitarbeiter eine Datei";
                // Exactly one of the two is checked, taken from the stored PdfJeMitarbeiter.
                wahlPdfEine.Checked = !auswahl.PdfJeMitarbeiter;
                wahlPdfJe.Checked = auswahl.PdfJeMitarbeiter;
                pdfbereich.Controls.Add(wahlPdfEine);
                pdfbereich.Controls.Add(wahlPdfJe);
                // The flow break after Querformat pushes the PDF row onto its own line inside
                // formatbereich.
                formatbereich.SetFlowBreak(wahlQuerformat, true);
                formatbereich.Controls.Add(pdfbereich);
                hinweise.SetToolTip(wahlPdfEine, "Alle Berichte hintereinander in einer Datei. Du wählst danach, wo sie gespeichert wird.");
                hinweise.SetToolTip(wahlPdfJe, "Für jeden Mitarbeiter eine eigene Datei, benannt nach Klient, Mitarbeiter und Monat. Du wählst danach den Ordner.");
                Tooltipstil.FuerFenster(pdfbereich, hinweise);
            }
            else if (ziel == Ausgabeziel.Kopieren)
            {
                // The hidden page-format buttons keep their checked state, so KnopfWeiter_Click
                // still stores Querformat unchanged.
                Text = "Was soll in die Zwischenablage?";
                knopfWeiter.Text = "Kopieren";
                Gestaltung.Knopf(knopfWeiter, "copy", Knopfart.Haupt);
                weiterHinweis = "Legt die Auswahl in die Zwischenablage. In Word, Outlook oder einer E-Mail fügst du sie mit Strg+V ein, mit Überschriften und Tabellen.";
                // Die Papierform gilt hier nicht.
                formatbereich.Visible = false;
            }
            // Rerun so the new weiterHinweis and button text reach the tooltip, then refit the
            // form to the added or hidden controls.
            KnopfAllesAnpassen();
            Gestaltung.Einpassen(this, gliederung);
        }

        /// <summary>
        /// Die Auswahl, wie sie das Fenster gerade anzeigt, und wie es sie übernimmt.
        /// Der Aufrufer fragt sie ab, wenn der Klient auf Weiter klickt.
        /// </summary>
        public Druckauswahl Auswahl => auswahl;

        /// <summary>
        /// Hochformat is set as the negation of Querformat, so exactly one of the two starts
        /// checked.
        /// </summary>
        void Fuelle()
        {
            hakenErsatzruhe.Checked = auswahl.Ersatzruhe;
            hakenHinweise.Checked = auswahl.Hinweise;
            hakenErklaerungen.Checked = auswahl.Erklaerungen;
            hakenTagesruhe.Checked = auswahl.Tagesruhe;
            hakenZuschlagszeiten.Checked = auswahl.Zuschlagszeiten;
            hakenArbeitszeitmodell.Checked = auswahl.Arbeitszeitmodell;
            hakenRechtsgrundlage.Checked = auswahl.Rechtsgrundlage;
            hakenNichtleistungen.Checked = auswahl.Nichtleistungen;
            hakenGleitzeit.Checked = auswahl.Gleitzeit;
            hakenGegenprobe.Checked = auswahl.Gegenprobe;
            hakenPersonalverrechnung.Checked = auswahl.Personalverrechnung;
            wahlQuerformat.Checked = auswahl.Querformat;
            wahlHochformat.Checked = !auswahl.Querformat;
        }

        /// <summary>
        /// If any box is unchecked, all are checked, otherwise all are cleared. Example: 7 of 11
        /// checked gives 11 of 11. Each change fires CheckedChanged and so KnopfAllesAnpassen.
        /// </summary>
        void KnopfAlles_Click(object sender, EventArgs e)
        {
            bool alleAn = !Haken().All(h => h.Checked);
            foreach (var h in Haken()) h.Checked = alleAn;
        }

        /// <summary>
        /// The button's DialogResult.OK closes the dialog, so this handler is the only place where
        /// the choices flow back into auswahl.
        /// </summary>
        void KnopfWeiter_Click(object sender, EventArgs e)
        {
            auswahl.Ersatzruhe = hakenErsatzruhe.Checked;
            auswahl.Hinweise = hakenHinweise.Checked;
            auswahl.Erklaerungen = hakenErklaerungen.Checked;
            auswahl.Tagesruhe = hakenTagesruhe.Checked;
            auswahl.Zuschlagszeiten = hakenZuschlagszeiten.Checked;
            auswahl.Arbeitszeitmodell = hakenArbeitszeitmodell.Checked;
            auswahl.Rechtsgrundlage = hakenRechtsgrundlage.Checked;
            auswahl.Nichtleistungen = hakenNichtleistungen.Checked;
            auswahl.Gleitzeit = hakenGleitzeit.Checked;
            auswahl.Gegenprobe = hakenGegenprobe.Checked;
            auswahl.Personalverrechnung = hakenPersonalverrechnung.Checked;
            auswahl.Querformat = wahlQuerformat.Checked;
            // Only stored when the PDF row was added, so other targets keep the last PDF choice.
            if (wahlPdfJe.Parent != null) auswahl.PdfJeMitarbeiter = wahlPdfJe.Checked;
            // Only stored when the scope block exists; the first checked of Gewaehlter and
            // Angehakte wins, otherwise Alle.
            if (wahlAlle.Parent != null)
                auswahl.Umfang = wahlGewaehlter.Checked ? Druckumfang.Gewaehlter
                    : wahlAngehakte.Checked ? Druckumfang.Angehakte : Druckumfang.Alle;
        }

        /// <summary>
        /// Fügt unter dem Einleitungstext die Wahl ein, für welche Mitarbeiter die Berichte entstehen.
        /// </summary>
        void UmfangEinrichten(string gewaehlt, int angehakt, int alle)
        {
            var wahlform = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(3, 0, 3, 12)
            };
            var zwischentitel = new Label
            {
                AutoSize = true,
                Text = "Für wen:",
                Margin = new Padding(0, 0, 0, 4)
            };
            // Bold variant of the form's own font, used for the heading.
            zwischentitel.Font = new Font(Font, FontStyle.Bold);
            wahlform.Controls.Add(zwischentitel);

            wahlGewaehlter.AutoSize = true;
            // Without a selected employee this option stays visible but disabled.
            wahlGewaehlter.Text = gewaehlt == null ? "den gewählten Mitarbeiter (keiner gewählt)" : "nur " + gewaehlt;
            wahlGewaehlter.Enabled = gewaehlt != null;
            wahlAngehakte.AutoSize = true;
            // Singular for one, otherwise the count. Example: angehakt 3 gives "die 3 angehakten
            // Mitarbeiter"; with 0 the option is disabled.
            wahlAngehakte.Text = angehakt == 1 ? "den 1 angehakten Mitarbeiter" : "die " + angehakt + " angehakten Mitarbeiter";
            wahlAngehakte.Enabled = angehakt > 0;
            wahlAlle.AutoSize = true;
            wahlAlle.Text = alle == 1 ? "den 1 eingelesenen Mitarbeiter" : "alle " + alle + " eingelesenen Mitarbeiter";

            wahlform.Controls.Add(wahlGewaehlter);
            wahlform.Controls.Add(wahlAngehakte);
            wahlform.Controls.Add(wahlAlle);

            // Sind Mitarbeiter angehakt, gilt dieser Umfang, sonst der zuletzt gewählte.
            var umfang = angehakt > 0 ? Druckumfang.Angehakte : auswahl.Umfang;
            // A stored scope that is now disabled falls back to Alle. Example: angehakt 0 and
            // stored Angehakte gives Alle; wahlAlle is never disabled.
            if (umfang == Druckumfang.Angehakte && angehakt == 0) umfang = Druckumfang.Alle;
            if (umfang == Druckumfang.Gewaehlter && gewaehlt == null) umfang = Druckumfang.Alle;
            // Exactly one of the three ends up checked.
            wahlGewaehlter.Checked = umfang == Druckumfang.Gewaehlter;
            wahlAngehakte.Checked = umfang == Druckumfang.Angehakte;
            wahlAlle.Checked = umfang == Druckumfang.Alle;

            hinweise.SetToolTip(zwischentitel, "Für welche Mitarbeiter die Berichte entstehen. Ein Bericht je Mitarbeiter.");
            hinweise.SetToolTip(wahlGewaehlter, "Nur der Bericht des Mitarbeiters, der in der Liste im Hauptfenster markiert ist.");
            hinweise.SetToolTip(wahlAngehakte, "Die Mitarbeiter, deren Haken in der ersten Spalte der Liste im Hauptfenster gesetzt ist. Ein Klick auf den Kopf dieser Spalte setzt oder nimmt alle Haken.");
            hinweise.SetToolTip(wahlAlle, "Alle eingelesenen Mitarbeiter, ein Bericht je Mitarbeiter.");

            // Every control from row 1 on moves down one row, freeing row 1 under the intro text.
            // InitializeComponent fills rows 0 to 15 of 17, so knopfbereich moves from 15 to 16,
            // the last row.
            gliederung.SuspendLayout();
            foreach (Control c in gliederung.Controls.Cast<Control>().ToList())
            {
                int zeile = gliederung.GetRow(c);
                if (zeile >= 1) gliederung.SetRow(c, zeile + 1);
            }
            gliederung.Controls.Add(wahlform, 0, 1);
            gliederung.ResumeLayout(true);
            Tooltipstil.FuerFenster(wahlform, hinweise);
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip component was created with components as its container and is released
            // with it.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a one-column table of 17 auto-sized rows, of which 16 are filled here; the spare
        /// row is used by UmfangEinrichten.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            hinweise = new System.Windows.Forms.ToolTip(components);
            gliederung = new TableLayoutPanel();
            schriftZweck = new Label();
            schriftImmer = new Label();
            hakenErsatzruhe = new CheckBox();
            hakenHinweise = new CheckBox();
            hakenErklaerungen = new CheckBox();
            hakenTagesruhe = new CheckBox();
            hakenZuschlagszeiten = new CheckBox();
            hakenArbeitszeitmodell = new CheckBox();
            hakenRechtsgrundlage = new CheckBox();
            hakenNichtleistungen = new CheckBox();
            hakenGleitzeit = new CheckBox();
            hakenGegenprobe = new CheckBox();
            hakenPersonalverrechnung = new CheckBox();
            formatbereich = new FlowLayoutPanel();
            wahlHochformat = new RadioButton();
            wahlQuerformat = new RadioButton();
            wahlbereich = new FlowLayoutPanel();
            knopfAlles = new Button();
            knopfbereich = new FlowLayoutPanel();
            knopfWeiter = new Button();
            knopfAbbrechen = new Button();
            gliederung.SuspendLayout();
            wahlbereich.SuspendLayout();
            knopfbereich.SuspendLayout();
            SuspendLayout();
            //
            // gliederung
            //
            gliederung.ColumnCount = 1;
            gliederung.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            gliederung.Dock = System.Windows.Forms.DockStyle.Fill;
            gliederung.Name = "gliederung";
            gliederung.Padding = new Padding(14);
            gliederung.RowCount = 17;
            for (int zeile = 0; zeile < 17; zeile++) gliederung.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            gliederung.TabIndex = 0;
            //
            // schriftZweck
            //
            schriftZweck.AutoSize = true;
            schriftZweck.Margin = new Padding(3, 3, 3, 10);
            schriftZweck.MaximumSize = new Size(520, 0);
            schriftZweck.Name = "schriftZweck";
            schriftZweck.TabIndex = 0;
            schriftZweck.Text = "Wähl aus, was in den Bericht kommt. Angekreuzt ist alles, was das Programm hat. Nimm den Haken weg, wenn der Klient einen Teil nicht braucht.";
            //
            // schriftImmer
            //
            schriftImmer.AutoSize = true;
            schriftImmer.Margin = new Padding(3, 3, 3, 12);
            schriftImmer.MaximumSize = new Size(520, 0);
            schriftImmer.Name = "schriftImmer";
            schriftImmer.TabIndex = 1;
            schriftImmer.Text = "Der Kopf mit Klient, Mitarbeiter und Monat steht in jedem Bericht.";
            //
            // hakenErsatzruhe
            //
            SetzeHaken(hakenErsatzruhe, "hakenErsatzruhe", "Ersatzruhe: Aufstellung Tag für Tag und Summe", 2);
            SetzeHaken(hakenHinweise, "hakenHinweise", "Hinweise zu Feiertagsarbeit und vorläufigen Werten", 3);
            SetzeHaken(hakenErklaerungen, "hakenErklaerungen", "Arbeit in der wöchentlichen Ruhezeit, Tag für Tag", 4);
            SetzeHaken(hakenTagesruhe, "hakenTagesruhe", "Tägliche Ruhezeit unter elf Stunden", 5);
            SetzeHaken(hakenZuschlagszeiten, "hakenZuschlagszeiten", "Zeiten für die Zuschläge nach § 68 EStG", 6);
            SetzeHaken(hakenArbeitszeitmodell, "hakenArbeitszeitmodell", "Das Arbeitszeitmodell des Mitarbeiters", 7);
            SetzeHaken(hakenRechtsgrundlage, "hakenRechtsgrundlage", "Rechtsgrundlage: Gesetzestexte und Rechenweg", 8);
            SetzeHaken(hakenNichtleistungen, "hakenNichtleistungen", "Nichtleistungszeiten: Urlaub, Krankheit, Zeitausgleich mit Tagen und Stunden", 9);
            SetzeHaken(hakenGleitzeit, "hakenGleitzeit", "Konten im Monat: Ersatzruhe und Gleitzeit, was dazukommt und was weggeht", 10);
            SetzeHaken(hakenGegenprobe, "hakenGegenprobe", "Gegenprobe: ist jede Stunde gebucht und verteilt?", 11);
            SetzeHaken(hakenPersonalverrechnung, "hakenPersonalverrechnung", "Aufstellung für die Personalverrechnung, eigene Seite", 12);
            //
            // formatbereich
            //
            formatbereich.AutoSize = true;
            formatbereich.FlowDirection = FlowDirection.LeftToRight;
            formatbereich.Margin = new Padding(3, 10, 3, 3);
            formatbereich.Name = "formatbereich";
            formatbereich.TabIndex = 13;
            formatbereich.Controls.Add(wahlHochformat);
            formatbereich.Controls.Add(wahlQuerformat);
            //
            // wahlHochformat
            //
            wahlHochformat.AutoSize = true;
            wahlHochformat.Name = "wahlHochformat";
            wahlHochformat.TabIndex = 0;
            wahlHochformat.Text = "Hochformat";
            wahlHochformat.UseVisualStyleBackColor = true;
            //
            // wahlQuerformat
            //
            wahlQuerformat.AutoSize = true;
            wahlQuerformat.Margin = new Padding(20, 3, 3, 3);
            wahlQuerformat.Name = "wahlQuerformat";
            wahlQuerformat.TabIndex = 1;
            wahlQuerformat.Text = "Querformat";
            wahlQuerformat.UseVisualStyleBackColor = true;
            //
            // wahlbereich
            //
            wahlbereich.AutoSize = true;
            wahlbereich.FlowDirection = FlowDirection.LeftToRight;
            wahlbereich.Margin = new Padding(3, 12, 3, 3);
            wahlbereich.Name = "wahlbereich";
            wahlbereich.TabIndex = 14;
            wahlbereich.Controls.Add(knopfAlles);
            //
            // knopfAlles
            //
            knopfAlles.AutoSize = true;
            knopfAlles.Name = "knopfAlles";
            knopfAlles.Size = new Size(170, 30);
            knopfAlles.TabIndex = 0;
            knopfAlles.Text = "Alle abwählen";
            knopfAlles.UseVisualStyleBackColor = true;
            knopfAlles.Click += KnopfAlles_Click;
            //
            // knopfbereich
            //
            knopfbereich.AutoSize = true;
            knopfbereich.Dock = System.Windows.Forms.DockStyle.Fill;
            knopfbereich.FlowDirection = FlowDirection.RightToLeft;
            knopfbereich.Margin = new Padding(3, 16, 3, 3);
            knopfbereich.Name = "knopfbereich";
            knopfbereich.TabIndex = 15;
            knopfbereich.Controls.Add(knopfWeiter);
            knopfbereich.Controls.Add(knopfAbbrechen);
            //
            // knopfWeiter
            //
            knopfWeiter.AutoSize = true;
            knopfWeiter.DialogResult = DialogResult.OK;
            knopfWeiter.Name = "knopfWeiter";
            knopfWeiter.Size = new Size(120, 32);
            knopfWeiter.TabIndex = 0;
            knopfWeiter.Text = "Weiter";
            knopfWeiter.UseVisualStyleBackColor = true;
            knopfWeiter.Click += KnopfWeiter_Click;
            //
            // knopfAbbrechen
            //
            knopfAbbrechen.AutoSize = true;
            knopfAbbrechen.DialogResult = DialogResult.Cancel;
            knopfAbbrechen.Name = "knopfAbbrechen";
            knopfAbbrechen.Size = new Size(120, 32);
            knopfAbbrechen.TabIndex = 1;
            knopfAbbrechen.Text = "Abbrechen";
            knopfAbbrechen.UseVisualStyleBackColor = true;
            //
            // gliederung-Eintraege
            //
            gliederung.Controls.Add(schriftZweck, 0, 0);
            gliederung.Controls.Add(schriftImmer, 0, 1);
            gliederung.Controls.Add(hakenErsatzruhe, 0, 2);
            gliederung.Controls.Add(hakenHinweise, 0, 3);
            gliederung.Controls.Add(hakenErklaerungen, 0, 4);
            gliederung.Controls.Add(hakenTagesruhe, 0, 5);
            gliederung.Controls.Add(hakenZuschlagszeiten, 0, 6);
            gliederung.Controls.Add(hakenArbeitszeitmodell, 0, 7);
            gliederung.Controls.Add(hakenRechtsgrundlage, 0, 8);
            gliederung.Controls.Add(hakenNichtleistungen, 0, 9);
            gliederung.Controls.Add(hakenGleitzeit, 0, 10);
            gliederung.Controls.Add(hakenGegenprobe, 0, 11);
            gliederung.Controls.Add(hakenPersonalverrechnung, 0, 12);
            gliederung.Controls.Add(formatbereich, 0, 13);
            gliederung.Controls.Add(wahlbereich, 0, 14);
            gliederung.Controls.Add(knopfbereich, 0, 15);
            //
            // hinweise
            //
            hinweise.AutoPopDelay = 20000;
            hinweise.SetToolTip(hakenErsatzruhe, "Die Tage mit Arbeit in der wöchentlichen Ruhezeit, die Ersatzruhe ergeben: Datum, gearbeitete Zeit und Stunden, darunter die Summe.");
            hinweise.SetToolTip(hakenHinweise, "Die Sätze zu Feiertagsarbeit nach § 9 ARG und dazu, was vorläufig heißt.");
            hinweise.SetToolTip(hakenErklaerungen, "Für jeden Samstag und Sonntag mit Arbeit der Satz, warum er Ersatzruhe ergibt oder nicht. Das ist der Teil, den der Klient liest, wenn er nachfragt.");
            hinweise.SetToolTip(hakenTagesruhe, "Ruhezeiten unter elf Stunden nach § 12 Abs 1 AZG, mit dem fehlenden Ausmaß.");
            hinweise.SetToolTip(hakenZuschlagszeiten, "Die Tabelle mit Sonntags-, Feiertags- und Nachtarbeit und den Überstunden, für die Lohnverrechnung.");
            hinweise.SetToolTip(hakenArbeitszeitmodell, "Die Zeile über der Tabelle, die Gleitzeit, Tagesgrenze und Wochenstunden nennt.");
            hinweise.SetToolTip(hakenRechtsgrundlage, "§ 6 ARG im Wortlaut, die Entscheidung des OGH zum Arbeitsbeginn und der Rechenweg. Damit der Klient sieht, dass rechtskonform gerechnet wurde.");
            hinweise.SetToolTip(hakenGleitzeit, "Die Bewegung des Monats für die beiden Guthaben, die beim Klienten in einem anderen Zeitsystem mitgeführt werden: neu entstandene und verbrauchte Ersatzruhe, Gutstunden und Abbau der Gleitzeit, dazu die Aufteilung der Gutstunden laut Spalte GLZ in Gleitzeit, Grundstunden der Überstunden und Feiertagsarbeit, mit den auszuzahlenden Zuschlägen.");
            hinweise.SetToolTip(hakenGegenprobe, "Eine Tabelle, die jede Stunde des Monats nachweist: Sollzeit, Arbeitszeit, Gleitzeit, Überstunden und Nichtleistungszeiten gehen auf. So sieht der Klient, dass nichts doppelt oder gar nicht gezählt ist.");
            hinweise.SetToolTip(schriftZweck, "Was in den Bericht kommt, wählst du hier einmal; die Wahl bleibt für die nächsten Ausdrucke stehen.");
            hinweise.SetToolTip(schriftImmer, "Ohne Klient, Mitarbeiter und Monat ließe sich ein Bericht nicht zuordnen. Deshalb stehen sie immer oben.");
            hinweise.SetToolTip(hakenNichtleistungen, "Je Art die Zeiträume ohne Arbeitsleistung mit von, bis, Tagen und Stunden, so wie sie im Zeitnachweis stehen. Zum Abschreiben in ein Programm für Nichtleistungszeiten.");
            hinweise.SetToolTip(wahlHochformat, "Die Seiten stehen hoch, wie ein Brief.");
            hinweise.SetToolTip(wahlQuerformat, "Die Seiten liegen quer. Die Texte laufen breiter, lange Tabellen brauchen mehr Seiten.");
            hinweise.SetToolTip(hakenPersonalverrechnung, "Eine eigene Seite je Mitarbeiter mit den Zahlen für die Abrechnung: Arbeitszeit, Überstunden zu 50 und 100 Prozent nach § 68 EStG, Nacht und Nachtzulage, Gleitzeit, Ersatzruhe, Zeitguthaben samt Stunden, die auf Wunsch ausbezahlt werden, Nichtleistungszeiten in Tagen und Stunden, und bei All-In die Deckung.");
            hinweise.SetToolTip(knopfAlles, "Sind alle Haken gesetzt, nimmt der Knopf sie weg, sonst setzt er alle.");
            hinweise.SetToolTip(knopfWeiter, "Übernimmt die Auswahl und geht weiter zur Seitenansicht oder zum Drucker.");
            hinweise.SetToolTip(knopfAbbrechen, "Schließt das Fenster, ohne zu drucken.");
            //
            // DruckFenster
            //
            AcceptButton = knopfWeiter;
            CancelButton = knopfAbbrechen;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoScroll = true;
            ClientSize = new Size(580, 580);
            Controls.Add(gliederung);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DruckFenster";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Was soll in den Bericht?";
            knopfbereich.ResumeLayout(false);
            knopfbereich.PerformLayout();
            wahlbereich.ResumeLayout(false);
            wahlbereich.PerformLayout();
            gliederung.ResumeLayout(false);
            gliederung.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Every section box starts checked, matching the intro text; Fuelle later sets the stored
        /// values. The tab index matches the box's table row.
        /// </summary>
        static void SetzeHaken(CheckBox haken, string name, string text, int tabIndex)
        {
            haken.AutoSize = true;
            haken.Checked = true;
            haken.Margin = new Padding(3, 4, 3, 4);
            haken.Name = name;
            haken.TabIndex = tabIndex;
            haken.Text = text;
            haken.UseVisualStyleBackColor = true;
        }
    }
}
