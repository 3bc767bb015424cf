/*
 * Reads time sheet files into a list of evaluations, each pairing one month's data with an
 * employee record and a calculated result, and shows the selected one in four linked grids and a
 * notes box. Files come in through the open dialog, drag and drop, manual entry or the constructor
 * and go through DateienLesen, which picks the client, finds or creates the record in AkteFuer,
 * runs the calculator and then rebuilds the employee list and the selection. The record dictionary
 * `akten`, the `auswertungen` list, the shown evaluation `gezeigte` and two flags that mute
 * selection handlers during rebuilds are shared by nearly every method. A change to clients,
 * models, templates or edited times ends the same way: save the records, recalculate, regroup the
 * all-in coverages, rebuild the list and reselect. Preview, print, PDF and clipboard first ask
 * what the report should contain and refuse while an included employee still lacks an assignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>
    /// Das Fenster des Programms: Dateien einlesen, Ergebnis je Mitarbeiter ansehen, Bericht drucken.
    /// </summary>
    public class HauptFenster : Form
    {
        /// <summary>
        /// Target opened by the status bar links through Oeffne; none of these three constants is
        /// used anywhere else in the window.
        /// </summary>
        private const string Homepage = "https://werkstatt.example/";
        private const string Loesungsanfrage = "https://werkstatt.example/loesungsanfrage/";
        private const string Spenden = "https://paypal.me/Beispielname";

        /// <summary>
        /// Gear button built in LizenzUndLeisteEinrichten. KopfAnordnen returns at once while it is
        /// null, because the gear's left edge is the limit that the header buttons wrap against.
        /// </summary>
        private Button zahnrad;
        /// <summary>
        /// Store created from the license's data key. It reads and writes the employee records and
        /// is asked for clients, client folders, reading patterns and the last error text shown in
        /// the notes.
        /// </summary>
        private readonly Aktenspeicher speicher;
        /// <summary>
        /// Evaluation whose details are shown. It is null after the list is cleared or after
        /// Bestand.Entfernen removed its record, and most button handlers return early on null.
        /// </summary>
        private Auswertung gezeigte;
        /// <summary>
        /// Set while grids are filled or a row is selected from code, so the SelectionChanged and
        /// CellValueChanged handlers ignore changes that did not come from the user.
        /// </summary>
        private bool baueGeradeAuf;
        /// <summary>
        /// Set while Gleichlauf selects a date in the other grids and while the deferred
        /// recalculation in ZeitenGeaendert runs, so those selections do not start another round of
        /// Gleichlauf.
        /// </summary>
        private bool zieheMit;
        /// <summary>
        /// Name of the client assigned most recently while reading. It preselects the client in the
        /// dialogs when nothing is shown and is carried along when that client is renamed.
        /// </summary>
        private string zuletztKlient;
        /// <summary>
        /// Folder of the last PDF written. It is used as the starting folder only while it still
        /// exists; otherwise the personal documents folder is offered.
        /// </summary>
        private string pdfOrdner;

        /// <summary>
        /// Container owning the tooltip component; it is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private TableLayoutPanel gliederung;
        private Label schriftZweck;
        private Panel kopfbereich;
        private Button knopfOeffnen;
        private Button knopfLeeren;
        private Button knopfModell;
        private Button knopfMonat;
        private Label schriftKlient;
        private Label schriftMonat;
        private SplitContainer teiler;
        private SplitContainer teilerLinks;
        private SplitContainer teilerRechts;
        private SplitContainer teilerHinweise;
        private Label schriftMitarbeiterliste;
        private DataGridView gitterMitarbeiter;
        private Label schriftZeiten;
        private DataGridView gitterZeiten;
        private DataGridViewTextBoxColumn spalteDatum;
        private DataGridViewTextBoxColumn spalteTag;
        private DataGridViewTextBoxColumn spalteBeschreibung;
        private DataGridViewTextBoxColumn spalteVon;
        private DataGridViewTextBoxColumn spalteBis;
        private DataGridViewTextBoxColumn spaltePause;
        private DataGridViewTextBoxColumn spalteStunden;
        private Label schriftErgebnis;
        private DataGridView gitterErgebnis;
        private Label schriftZuschlag;
        private DataGridView gitterZuschlag;
        private Label schriftHinweise;
        private TextBox feldHinweise;
        private Panel fussbereich;
        private Label schriftSumme;
        private Button knopfVorschau;
        private Button knopfDrucken;
        private Button knopfPdf;
        private Button knopfKopieren;
        private ToolTip hinweise;

        /// <summary>
        /// License in use; NeuFreischalten replaces it, and its Name is written into every report
        /// as the person preparing it.
        /// </summary>
        private M_Tools.PortabelLizenzDaten lizenz;
        private ToolStripStatusLabel leisteLizenz;
        /// <summary>
        /// Action run when the status message is clicked. Every Melden call replaces it, and a call
        /// without an action clears it, so an older link cannot fire for a newer message.
        /// </summary>
        private Action meldungKlick;

        /// <summary>
        /// These four header buttons are created here rather than in InitializeComponent;
        /// AnsichtEinrichten adds them to the header panel and KopfAnordnen places them in the
        /// wrapping button row.
        /// </summary>
        private readonly Button knopfKlienten = new Button { Name = "knopfKlienten", Text = "Klienten ...", Size = new Size(140, 32) };
        private readonly Button knopfZuordnen = new Button { Name = "knopfZuordnen", Text = "Arbeitszeitmodelle ...", Size = new Size(170, 32) };
        private readonly Button knopfKollektiv = new Button { Name = "knopfKollektiv", Text = "Kollektivverträge ...", Size = new Size(170, 32) };
        private readonly Button knopfHand = new Button { Name = "knopfHand", Text = "Von Hand erfassen ...", Size = new Size(170, 32) };

        /// <summary>
        /// One calculator instance serves every evaluation; each recalculation passes it the month
        /// data and the record's ModellAm.
        /// </summary>
        private readonly ErsatzruheRechner rechner = new ErsatzruheRechner();
        /// <summary>
        /// One entry per month read from a file, so a single file can add several. Reading a file
        /// again first removes all entries whose path matches, compared without regard to case.
        /// </summary>
        private readonly List<Auswertung> auswertungen = new List<Auswertung>();
        private readonly Farben farben = new Farben();
        /// <summary>
        /// Records keyed by Mitarbeiterakte.Schluessel with ordinal comparison. Since the key is
        /// built from client and employee name, the dictionary is rebuilt after renames and after
        /// the employee dialog applies its changes.
        /// </summary>
        private Dictionary<string, Mitarbeiterakte> akten = new Dictionary<string, Mitarbeiterakte>(StringComparer.Ordinal);
        /// <summary>
        /// Last confirmed choice from the print dialog. The dialog works on a copy, so cancelling
        /// leaves this value as it was.
        /// </summary>
        private Druckauswahl druckauswahl = new Druckauswahl();
        /// <summary>
        /// Files handed to the constructor. They are read in OnShown, after the window has its real
        /// size, and then cleared so they are read once.
        /// </summary>
        private readonly List<string> startDateien = new List<string>();
        /// <summary>
        /// Evaluations ticked in the first column for the "ticked employees" scope. Entries for
        /// evaluations no longer in the list are dropped before every output.
        /// </summary>
        private readonly HashSet<Auswertung> zumDrucken = new HashSet<Auswertung>();
        /// <summary>
        /// Spring lets the message label take the free width between the links and the license
        /// label in the status bar.
        /// </summary>
        private readonly ToolStripStatusLabel leisteMeldung = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

        /// <summary>
        /// Order matters here: the store needs the license key, the controls must exist before
        /// anything touches them, and the status bar must exist before AktenLaden writes the
        /// license label.
        /// </summary>
        public HauptFenster(M_Tools.PortabelLizenzDaten lizenz, string[] dateien)
        {
            this.lizenz = lizenz;
            speicher = new Aktenspeicher(lizenz.Datenschluessel);
            startDateien.AddRange(dateien);

            InitializeComponent();
            // Creates the gear button and the status bar with leisteLizenz; AktenLaden below calls
            // LeisteLizenzSetzen, which writes into that label.
            LizenzUndLeisteEinrichten();
            AnsichtEinrichten();
            // Loads the stored records; with an error, the store's message then appears in the
            // empty-state notes set just after.
            AktenLaden();
            ZeigeLeerenZustand();

            // Accepts files dropped anywhere on the window; FensterDragEnter only offers copying
            // when the dragged data is a file list.
            AllowDrop = true;
            DragEnter += FensterDragEnter;
            DragDrop += FensterDragDrop;
        }

        /// <summary>
        /// Adds the four code-made buttons with their tooltips, applies colours and styles to
        /// buttons, grids, headings and splitters, and hooks relayout on load, on header resize and
        /// on changes of the reading aid.
        /// </summary>
        private void AnsichtEinrichten()
        {
            // With AutoSize on, the panel would size itself from its children; KopfAnordnen sets
            // its height itself, so automatic sizing is switched off.
            kopfbereich.AutoSize = false;

            knopfKlienten.Click += (s, e) => KlientenVerwalten();
            kopfbereich.Controls.Add(knopfKlienten);
            hinweise.SetToolTip(knopfKlienten, "Alle Klienten anlegen, umbenennen und löschen, je Klient mit dem Arbeitszeitmodell für neue Mitarbeiter. Steht der Klient nicht im Zeitnachweis, wählst du ihn beim Einlesen aus dieser Liste.");
            Gestaltung.Knopf(knopfKlienten, "building", M_Tools.Knopfart.Neben);

            knopfZuordnen.Click += (s, e) => ModelleOeffnen();
            kopfbereich.Controls.Add(knopfZuordnen);
            hinweise.SetToolTip(knopfZuordnen, "Die Sammlung der Arbeitszeitmodelle: anlegen, kopieren, abwandeln und ändern. Eine Änderung wirkt bei allen Mitarbeitern mit diesem Modell.");
            Gestaltung.Knopf(knopfZuordnen, "document_edit", M_Tools.Knopfart.Neben);

            knopfKollektiv.Click += (s, e) => KollektivvertraegeOeffnen();
            kopfbereich.Controls.Add(knopfKollektiv);
            hinweise.SetToolTip(knopfKollektiv, "Die Vorlagen der Kollektivverträge: Wochenstunden, Zuschläge, Nachtzulage, Überstundenteiler. Die Werte ändern sich meist jedes Jahr mit dem Abschluss; eine Änderung wirkt bei allen Modellen mit dieser Vorlage.");
            Gestaltung.Knopf(knopfKollektiv, "book", M_Tools.Knopfart.Neben);

            knopfHand.Click += (s, e) => HandzettelErfassen(null);
            kopfbereich.Controls.Add(knopfHand);
            hinweise.SetToolTip(knopfHand, "Für handschriftliche Zeitaufzeichnungen, die sich nicht einlesen lassen: Klient, Monat und Mitarbeiter wählen, dann die Zeiten Tag für Tag eintippen, eine Zeitaufzeichnung nach der anderen. Gespeichert wird je Zeitaufzeichnung eine Datei, die du später wie ein PDF einliest.");
            Gestaltung.Knopf(knopfHand, "hand_draw", M_Tools.Knopfart.Neben);

            BackColor = Gestaltung.Grund;
            ForeColor = Gestaltung.Text;
            gliederung.BackColor = Gestaltung.Grund;
            schriftZweck.ForeColor = Gestaltung.TextLeise;
            schriftMonat.ForeColor = Gestaltung.TextLeise;

            Gestaltung.Knopf(knopfOeffnen, "document_add", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(knopfLeeren, "dismiss_circle", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfModell, "people_team", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfMonat, "calendar_ltr", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfVorschau, "document_search", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfDrucken, "print", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(knopfPdf, "document_pdf", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfKopieren, "copy", M_Tools.Knopfart.Neben);

            // The buttons' bounds are set explicitly in KopfAnordnen and FussAnordnen; AutoSize
            // would override those widths.
            foreach (var knopf in new Button[] { knopfOeffnen, knopfHand, knopfLeeren, knopfModell, knopfMonat, knopfKlienten, knopfZuordnen, knopfKollektiv, knopfVorschau, knopfPdf, knopfKopieren, knopfDrucken })
            {
                knopf.AutoSize = false;
            }
            foreach (var gitter in new DataGridView[] { gitterMitarbeiter, gitterZeiten, gitterErgebnis, gitterZuschlag })
            {
                Gestaltung.Tabelle(gitter);
            }
            foreach (var ueberschrift in new Label[] { schriftMitarbeiterliste, schriftZeiten, schriftErgebnis, schriftZuschlag, schriftHinweise })
            {
                Gestaltung.Ueberschrift(ueberschrift);
                ueberschrift.Padding = new Padding(0, 0, 0, 6);
            }
            feldHinweise.BorderStyle = BorderStyle.None;
            feldHinweise.BackColor = Gestaltung.Flaeche;
            feldHinweise.ForeColor = Gestaltung.Text;

            // The outer splitter gets the left/right text. An inner splitter keeps its designer
            // tooltip with the sentence about the kept position appended, or gets the generic
            // top/bottom text when it has none, as teilerLinks does.
            foreach (var spalt in new[] { teiler, teilerLinks, teilerRechts, teilerHinweise })
            {
                Gestaltung.Karten(spalt);
                hinweise.SetToolTip(spalt, spalt == teiler
                    ? "Zieh den grauen Spalt, um die linke oder rechte Seite breiter zu machen. Die Lage bleibt beim nächsten Start."
                    : (hinweise.GetToolTip(spalt).Length > 0
                        ? hinweise.GetToolTip(spalt) + " Die Lage bleibt beim nächsten Start."
                        : "Zieh den grauen Spalt, um die obere oder untere Liste größer zu machen. Die Lage bleibt beim nächsten Start."));
            }
            // Runs after every tooltip above has been set, so it covers all of them.
            Tooltiptext.UmbrechenFuer(this, hinweise);
            M_Tools.LesehilfeFenster.Anmelden(this);

            // The window is registered with Ansicht under the key "Haupt"; the splitters use keys
            // beginning with the same name in TeilerWiederherstellen.
            Ansicht.FensterMerken(this, "Haupt");

            // Layout first runs on Load, when the fonts and button heights needed by KopfAnordnen
            // and FussAnordnen are known.
            Load += (s, e) => Anordnen();
            kopfbereich.Resize += (s, e) => KopfAnordnen();
            // The handler is kept in a variable because the event is static: the same delegate
            // must be removed on FormClosed, otherwise the static event would keep the closed
            // window reachable and keep calling Anordnen on it.
            EventHandler stufe = (s, e) => Anordnen();
            M_Tools.Lesehilfe.Geaendert += stufe;
            FormClosed += (s, e) => M_Tools.Lesehilfe.Geaendert -= stufe;
        }

        /// <summary>
        /// Called from OnShown after Teile has set default proportions, so positions saved from an
        /// earlier session take precedence over those defaults.
        /// </summary>
        private void TeilerWiederherstellen()
        {
            Ansicht.TeilerMerken(teiler, "Haupt.LinksRechts");
            Ansicht.TeilerMerken(teilerLinks, "Haupt.MitarbeiterZeiten");
            Ansicht.TeilerMerken(teilerRechts, "Haupt.ErsatzruheZuschlag");
            Ansicht.TeilerMerken(teilerHinweise, "Haupt.ZuschlagHinweise");
        }

        /// <summary>Schriften und Breiten nach der eingestellten Schriftgröße neu setzen.</summary>
        private void Anordnen()
        {
            // Fonts come first because column widths, button heights and label sizes measured in
            // the steps after this loop depend on them.
            foreach (var gitter in new[] { gitterMitarbeiter, gitterZeiten, gitterErgebnis, gitterZuschlag })
            {
                Gestaltung.Schriften(gitter);
            }
            SpaltenNachfuehren();
            KopfAnordnen();
            FussAnordnen();
        }

        private void SpaltenNachfuehren()
        {
            foreach (var gitter in new[] { gitterMitarbeiter, gitterZeiten, gitterErgebnis, gitterZuschlag })
            {
                Gestaltung.Spaltenbreiten(gitter);
            }
        }

        /// <summary>Der Kopf rückt auf zwei Zeilen um: rechts der Umschalter, darunter Knöpfe und Angaben.</summary>
        private void KopfAnordnen()
        {
            // Before LizenzUndLeisteEinrichten has created the gear button there is no right limit
            // for the buttons, so nothing is placed.
            if (zahnrad == null)
            {
                return;
            }
            // Gap between buttons and rows: 8 pixels, scaled by the reading aid setting.
            var rand = M_Tools.LesehilfeFenster.Mass(this, 8);
            var knopfhoehe = knopfOeffnen.Height;
            // The gear is a square as tall as a button, flush with the top right corner of the
            // header.
            zahnrad.SetBounds(kopfbereich.ClientSize.Width - knopfhoehe, 0, knopfhoehe, knopfhoehe);

            // Buttons must end at least one gap to the left of the gear.
            var grenze = zahnrad.Left - rand;
            int x = 0, zeile = 0;
            foreach (Button knopf in new Button[] { knopfOeffnen, knopfHand, knopfLeeren, knopfModell, knopfZuordnen, knopfKollektiv, knopfMonat, knopfKlienten })
            {
                // Width each button needs for its text and icon at the current font; the designer
                // sizes are ignored.
                var breite = M_Tools.Knopfstil.NoetigeBreite(knopf);
                // A row always takes at least one button (x > 0), even one wider than the space,
                // so wrapping cannot produce empty rows. Example: limit 600, gap 8, buttons 210,
                // 120, 200 fit as 0, 218 and 346; a fourth button of 170 would end at 724 and
                // starts a new row at knopfhoehe + 8.
                if (x > 0 && x + breite > grenze)
                {
                    x = 0;
                    zeile += knopfhoehe + rand;
                }
                knopf.SetBounds(x, zeile, breite, knopfhoehe);
                x = knopf.Right + rand;
            }

            // x already holds one gap after the last button, so the labels start three gaps after
            // it; with the last button ending at 516 and a gap of 8, x is 524 and textX is 540.
            var textX = x + rand + rand;
            var textBreite = grenze - textX;
            var erste = zeile;
            // The limits are cleared first, so the preferred width measured next is the unwrapped
            // width and not the wrap width from the previous layout.
            schriftKlient.MaximumSize = Size.Empty;
            schriftMonat.MaximumSize = Size.Empty;
            var breit = Math.Max(schriftKlient.GetPreferredSize(Size.Empty).Width, schriftMonat.GetPreferredSize(Size.Empty).Width);
            // The labels stay beside the buttons if the space left is at least the wider label's
            // width, capped at 220 scaled pixels; with labels of 300 and 180 and 250 pixels free,
            // 250 is not below min(300, 220), so they stay beside and wrap at 250.
            var neben = textBreite >= Math.Min(breit, M_Tools.LesehilfeFenster.Mass(this, 220));
            if (!neben)
            {
                // Not enough room: the labels move to the left edge of their own line under the
                // last button row and may use the full width up to the gear.
                textX = 0;
                erste = zeile + knopfhoehe + rand;
                textBreite = grenze;
            }
            foreach (var schrift in new Label[] { schriftKlient, schriftMonat })
            {
                // At least 100 pixels, so a negative or tiny space at very narrow window widths
                // does not squeeze the labels to nothing.
                schrift.MaximumSize = new Size(Math.Max(100, textBreite), 0);
            }

            // Neben den Knöpfen mittig, sonst bündig in der eigenen Zeile darunter.
            var hoehe = schriftKlient.Height + schriftMonat.Height;
            // Beside the buttons, two labels lower than a button are centred on it; if they are
            // taller, Math.Max keeps them from starting above the row.
            var anfang = neben ? erste + Math.Max(0, (knopfhoehe - hoehe) / 2) : erste;
            schriftKlient.Location = new Point(textX, anfang);
            schriftMonat.Location = new Point(textX, schriftKlient.Bottom);

            // Height needed is whichever ends lower, the last button row or the month label, plus
            // one gap.
            var gebraucht = Math.Max(zeile + knopfhoehe, schriftMonat.Bottom) + rand;
            float kopfhoehe = gebraucht + kopfbereich.Margin.Vertical;
            // Row 1 of the layout table is the header row; the designer gives it automatic height,
            // and here it is turned into a fixed height of exactly what was measured.
            var zeilenhoehe = gliederung.RowStyles[1];
            // The row style is only replaced when it is not absolute yet or differs by more than
            // half a pixel, so a resize that changes nothing does not start another layout pass.
            if (zeilenhoehe.SizeType != SizeType.Absolute || Math.Abs(zeilenhoehe.Height - kopfhoehe) > 0.5f)
            {
                gliederung.RowStyles[1] = new RowStyle(SizeType.Absolute, kopfhoehe);
            }
            if (kopfbereich.Height != gebraucht)
            {
                kopfbereich.Height = gebraucht;
            }
        }

        /// <summary>
        /// Places the four output buttons from the right edge leftwards, each one gap left of the
        /// previous: Drucken, Kopieren, PDF, Vorschau. The sum label stays at the left, centred on
        /// the button height.
        /// </summary>
        private void FussAnordnen()
        {
            var rand = M_Tools.LesehilfeFenster.Mass(this, 8);
            var hoehe = knopfOeffnen.Height;
            var breite = fussbereich.ClientSize.Width;
            // The print button sits at the right edge, 6 scaled pixels from the top; the others
            // take its Top.
            knopfDrucken.SetBounds(breite - M_Tools.Knopfstil.NoetigeBreite(knopfDrucken), M_Tools.LesehilfeFenster.Mass(this, 6), M_Tools.Knopfstil.NoetigeBreite(knopfDrucken), hoehe);
            knopfKopieren.SetBounds(knopfDrucken.Left - rand - M_Tools.Knopfstil.NoetigeBreite(knopfKopieren), knopfDrucken.Top, M_Tools.Knopfstil.NoetigeBreite(knopfKopieren), hoehe);
            knopfPdf.SetBounds(knopfKopieren.Left - rand - M_Tools.Knopfstil.NoetigeBreite(knopfPdf), knopfDrucken.Top, M_Tools.Knopfstil.NoetigeBreite(knopfPdf), hoehe);
            knopfVorschau.SetBounds(knopfPdf.Left - rand - M_Tools.Knopfstil.NoetigeBreite(knopfVorschau), knopfDrucken.Top, M_Tools.Knopfstil.NoetigeBreite(knopfVorschau), hoehe);
            schriftSumme.Location = new Point(0, knopfDrucken.Top + (hoehe - schriftSumme.Height) / 2);
        }

        /// <summary>
        /// Replaces the whole record dictionary with what the store reads, so it is also used after
        /// a license change to reread the data with a new key.
        /// </summary>
        private void AktenLaden()
        {
            // The store is handed KennwortFenster.Abfragen as a callback for reading.
            akten = speicher.Lies(KennwortFenster.Abfragen);
            // Ob die Daten ein Kennwort haben, weiß der Speicher erst jetzt.
            LeisteLizenzSetzen();
            // When the store reports MussUmstellen after reading, the records just read are
            // written back at once.
            if (speicher.MussUmstellen)
            {
                speicher.Schreibe(akten.Values);
            }
        }

        /// <summary>
        /// Returns the existing record for the sheet's client and employee, or creates one with a
        /// model and agreement chosen in a dialog. Returns null when that dialog is cancelled;
        /// DateienLesen then skips that month.
        /// </summary>
        private Mitarbeiterakte AkteFuer(Monatsdaten daten, Klient klient, Dictionary<string, KeyValuePair<Kollektivvertrag, Modellvorlage>> fuerAlle)
        {
            // The caller has already set daten.Klient to the assigned client's name, so the key
            // uses that name and not the one printed on the sheet.
            var schluessel = Mitarbeiterakte.SchluesselAus(daten.Klient, daten.Mitarbeiter);
            Mitarbeiterakte akte;
            if (akten.TryGetValue(schluessel, out akte))
            {
                // Fehlt die Personalnummer noch, kommt sie aus dem Blatt und bleibt gemerkt.
                if (string.IsNullOrEmpty(akte.Personalnummer))
                {
                    akte.Personalnummer = daten.Personalnummer;
                }
                return akte;
            }

            KeyValuePair<Kollektivvertrag, Modellvorlage> vertrag;
            // The choice made with "for all" is remembered per client name, without regard to
            // case, only for the current DateienLesen call; later calls ask again.
            if (!fuerAlle.TryGetValue(klient.Name, out vertrag))
            {
                // DateienLesen shows the wait cursor; it is switched to the normal one for the
                // dialog and restored in finally, also when the dialog is cancelled.
                Cursor alt = Cursor;
                Cursor = Cursors.Default;
                try
                {
                    using (var frage = new NeuerMitarbeiterFenster(speicher, klient, daten))
                    {
                        if (frage.ShowDialog(this) != DialogResult.OK)
                        {
                            return null;
                        }
                        vertrag = new KeyValuePair<Kollektivvertrag, Modellvorlage>(frage.Kollektivvertrag, frage.Modell);
                        if (frage.FuerAlle)
                        {
                            fuerAlle[klient.Name] = vertrag;
                        }
                    }
                }
                finally
                {
                    Cursor = alt;
                }
            }

            akte = new Mitarbeiterakte
            {
                Klient = daten.Klient,
                Mitarbeiter = daten.Mitarbeiter,
                Personalnummer = daten.Personalnummer,
            };
            // The model is built on the agreement, then the template is assigned to it.
            akte.Modell = new Arbeitszeitmodell(vertrag.Key);
            akte.Modell.ModellZuordnen(vertrag.Value);
            // Stored straight away, so further months of the same employee in the same batch find
            // this record and do not ask again.
            akten[schluessel] = akte;
            return akte;
        }

        /// <summary>All-In-Deckungen der eingelesenen Blätter zusammenstellen, je Mitarbeiter und Monat eine.</summary>
        private void DeckungenZusammenstellen()
        {
            // Only evaluations with a record and an all-in coverage take part; the query is
            // enumerated twice, once per group step.
            var blaetter = auswertungen.Where(a => a.Ergebnis != null && a.Ergebnis.AllIn != null && a.Akte != null);
            foreach (var mitarbeiter in blaetter.GroupBy(a => a.Akte))
            {
                var deckungen = mitarbeiter.Select(a => a.Ergebnis.AllIn).ToList();
                // The same deduction object is set on every month of this employee.
                var abzug = GleitzeitUeberhang.Verteilen(mitarbeiter.Key, deckungen);
                foreach (var deckung in deckungen)
                {
                    deckung.GleitzeitHinweise = abzug;
                }
            }
            AllInZeitraum.Zusammenstellen(blaetter.GroupBy(a => (object)a.Akte, a => a.Ergebnis.AllIn));
        }

        /// <summary>
        /// A failed write is reported with the store's error text and is not passed on; callers
        /// carry on with the data in memory.
        /// </summary>
        private void AktenSpeichern()
        {
            if (!speicher.Schreibe(akten.Values))
            {
                MessageBox.Show(this, speicher.Fehler, "Nicht gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void KnopfModell_Click(object sender, EventArgs e)
        {
            MitarbeiterOeffnen();
        }

        /// <summary>
        /// Opens the month details for the shown evaluation. On OK the records are saved and the
        /// coverages regrouped; the evaluation's result itself is not recalculated here.
        /// </summary>
        private void KnopfMonat_Click(object sender, EventArgs e)
        {
            // The button is only enabled when a result is shown, but the handler checks record,
            // result and data again.
            if (gezeigte == null || gezeigte.Akte == null || gezeigte.Ergebnis == null || gezeigte.Daten == null)
            {
                return;
            }
            // Grundlage ist das Modell der Zuschläge, also das im Monat gültige je Tag.
            var modell = gezeigte.Ergebnis.Zuschlag != null && gezeigte.Ergebnis.Zuschlag.Modell != null
                ? gezeigte.Ergebnis.Zuschlag.Modell : gezeigte.Ergebnis.Modell;
            // Was das Modell ausbezahlt macht, steht vor dem Öffnen fest; die Gutschrift bestätigt der Nutzer.
            var guthaben = Zeitguthaben.Rechne(gezeigte.Ergebnis, modell, decimal.Zero);
            // A null credit from Zeitguthaben.Rechne is passed to the dialog as zero.
            using (var monat = new MonatsFenster(gezeigte.Akte, gezeigte.Daten.ErsterTag, guthaben == null ? decimal.Zero : guthaben.Gutschrift))
            {
                if (monat.ShowDialog(this) == DialogResult.OK)
                {
                    AktenSpeichern();
                    DeckungenZusammenstellen();
                }
            }
        }

        /// <summary>
        /// A double click on the header row reports row index -1; that is ignored.
        /// </summary>
        private void MitarbeiterDoppelklick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            // The row's Tag holds the evaluation, set in MitarbeiterlisteAufbauen;
            // ModellBearbeiten ignores null.
            ModellBearbeiten(gitterMitarbeiter.Rows[e.RowIndex].Tag as Auswertung);
        }

        /// <summary>
        /// Changed reading patterns are stored together with the records, but only when the dialog
        /// ends with OK.
        /// </summary>
        private void LesemusterVerwalten()
        {
            using (var fenster = new LesemusterFenster(speicher))
            {
                if (fenster.ShowDialog(this) == DialogResult.OK)
                {
                    AktenSpeichern();
                }
            }
        }

        /// <summary>
        /// Renames clients in the dialog and carries each rename into records, read sheets and the
        /// last-used client, comparing names without regard to case. Afterwards the dictionary is
        /// rebuilt, because keys contain the client name, and everything is recalculated.
        /// </summary>
        private void KlientenVerwalten()
        {
            // Preselects the shown sheet's client, otherwise the last one assigned while reading.
            var vorbelegt = gezeigte != null && gezeigte.Daten != null ? gezeigte.Daten.Klient : zuletztKlient;
            using (var fenster = new KlientenFenster(speicher, akten.Values, vorbelegt))
            {
                if (fenster.ShowDialog(this) != DialogResult.OK)
                {
                    // Abbruch verwirft nichts; geänderte Lesemuster werden trotzdem gespeichert.
                    if (fenster.MusterGeaendert)
                    {
                        AktenSpeichern();
                    }
                    return;
                }
                foreach (var umbenannt in fenster.Umbenennungen)
                {
                    // Was nach dem Klienten heißt, haftet den Akten und den eingelesenen Blättern an.
                    foreach (var akte in akten.Values.Where(a => string.Equals(a.Klient, umbenannt.Key, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        akte.Klient = umbenannt.Value;
                    }
                    foreach (var auswertung in auswertungen.Where(a => string.Equals(a.Daten.Klient, umbenannt.Key, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        auswertung.Daten.Klient = umbenannt.Value;
                    }
                    if (string.Equals(zuletztKlient, umbenannt.Key, StringComparison.CurrentCultureIgnoreCase))
                    {
                        zuletztKlient = umbenannt.Value;
                    }
                }
            }
            // After renames the records' Schluessel values have changed, so the dictionary is
            // rebuilt under the new keys.
            akten = akten.Values.ToDictionary(a => a.Schluessel, a => a, StringComparer.Ordinal);
            AktenSpeichern();
            // Die Zuschläge hängen am Klienten (Nachtzulage), also neu rechnen.
            foreach (var auswertung in auswertungen)
            {
                // Each evaluation is recalculated with its record's ModellAm as the source of the
                // model in force per day.
                auswertung.Ergebnis = rechner.Rechne(auswertung.Daten, auswertung.Akte.ModellAm);
            }
            DeckungenZusammenstellen();
            MitarbeiterlisteAufbauen();
            if (gezeigte != null)
            {
                // Refills the detail grids for the shown evaluation, whose result object was just
                // replaced.
                Auswahl(gezeigte);
            }
        }

        /// <summary>Liste der Mitarbeiter eines Klienten: alle anlegen, bearbeiten, entfernen, Modell zuordnen.</summary>
        private void MitarbeiterOeffnen()
        {
            var klient = gezeigte != null && gezeigte.Daten != null ? gezeigte.Daten.Klient : zuletztKlient;
            using (var fenster = new MitarbeiterFenster(speicher, new Bestand(this), klient, gezeigte == null ? null : gezeigte.Akte))
            {
                fenster.ShowDialog(this);
            }
        }

        /// <summary>Ob ein anderer Mitarbeiter mit demselben Namen im selben Klienten bereits besteht.</summary>
        private bool MitarbeiterBelegt(Mitarbeiterakte ausser, string klient, string name)
        {
            var schluessel = Mitarbeiterakte.SchluesselAus(klient, name);
            return akten.Any(p => p.Value != ausser && string.Equals(p.Value.Schluessel, schluessel, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>Nach Umbenennungen und Entfernungen: Schlüssel der Akten und die Liste der eingelesenen Blätter nachziehen.</summary>
        private void MitarbeiterAnwenden()
        {
            // Distinct drops a record stored under more than one key, for example under its old
            // and its new key after a rename, so each record ends up once under its current key.
            akten = akten.Values.Distinct().ToDictionary(a => a.Schluessel, a => a, StringComparer.Ordinal);
            // Die Namen der eingelesenen Blätter und ihr Zuschlag richten sich nach dem, was die Akte nun sagt.
            foreach (var auswertung in auswertungen.Where(a => a.Akte != null))
            {
                auswertung.Daten.Klient = auswertung.Akte.Klient;
                auswertung.Daten.Mitarbeiter = auswertung.Akte.Mitarbeiter;
                // An empty personnel number in the record does not overwrite the one read from the
                // sheet.
                if (auswertung.Akte.Personalnummer.Length > 0)
                {
                    auswertung.Daten.Personalnummer = auswertung.Akte.Personalnummer;
                }
            }
            NachModellaenderung();
            // When the last evaluation was removed, the grids are reset to the empty-state texts.
            if (auswertungen.Count == 0)
            {
                ZeigeLeerenZustand();
            }
        }

        /// <summary>Die Vorlagen der Kollektivverträge bearbeiten; nach dem Bestätigen wird neu gerechnet.</summary>
        private void KollektivvertraegeOeffnen()
        {
            // Only an OK leads to recalculation; cancelling leaves results as they are.
            using (var fenster = new VorlagenFenster(speicher))
            {
                if (fenster.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
            NachModellaenderung();
        }

        /// <summary>
        /// Preselects the shown employee's template by name. The dialog receives
        /// NachModellaenderung and calls it itself, so nothing is recalculated here after it
        /// closes.
        /// </summary>
        private void ModelleOeffnen()
        {
            var vorbelegt = gezeigte != null && gezeigte.Akte != null && gezeigte.Akte.Modell.Vorlage != null
                ? gezeigte.Akte.Modell.Vorlage.Name : null;
            using (var fenster = new ModelleFenster(speicher, vorbelegt, NachModellaenderung))
            {
                fenster.ShowDialog(this);
            }
        }

        /// <summary>
        /// Vorlagen und Modelle gelten für alle eingelesenen Zeitnachweise; nach einer Änderung gilt sie nicht nur für den
        /// gerade gezeigten Mitarbeiter, also für alle, und das Ergebnis ist neu zu rechnen.
        /// </summary>
        private void NachModellaenderung()
        {
            AktenSpeichern();
            foreach (var auswertung in auswertungen)
            {
                auswertung.Ergebnis = rechner.Rechne(auswertung.Daten, auswertung.Akte.ModellAm);
            }
            DeckungenZusammenstellen();
            var gewaehlt = gezeigte;
            MitarbeiterlisteAufbauen();
            if (gewaehlt != null)
            {
                Auswahl(gewaehlt);
            }
        }

        /// <summary>
        /// Edits one record's model. Even when the dialog is cancelled, changed templates lead to
        /// the same refresh as an OK, because templates are shared by other records.
        /// </summary>
        private void ModellBearbeiten(Auswertung auswertung)
        {
            if (auswertung == null || auswertung.Akte == null)
            {
                return;
            }
            using (var fenster = new ModellFenster(auswertung.Akte, speicher, MitarbeiterBelegt, false))
            {
                if (fenster.ShowDialog(this) != DialogResult.OK && !fenster.VorlagenGeaendert)
                {
                    return;
                }
            }
            // Namen und Nummer können sich geändert haben: Schlüssel, Namen der Blätter und ihr Zuschlag nach der Akte.
            MitarbeiterAnwenden();
            // Reselects the same evaluation so its grids show the new result.
            Auswahl(auswertung);
        }

        /// <summary>
        /// Sets splitter defaults from the real sizes now known, restores saved positions, reads
        /// start files, and in the image-export mode renders the report and closes the window.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Default proportions: left/right 50 %, employees above times 32 %, Ersatzruhe above
            // surcharges 34 %, surcharges above notes 55 %; Teile clamps each to the panels'
            // minimum sizes.
            Teile(teiler, (int)(teiler.Width * 0.5), teiler.Width);
            Teile(teilerLinks, (int)(teilerLinks.Height * 0.32), teilerLinks.Height);
            Teile(teilerRechts, (int)(teilerRechts.Height * 0.34), teilerRechts.Height);
            Teile(teilerHinweise, (int)(teilerHinweise.Height * 0.55), teilerHinweise.Height);
            TeilerWiederherstellen();
            if (startDateien.Count > 0)
            {
                // Read only now, so that any dialog asking for the client opens over a fully laid
                // out window.
                DateienLesen(startDateien);
                startDateien.Clear();
            }
            // Zum Prüfen des Ergebnisses: das Druckbild als PNG speichern und sofort wieder schließen.
            string pfad = Environment.GetEnvironmentVariable("ERSATZRUHE_DRUCKBILD");
            if (!string.IsNullOrEmpty(pfad))
            {
                // Nur die Ersatzruhe-Tabelle drucken, ohne Hinweise und Erklärungen.
                if (Environment.GetEnvironmentVariable("ERSATZRUHE_DRUCKTEILE") == "nur-ersatzruhe")
                {
                    // Turns off every optional section of the report, leaving the Ersatzruhe
                    // table.
                    druckauswahl = new Druckauswahl
                    {
                        Hinweise = false,
                        Erklaerungen = false,
                        Tagesruhe = false,
                        Zuschlagszeiten = false,
                        Arbeitszeitmodell = false,
                        Rechtsgrundlage = false,
                        Nichtleistungen = false,
                        Gleitzeit = false,
                        Gegenprobe = false,
                        Personalverrechnung = false,
                    };
                }
                // Close after export ends the run without user interaction.
                DruckbildSpeichern(pfad);
                Close();
            }
        }

        /// <summary>Rendert den Bericht in PNG-Bilder (eines je Seite) und eine Textdatei mit der Seitenzahl.</summary>
        private void DruckbildSpeichern(string pfad)
        {
            try
            {
                using (PrintDocument dokument = DruckVorbereiten())
                {
                    var controller = new PreviewPrintController();
                    dokument.PrintController = controller;
                    dokument.Print();
                    // One entry per page, in page order.
                    PreviewPageInfo[] seiten = controller.GetPreviewPageInfo();
                    for (int i = 0; i < seiten.Length; i++)
                    {
                        Image bild = seiten[i].Image;
                        // A fresh bitmap of the page's size is filled white first, then the page
                        // is drawn onto it.
                        using (var seitenbild = new Bitmap(bild.Width, bild.Height))
                        {
                            using (var zeichen = Graphics.FromImage(seitenbild))
                            {
                                // Wie im Druck weiß, nicht transparent.
                                zeichen.Clear(Color.White);
                                zeichen.DrawImage(bild, 0, 0, bild.Width, bild.Height);
                                // File names replace ".png" in the given path by "-N.png":
                                // "bild.png" gives "bild-1.png", "bild-2.png" and so on.
                                seitenbild.Save(pfad.Replace(".png", "-" + (i + 1) + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                            }
                        }
                    }
                    // Text file is the full given path plus ".txt", for example "bild.png.txt".
                    File.WriteAllText(pfad + ".txt", "Seiten: " + seiten.Length);
                }
            }
            catch (Exception e)
            {
                File.WriteAllText(pfad + ".txt", e.ToString());
            }
        }

        /// <summary>
        /// Sets a splitter position clamped to the panels' minimum sizes with 10 pixels extra on
        /// each side, and leaves it unchanged when the splitter is too small for both.
        /// </summary>
        private static void Teile(SplitContainer teiler, int wunsch, int ganz)
        {
            int min = teiler.Panel1MinSize + 10;
            // Example with teilerRechts, 400 high: min is 90 + 10 = 100, max is 400 − 70 − 6 − 10
            // = 314, so a wish of 136 is used as is.
            int max = ganz - teiler.Panel2MinSize - teiler.SplitterWidth - 10;
            // No valid range: the position is left as it was, rather than forcing a value the
            // control would reject.
            if (max <= min)
            {
                return;
            }
            teiler.SplitterDistance = Math.Min(Math.Max(wunsch, min), max);
        }

        /// <summary>
        /// Several files can be picked at once; the filter lists the formats that
        /// Zeitnachweise.Lies is offered.
        /// </summary>
        private void KnopfOeffnen_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Zeitnachweise auswählen";
                dialog.Filter = "Zeitnachweise (*.pdf, *.xlsx, *.xls, *.csv, *.zeitnachweis)|*.pdf;*.xlsx;*.xls;*.csv;*.zeitnachweis|Alle Dateien (*.*)|*.*";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    DateienLesen(dialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Opens manual entry, with a file to edit or null for a new one. Every file the dialog
        /// saved is read afterwards through DateienLesen, like a file picked in the open dialog.
        /// </summary>
        private void HandzettelErfassen(string datei)
        {
            List<string> gespeichert;
            using (var erfassen = new HandeingabeFenster(speicher, akten.Values, datei))
            {
                erfassen.ShowDialog(this);
                gespeichert = erfassen.Gespeichert;
            }
            if (gespeichert.Count > 0)
            {
                DateienLesen(gespeichert);
            }
        }

        private void FensterDragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered only for a file list, so other dragged data shows the "no drop"
            // cursor.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void FensterDragDrop(object sender, DragEventArgs e)
        {
            // Anything that is not a string array is ignored.
            var dateien = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dateien != null)
            {
                DateienLesen(dateien);
            }
        }

        /// <summary>
        /// Reads every existing file in sorted order, resolves its client, finds or creates records
        /// per month and calculates each month. A file that throws is recorded and skipped, so one
        /// bad file does not stop the others; all failures are listed in one message at the end.
        /// </summary>
        private void DateienLesen(IEnumerable<string> dateien)
        {
            var neu = new List<Auswertung>();
            var fehler = new List<string>();
            // Client the user chose with "for all" in the client prompt; later files with no other
            // match get it without asking.
            Klient fuerAlle = null;
            // Je Klient einmal gefragt: welches Modell soll neuen Mitarbeitern zugeordnet werden.
            var fuerAlleMitarbeiter = new Dictionary<string, KeyValuePair<Kollektivvertrag, Modellvorlage>>(StringComparer.CurrentCultureIgnoreCase);

            Cursor alt = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Empty paths and paths that do not exist are dropped silently here and do not
                // show up in the error list.
                var reihenfolge = dateien.Where(d => !string.IsNullOrEmpty(d) && File.Exists(d)).OrderBy(d => d).ToList();
                for (int i = 0; i < reihenfolge.Count; i++)
                {
                    string datei = reihenfolge[i];
                    try
                    {
                        // Liegt die Datei im Ordner eines Klienten, gilt dessen Leseformat und Lesemuster.
                        var ordner = speicher.KlientZuOrdner(datei);
                        // Without a client folder, the format is detected automatically and no
                        // folder pattern applies; all stored reading patterns are always offered.
                        var gelesen = Zeitnachweise.Lies(datei, ordner == null ? Leseformat.Automatisch : ordner.Format,
                            speicher.MusterFuer(ordner), speicher.Lesemuster.Values);
                        // Klient des ersten Blatts, das einen nennt.
                        var aufKlient = gelesen.Select(g => g.Daten.Klient).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));
                        // Order of precedence: client named on the sheet and known to the store,
                        // then the client of the folder, then the "for all" choice. Only if all
                        // three are null is the user asked.
                        var klient = speicher.KlientZu(aufKlient) ?? ordner ?? fuerAlle;
                        if (klient == null)
                        {
                            Cursor = alt;
                            // The last argument is the number of files still to come: with five
                            // files, the third one (i = 2) passes 2.
                            using (var wahl = new KlientWahlFenster(speicher, datei, aufKlient, zuletztKlient, reihenfolge.Count - i - 1))
                            {
                                var gewaehlt = wahl.ShowDialog(this) == DialogResult.OK;
                                Cursor = Cursors.WaitCursor;
                                if (!gewaehlt)
                                {
                                    // Cancelling the client prompt skips only this file; the loop
                                    // goes on with the next.
                                    continue;
                                }
                                klient = wahl.Klient;
                                if (wahl.FuerAlle)
                                {
                                    fuerAlle = klient;
                                }
                            }
                        }
                        zuletztKlient = klient.Name;

                        // Ein erneutes Einlesen derselben Datei ersetzt das bisherige Ergebnis.
                        auswertungen.RemoveAll(a => string.Equals(a.Datei, datei, StringComparison.OrdinalIgnoreCase));
                        foreach (GelesenerMonat gelesenerMonat in gelesen)
                        {
                            Monatsdaten daten = gelesenerMonat.Daten;
                            // Der Name kommt vom zugeordneten Klienten, nicht vom Blatt; die Warnung darüber ist nun gegenstandslos.
                            daten.Klient = klient.Name;
                            gelesenerMonat.Warnungen.RemoveAll(w => w.StartsWith("Der Name des Klienten", StringComparison.Ordinal));
                            Mitarbeiterakte akte = AkteFuer(daten, klient, fuerAlleMitarbeiter);
                            if (akte == null)
                            {
                                continue;
                            }
                            var auswertung = new Auswertung
                            {
                                Datei = datei,
                                Daten = daten,
                                Akte = akte,
                                Ergebnis = rechner.Rechne(daten, akte.ModellAm),
                            };
                            auswertung.Warnungen.AddRange(gelesenerMonat.Warnungen);
                            auswertungen.Add(auswertung);
                            neu.Add(auswertung);
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the file name and the exception message are shown, not the stack
                        // trace.
                        fehler.Add(Path.GetFileName(datei) + ": " + e.Message);
                    }
                }
            }
            finally
            {
                Cursor = alt;
            }
            // Records are saved only when at least one month was added, which also stores records
            // created in AkteFuer.
            if (neu.Count > 0)
            {
                AktenSpeichern();
            }
            DeckungenZusammenstellen();
            MitarbeiterlisteAufbauen();
            if (neu.Count > 0)
            {
                // Shows the first month added, in reading order.
                Auswahl(neu[0]);
            }
            if (fehler.Count > 0)
            {
                MessageBox.Show(this, "Diese Dateien konnte ich nicht lesen:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, fehler),
                    "Nicht gelesen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Removes the read sheets only; the stored records stay. Ticks for removed sheets are
        /// pruned before the next output.
        /// </summary>
        private void KnopfLeeren_Click(object sender, EventArgs e)
        {
            auswertungen.Clear();
            gezeigte = null;
            MitarbeiterlisteAufbauen();
            ZeigeLeerenZustand();
        }

        /// <summary>
        /// Empties all grids and puts the starting texts into header, notes and sum; the store's
        /// error text, if any, is appended to the notes.
        /// </summary>
        private void ZeigeLeerenZustand()
        {
            gitterMitarbeiter.Rows.Clear();
            gitterZeiten.Rows.Clear();
            gitterErgebnis.Rows.Clear();
            gitterZuschlag.Rows.Clear();
            feldHinweise.Clear();
            feldHinweise.Text = "Noch nichts eingelesen. Wähl die Zeitnachweise aus oder zieh sie einfach in dieses Fenster.";
            if (!string.IsNullOrEmpty(speicher.Fehler))
            {
                feldHinweise.AppendText(Environment.NewLine + Environment.NewLine + speicher.Fehler);
            }
            schriftKlient.Text = "Klient:  noch nichts eingelesen";
            schriftMonat.Text = "Monat:  noch nichts eingelesen";
            schriftSumme.Text = "Ersatzruhe gesamt: 0,00 Std.";
            KnoepfeNachfuehren();
        }

        /// <summary>
        /// Refills the employee grid sorted by name without regard to case, one row per evaluation
        /// with the evaluation in the row's Tag. The flag keeps SelectionChanged and
        /// CellValueChanged quiet while rows are added.
        /// </summary>
        private void MitarbeiterlisteAufbauen()
        {
            baueGeradeAuf = true;
            try
            {
                gitterMitarbeiter.Rows.Clear();
                foreach (Auswertung auswertung in auswertungen.OrderBy(a => a.Mitarbeiter, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Values follow the column order: tick, employee, personnel number, Ersatzruhe
                    // sum, model, notice.
                    int nummer = gitterMitarbeiter.Rows.Add(
                        zumDrucken.Contains(auswertung),
                        auswertung.Mitarbeiter,
                        auswertung.Daten.Personalnummer,
                        auswertung.Summe.ToString("0.00"),
                        auswertung.Modell.Kurztext,
                        auswertung.Warnungen.Count > 0 ? "prüfen" : string.Empty);
                    var reihe = gitterMitarbeiter.Rows[nummer];
                    reihe.Tag = auswertung;
                    reihe.Cells[0].ToolTipText = zumDrucken.Contains(auswertung)
                        ? auswertung.Mitarbeiter + " wird mitgedruckt, wenn du „angehakte Mitarbeiter“ wählst. Klick nimmt den Haken weg."
                        : "Haken setzen, damit " + auswertung.Mitarbeiter + " mit den angehakten Mitarbeitern gedruckt wird.";
                    reihe.Cells[1].ToolTipText = "Gelesen aus " + auswertung.Dateiname;
                    reihe.Cells[4].ToolTipText = auswertung.Modell.Kurztext + Environment.NewLine + Environment.NewLine
                        + "Das Arbeitszeitmodell dieses Mitarbeiters. Doppelklick auf die Zeile öffnet es zum Ändern.";
                    if (auswertung.Warnungen.Count > 0)
                    {
                        // Rows with reading warnings get the warning colour; their notice cell
                        // shows all warnings as tooltip.
                        reihe.DefaultCellStyle.BackColor = farben.Warnung;
                        reihe.Cells[5].ToolTipText = string.Join(Environment.NewLine, auswertung.Warnungen);
                    }
                    // Ohne Zuordnung ist alles nur vorläufig: Überstunden, Zuschläge und Mehrarbeit folgen aus dem Modell.
                    string fehlt = auswertung.Akte == null ? null : auswertung.Akte.FehlendeZuordnung;
                    if (fehlt != null)
                    {
                        // A missing assignment replaces the model text in red and the notice with
                        // "zuordnen", overriding the warning text.
                        reihe.Cells[4].Value = fehlt + " fehlt";
                        reihe.Cells[4].Style.ForeColor = Color.Firebrick;
                        reihe.Cells[4].ToolTipText = fehlt + " fehlt. Ohne stimmen Überstunden und Zuschläge nicht, und gedruckt wird nicht. Ordne es unter „Mitarbeiter …“ zu.";
                        reihe.Cells[5].Value = "zuordnen";
                    }
                }
            }
            finally
            {
                // Reset in finally so that an exception while filling does not leave every handler
                // muted.
                baueGeradeAuf = false;
            }
            KopfzeilenNachfuehren();
            Gestaltung.Spaltenbreiten(gitterMitarbeiter);
            KnoepfeNachfuehren();
        }

        /// <summary>Klient, Monat und Ersatzruhe-Summe der eingelesenen Zeitnachweise in die zwei Kopfzeilen.</summary>
        private void KopfzeilenNachfuehren()
        {
            // With nothing read, the header and sum keep the texts set by ZeigeLeerenZustand.
            if (auswertungen.Count == 0)
            {
                return;
            }
            var klienten = auswertungen.Select(a => a.Daten.Klient).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            var monate = auswertungen.Select(a => a.Daten.MonatText).Distinct().ToList();
            schriftKlient.Text = "Klient:  " + (klienten.Count == 0 ? "nicht erkannt" : string.Join(", ", klienten));
            // Several distinct months get a warning suffix in the header.
            schriftMonat.Text = "Monat:  " + string.Join(", ", monate) + (monate.Count > 1 ? "   (Achtung: verschiedene Monate)" : "");
            decimal summe = auswertungen.Sum(a => a.Summe);
            // Plural ending: one sheet gives "Zeitnachweis", three give "Zeitnachweisen".
            schriftSumme.Text = string.Format("Ersatzruhe gesamt: {0:0.00} Std. aus {1} Zeitnachweis{2}", summe, auswertungen.Count, auswertungen.Count == 1 ? "" : "en");
        }

        /// <summary>
        /// Output and clear buttons need at least one evaluation; PDF also needs
        /// Ausgabe.PdfMoeglich; the month button needs a shown result.
        /// </summary>
        private void KnoepfeNachfuehren()
        {
            bool hat = auswertungen.Count > 0;
            knopfDrucken.Enabled = hat;
            knopfVorschau.Enabled = hat;
            knopfPdf.Enabled = hat && Ausgabe.PdfMoeglich;
            knopfKopieren.Enabled = hat;
            knopfLeeren.Enabled = hat;
            knopfMonat.Enabled = gezeigte != null && gezeigte.Ergebnis != null;
        }

        private void MitarbeiterGewaehlt(object sender, EventArgs e)
        {
            // Monos DataGridView meldet beim Schließen noch Auswahlwechsel; da ist nichts mehr zu zeigen.
            if (baueGeradeAuf || Disposing || IsDisposed || gitterMitarbeiter.CurrentRow == null)
            {
                return;
            }
            // The row's Tag is the evaluation; Auswahl handles null by only clearing gezeigte.
            Auswahl(gitterMitarbeiter.CurrentRow.Tag as Auswertung);
        }

        /// <summary>
        /// Makes the evaluation the shown one, selects its row in the employee grid if needed, and
        /// fills the times, Ersatzruhe, surcharge grids and notes. With null, gezeigte becomes null
        /// and the grids keep their old content.
        /// </summary>
        private void Auswahl(Auswertung auswertung)
        {
            gezeigte = auswertung;
            if (auswertung == null)
            {
                return;
            }
            // Die Zeile der gewählten Auswertung im Mitarbeitergitter markieren, ohne dabei die Anzeige neu aufzubauen.
            var reihe = gitterMitarbeiter.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag == auswertung);
            if (reihe != null && !reihe.Selected)
            {
                // Without the flag, selecting the row would call MitarbeiterGewaehlt and with it
                // Auswahl a second time.
                baueGeradeAuf = true;
                reihe.Selected = true;
                baueGeradeAuf = false;
            }
            ZeitenZeigen(auswertung);
            ErgebnisZeigen(auswertung);
            ZuschlagZeigen(auswertung);
            SpaltenNachfuehren();
            KnoepfeNachfuehren();
        }

        /// <summary>Je Arbeitstag die Zeiten für die Steuerfreiheit der Zuschläge (§ 68 EStG) und die Summe.</summary>
        private void ZuschlagZeigen(Auswertung auswertung)
        {
            gitterZuschlag.Rows.Clear();
            Zuschlagszeiten zuschlag = auswertung.Ergebnis == null ? null : auswertung.Ergebnis.Zuschlag;
            // No surcharge data or no days: the grid stays empty and no total row is added.
            if (zuschlag == null || zuschlag.Tage.Count == 0)
            {
                return;
            }
            foreach (Zuschlagstag tag in zuschlag.Tage)
            {
                int nummer = gitterZuschlag.Rows.Add(
                    tag.Datum.ToString("dd.MM.yyyy"),
                    tag.Datum.ToString("ddd", CultureInfo.CurrentCulture),
                    tag.Gearbeitet.ToString("0.00"),
                    tag.Soll.ToString("0.00"),
                    Zahltext(tag.Sonntag),
                    Zahltext(tag.Feiertag),
                    Zahltext(tag.Nacht),
                    Zahltext(tag.NachtKollektivvertrag),
                    Zahltext(tag.Ueberstunden));
                var reihe = gitterZuschlag.Rows[nummer];
                // The day object in Tag lets DatumVon find the date for Gleichlauf; the total row
                // gets no Tag, so clicking it selects nothing elsewhere.
                reihe.Tag = tag;
                var erklaerung = new StringBuilder();
                erklaerung.AppendFormat("{0:dddd}, {0:dd.MM.yyyy}", tag.Datum);
                if (tag.Beschreibung.Length > 0)
                {
                    erklaerung.Append(Environment.NewLine).Append(tag.Beschreibung);
                }
                erklaerung.Append(Environment.NewLine);
                erklaerung.AppendFormat("Arbeitszeit:   {0:hh\\:mm} bis {1:hh\\:mm}", tag.Von, tag.Bis);
                erklaerung.Append(Environment.NewLine);
                erklaerung.AppendFormat("Pause:         {0:0.00} Std.", tag.Pause);
                erklaerung.Append(Environment.NewLine);
                erklaerung.AppendFormat("Gearbeitet:    {0:0.00} Std., Pause abgezogen", tag.Gearbeitet);
                erklaerung.Append(Environment.NewLine);
                erklaerung.AppendFormat("Sollzeit:      {0:0.00} Std.", tag.Soll);
                string tip = erklaerung.ToString();
                reihe.Cells[0].ToolTipText = tip;
                reihe.Cells[1].ToolTipText = tip;
                reihe.Cells[2].ToolTipText = tip;
                // The target-hours cell gets the day text plus the note that the target comes from
                // the sheet.
                reihe.Cells[3].ToolTipText = tip + Environment.NewLine + Environment.NewLine + "Die Sollzeit steht so im Zeitnachweis.";
                if (tag.Nacht > decimal.Zero)
                {
                    reihe.Cells[6].ToolTipText = "Zusammenhängende Arbeit von mindestens drei Stunden zwischen 19 und 7 Uhr (§ 68 Abs 6 EStG). Eine Pause mitten im Einsatz unterbricht den Block nicht, zählt aber selbst nicht mit.";
                }
                if (tag.Feiertag > decimal.Zero && tag.Feiertagsname.Length > 0)
                {
                    reihe.Cells[5].ToolTipText = tag.Feiertagsname + ", gesetzlicher Feiertag nach § 7 ARG.";
                }
                // The agreement comes from the model recorded with the surcharge result, not from
                // the record's current model.
                var kv = zuschlag.Modell == null ? null : zuschlag.Modell.Kollektivvertrag;
                if (tag.NachtKollektivvertrag > decimal.Zero && kv != null)
                {
                    // Text depends on whether the agreement pays a night allowance; without one
                    // the hours are listed for information only.
                    reihe.Cells[7].ToolTipText = kv.NachtzulageBetrag > decimal.Zero
                        ? string.Format(CultureInfo.CurrentCulture, "Arbeitszeit zwischen {0:hh\\:mm} und {1:hh\\:mm} Uhr. Dafür gebührt die Nachtzulage nach {2} des {3}, je Stunde und ohne Mindestdauer, wenn die normale Arbeitszeit regelmäßig in die Nachtzeit fällt.",
                            kv.NachtzulageVon, kv.NachtzulageBis, kv.ParagrafNachtzulage, kv.TitelGenitiv)
                        : string.Format(CultureInfo.CurrentCulture, "Arbeitszeit zwischen {0:hh\\:mm} und {1:hh\\:mm} Uhr. Eine allgemeine Nachtzulage sieht der Kollektivvertrag nicht vor; nur zur Information.",
                            kv.NachtzulageVon, kv.NachtzulageBis);
                }
                if (tag.Ueberstunden > decimal.Zero)
                {
                    var ueber = new StringBuilder();
                    ueber.AppendFormat("{0:0.00} Std. kommen als Überstunde in Frage:", tag.Ueberstunden);
                    ueber.Append(Environment.NewLine);
                    ueber.AppendFormat("   {0:0.00} außerhalb des Gleitzeitrahmens", tag.AusserhalbRahmen);
                    ueber.Append(Environment.NewLine);
                    ueber.AppendFormat("   {0:0.00} über der Tagesgrenze von {1:0.00} Std.", tag.UeberDerGrenze, tag.Grenze);
                    ueber.Append(Environment.NewLine).Append(Environment.NewLine);
                    ueber.AppendFormat("§ 68 Abs 1 EStG:   {0:0.00} Std.", tag.UeberstundenAbsatz1);
                    ueber.Append(Environment.NewLine);
                    ueber.AppendFormat("§ 68 Abs 2 EStG:   {0:0.00} Std.", tag.UeberstundenAbsatz2);
                    ueber.Append(Environment.NewLine).Append(Environment.NewLine);
                    ueber.Append("Ob die Stunden angeordnet waren, sagt der Zeitnachweis nicht.");
                    reihe.Cells[8].ToolTipText = ueber.ToString();
                }
                // Weekends and holidays get the rest-day colour, independent of whether any
                // surcharge applies.
                if (tag.Datum.DayOfWeek == DayOfWeek.Saturday ||
                    tag.Datum.DayOfWeek == DayOfWeek.Sunday ||
                    Feiertage.IstFeiertag(tag.Datum))
                {
                    reihe.DefaultCellStyle.BackColor = farben.Ruhetag;
                }
            }
            // Total row: the worked and target columns are summed from the days here, the other
            // columns come from the totals held in the surcharge result.
            int summe = gitterZuschlag.Rows.Add(
                "Summe",
                string.Empty,
                zuschlag.Tage.Sum(t => t.Gearbeitet).ToString("0.00"),
                zuschlag.Tage.Sum(t => t.Soll).ToString("0.00"),
                Zahltext(zuschlag.Sonntag),
                Zahltext(zuschlag.Feiertag),
                Zahltext(zuschlag.Nacht),
                Zahltext(zuschlag.NachtKollektivvertrag),
                Zahltext(zuschlag.Ueberstunden));
            var art = gitterZuschlag.Rows[summe];
            // A new bold font is created from the grid's current font on each rebuild.
            art.DefaultCellStyle.Font = new Font(gitterZuschlag.Font, FontStyle.Bold);
            art.DefaultCellStyle.BackColor = farben.Summe;
            art.Cells[0].ToolTipText = string.Format(
                "Für § 68 Abs 1 EStG kommen {0:0.00} Std. in Betracht." + Environment.NewLine
                + "Eine Zeit, die zugleich Sonntags- und Nachtarbeit ist, zählt darin nur einmal.",
                zuschlag.Absatz1Gesamt);
            art.Cells[8].ToolTipText = string.Format(
                "§ 68 Abs 1 EStG:   {0:0.00} Std." + Environment.NewLine
                + "§ 68 Abs 2 EStG:   {1:0.00} Std." + Environment.NewLine
                + "davon begünstigt:  {2:0.00} Std., die ersten {3} im Monat",
                zuschlag.UeberstundenAbsatz1, zuschlag.UeberstundenAbsatz2, zuschlag.UeberstundenAbsatz2Beguenstigt, zuschlag.BeguenstigteUeberstunden);
        }

        /// <summary>
        /// Zero and negative values give an empty cell, so only hours that count are shown; 1.5
        /// prints with two decimals in the current culture's format.
        /// </summary>
        private static string Zahltext(decimal stunden)
        {
            return stunden > decimal.Zero ? stunden.ToString("0.00") : string.Empty;
        }

        private void ZeitenAuswahlGeaendert(object sender, EventArgs e)
        {
            Gleichlauf(gitterZeiten);
        }

        private void ErgebnisAuswahlGeaendert(object sender, EventArgs e)
        {
            Gleichlauf(gitterErgebnis);
        }

        private void ZuschlagAuswahlGeaendert(object sender, EventArgs e)
        {
            Gleichlauf(gitterZuschlag);
        }

        /// <summary>Das in einer Tabelle gewählte Datum auch in den anderen Tabellen wählen und zeigen.</summary>
        private void Gleichlauf(DataGridView quelle)
        {
            // Also returns while the other grids are being moved by an earlier call, which stops
            // the three grids from triggering each other in a loop.
            if (baueGeradeAuf || zieheMit || Disposing || IsDisposed)
            {
                return;
            }
            // The selected row is preferred; the current row is the fallback when no row is
            // selected.
            var reihe = quelle.SelectedRows.Count > 0 ? quelle.SelectedRows[0] : quelle.CurrentRow;
            if (reihe == null)
            {
                return;
            }
            var datum = DatumVon(reihe);
            // Rows without a date, such as the total row of the surcharge grid, do not move the
            // other grids.
            if (datum == DateTime.MinValue)
            {
                return;
            }
            zieheMit = true;
            try
            {
                foreach (var gitter in new[] { gitterZeiten, gitterErgebnis, gitterZuschlag })
                {
                    if (gitter != quelle)
                    {
                        Waehle(gitter, datum);
                    }
                }
            }
            finally
            {
                zieheMit = false;
            }
        }

        /// <summary>
        /// Selects the row with the given date and scrolls it into view only when it lies outside
        /// the visible rows. With no such row, the grid's selection is cleared.
        /// </summary>
        private static void Waehle(DataGridView gitter, DateTime datum)
        {
            var reihe = gitter.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => DatumVon(r) == datum);
            if (reihe == null)
            {
                gitter.ClearSelection();
                return;
            }
            // Setting the current cell moves the grid's selection too, so the selection is cleared
            // afterwards and only the matching row is selected.
            gitter.CurrentCell = reihe.Cells[0];
            gitter.ClearSelection();
            reihe.Selected = true;
            // A grid showing no rows, for example in a fully collapsed panel, is not scrolled.
            if (gitter.DisplayedRowCount(false) > 0)
            {
                if (reihe.Index < gitter.FirstDisplayedScrollingRowIndex ||
                    reihe.Index >= gitter.FirstDisplayedScrollingRowIndex + gitter.DisplayedRowCount(false))
                {
                    gitter.FirstDisplayedScrollingRowIndex = reihe.Index;
                }
            }
        }

        /// <summary>Datum der Zeile; es steht im Tag, unabhängig von der Spaltenreihenfolge.</summary>
        private static DateTime DatumVon(DataGridViewRow reihe)
        {
            var zeitzeile = reihe.Tag as Zeitzeile;
            if (zeitzeile != null)
            {
                return zeitzeile.Datum.Date;
            }
            var zuschlagstag = reihe.Tag as Zuschlagstag;
            if (zuschlagstag != null)
            {
                return zuschlagstag.Datum.Date;
            }
            var tag = reihe.Tag as ErsatzruheTag;
            return tag != null ? tag.Datum.Date : DateTime.MinValue;
        }

        /// <summary>
        /// Fills the editable times grid in date order. Each row keeps the Zeitzeile itself in Tag,
        /// so ZeitenGeaendert writes edits straight into the month data.
        /// </summary>
        private void ZeitenZeigen(Auswertung auswertung)
        {
            baueGeradeAuf = true;
            try
            {
                gitterZeiten.Rows.Clear();
                foreach (Zeitzeile zeilenDaten in auswertung.Daten.Zeilen.OrderBy(z => z.Datum))
                {
                    // Missing start or end times show as empty cells, which Uhrzeit reads back as
                    // null.
                    int nummer = gitterZeiten.Rows.Add(
                        zeilenDaten.Datum.ToString("dd.MM.yyyy"),
                        zeilenDaten.Datum.ToString("ddd", CultureInfo.CurrentCulture),
                        zeilenDaten.Beschreibung,
                        zeilenDaten.Von.HasValue ? zeilenDaten.Von.Value.ToString("hh\\:mm") : string.Empty,
                        zeilenDaten.Bis.HasValue ? zeilenDaten.Bis.Value.ToString("hh\\:mm") : string.Empty,
                        zeilenDaten.PauseStunden.ToString("0.00"),
                        zeilenDaten.StundenLautNachweis.ToString("0.00"));
                    var reihe = gitterZeiten.Rows[nummer];
                    reihe.Tag = zeilenDaten;
                    if (zeilenDaten.Datum.DayOfWeek == DayOfWeek.Saturday ||
                        zeilenDaten.Datum.DayOfWeek == DayOfWeek.Sunday ||
                        Feiertage.IstFeiertag(zeilenDaten.Datum))
                    {
                        reihe.DefaultCellStyle.BackColor = farben.Ruhetag;
                    }
                }
            }
            finally
            {
                baueGeradeAuf = false;
            }
        }

        /// <summary>
        /// Fills the Ersatzruhe grid and puts together the notes. The notes follow a fixed order:
        /// missing assignment, reading warnings, result notes, the no-Ersatzruhe notice, day-by-day
        /// explanations, short daily rests, store error, surcharge summary, employment type and the
        /// source file.
        /// </summary>
        private void ErgebnisZeigen(Auswertung auswertung)
        {
            gitterErgebnis.Rows.Clear();
            Ergebnis ergebnis = auswertung.Ergebnis;
            // Rows come in the order in which the result lists the days.
            foreach (ErsatzruheTag tagdaten in ergebnis.Tage)
            {
                int nummer = gitterErgebnis.Rows.Add(
                    tagdaten.Datum.ToString("dd.MM.yyyy"),
                    tagdaten.Datum.ToString("dddd", CultureInfo.CurrentCulture),
                    string.Format("{0:hh\\:mm} bis {1:hh\\:mm}", tagdaten.GearbeitetVon, tagdaten.GearbeitetBis),
                    tagdaten.Stunden.ToString("0.00"),
                    tagdaten.Vorlaeufig ? "vorläufig" : string.Empty);
                var reihe = gitterErgebnis.Rows[nummer];
                reihe.Tag = tagdaten;
                // Ab wann das Fenster zählt, steht im Tipp statt in einer eigenen Spalte.
                reihe.Cells[0].ToolTipText = string.Format(
                    "Gezählt wird die Arbeit ab {0:dddd, dd.MM.yyyy HH:mm}. Das sind 36 Stunden vor dem Arbeitsbeginn am {1:dddd, dd.MM.yyyy HH:mm}.",
                    tagdaten.FensterBeginn, tagdaten.Wochenbeginn);
                // The counted hours start at whichever is later, the window start or the work
                // start on that day: with the window opening Saturday 20:00 before a Monday 08:00
                // start and work from 14:00, the tooltip reads from 20:00.
                reihe.Cells[3].ToolTipText = string.Format(
                    "{0:0.00} Std. von {1:HH:mm} bis {2:HH:mm}, Pause schon abgezogen.",
                    tagdaten.Stunden,
                    tagdaten.FensterBeginn > tagdaten.Datum.Add(tagdaten.GearbeitetVon) ? tagdaten.FensterBeginn : tagdaten.Datum.Add(tagdaten.GearbeitetVon),
                    tagdaten.Wochenbeginn);
                // Provisional days get their own colour and a tooltip naming the assumed Monday
                // start.
                if (tagdaten.Vorlaeufig)
                {
                    reihe.DefaultCellStyle.BackColor = farben.Vorlaeufig;
                    reihe.Cells[4].ToolTipText = string.Format(
                        "Der Zeitnachweis des Folgemonats fehlt noch. Gerechnet mit dem üblichen Arbeitsbeginn am Montag, {0:dd.MM.yyyy HH:mm}. Lies den Folgemonat ein, dann wird der Wert genau.",
                        tagdaten.Wochenbeginn);
                }
            }
            // Collected as lines and written in one step to the notes box.
            var hinweise = new List<string>();
            string fehlt = auswertung.Akte == null ? null : auswertung.Akte.FehlendeZuordnung;
            if (fehlt != null)
            {
                hinweise.Add("Zuordnung fehlt: Für " + auswertung.Mitarbeiter + " fehlt noch " + fehlt
                    + ". Überstunden, Zuschläge und Mehrarbeit sind deshalb nur vorläufig gerechnet, gedruckt wird nicht. Ordne es unter „Mitarbeiter …“ zu.");
            }
            hinweise.AddRange(auswertung.Warnungen);
            hinweise.AddRange(ergebnis.Hinweise);
            if (ergebnis.Tage.Count == 0)
            {
                hinweise.Add("Für " + auswertung.Mitarbeiter + " gibt es in diesem Monat keine Ersatzruhe. Es wurde nichts in den 36 Stunden vor dem Arbeitsbeginn am Montag gearbeitet.");
            }
            if (ergebnis.Erklaerungen.Count > 0)
            {
                hinweise.Add(string.Empty);
                hinweise.Add("Arbeit in der wöchentlichen Ruhezeit, Tag für Tag:");
                foreach (Erklaerung erklaerung in ergebnis.Erklaerungen)
                {
                    hinweise.Add("• " + erklaerung.Text);
                }
            }
            if (ergebnis.Tagesruhen.Count > 0)
            {
                hinweise.Add(string.Empty);
                hinweise.Add("Tägliche Ruhezeit unter elf Stunden:");
                foreach (Tagesruhe tagesruhe in ergebnis.Tagesruhen)
                {
                    hinweise.Add("• " + tagesruhe.Text);
                }
            }
            if (!string.IsNullOrEmpty(speicher.Fehler))
            {
                hinweise.Add(string.Empty);
                hinweise.Add(speicher.Fehler);
            }
            Zuschlagszeiten zuschlag = ergebnis.Zuschlag;
            // The surcharge summary is only added when there is at least one surcharge day.
            if (zuschlag != null && zuschlag.Tage.Count > 0)
            {
                hinweise.Add(string.Empty);
                hinweise.Add("Arbeitszeitmodell: " + auswertung.Modell.Kurztext + ". Doppelklick auf den Mitarbeiter ändert es.");
                hinweise.Add(string.Empty);
                hinweise.Add("Zu den Zuschlagszeiten nach § 68 EStG:");
                hinweise.Add(string.Format("• Für § 68 Abs 1 EStG kommen {0:0.00} Std. in Betracht. Eine Zeit, die zugleich Sonntags- und Nachtarbeit ist, zählt darin nur einmal.",
                    zuschlag.Absatz1Gesamt));
                hinweise.Add(string.Format("• Von den {0:0.00} Std., die als Überstunde in Frage kommen, fallen {1:0.00} in Sonntags-, Feiertags- oder Nachtarbeit. Für § 68 Abs 2 EStG bleiben {2:0.00} Std., begünstigt sind davon {3:0.00}.",
                    zuschlag.Ueberstunden, zuschlag.UeberstundenAbsatz1, zuschlag.UeberstundenAbsatz2, zuschlag.UeberstundenAbsatz2Beguenstigt));
                var kv = zuschlag.Modell == null ? null : zuschlag.Modell.Kollektivvertrag;
                // The agreement's night window is mentioned only when it has hours and the
                // agreement pays a night allowance.
                if (zuschlag.NachtKollektivvertrag > decimal.Zero && kv != null && kv.NachtzulageBetrag > decimal.Zero)
                {
                    hinweise.Add(string.Format("• Für die Nachtzulage nach {1} des Kollektivvertrags zählen {0:0.00} Std. zwischen {2:hh\\:mm} und {3:hh\\:mm} Uhr. Das ist ein anderes Fenster als die 19 bis 7 Uhr des § 68 Abs 6 EStG.",
                        zuschlag.NachtKollektivvertrag, kv.ParagrafNachtzulage, kv.NachtzulageVon, kv.NachtzulageBis));
                }
                hinweise.Add("• Das sind Zeiten, keine Beträge. Ob eine Stunde angeordnet war und damit nach " + (kv == null ? "dem Kollektivvertrag" : kv.ParagrafUeberstunden + " des Kollektivvertrags") + " zur Überstunde wird, sagt der Zeitnachweis nicht.");
            }
            if (!string.IsNullOrEmpty(auswertung.Daten.Beschaeftigung))
            {
                hinweise.Add(string.Empty);
                hinweise.Add("Beschäftigung laut Zeitnachweis: " + auswertung.Daten.Beschaeftigung
                    + ". Prüf, ob das Arbeitszeitmodell dazu passt (Teilzeit, All-In).");
            }
            hinweise.Add(string.Empty);
            hinweise.Add("Gelesen aus " + auswertung.Dateiname + ".");
            feldHinweise.Lines = hinweise.ToArray();
            // Puts the caret at the start, so the box opens at the top and nothing is selected.
            feldHinweise.Select(0, 0);
        }

        /// <summary>Geänderte Zeiten rechnen die Ersatzruhe sofort neu.</summary>
        private void ZeitenGeaendert(object sender, DataGridViewCellEventArgs e)
        {
            // Ignored while the grid is being filled and for header cells.
            if (baueGeradeAuf || gezeigte == null || e.RowIndex < 0)
            {
                return;
            }
            DataGridViewRow reihe = gitterZeiten.Rows[e.RowIndex];
            var zeilenDaten = reihe.Tag as Zeitzeile;
            if (zeilenDaten == null)
            {
                return;
            }
            try
            {
                // Von, Bis and Pause are parsed before anything is written, so a format error in
                // one of them leaves the row's data as it was.
                TimeSpan? von = Uhrzeit(reihe, spalteVon);
                TimeSpan? bis = Uhrzeit(reihe, spalteBis);
                decimal pause = Zahl(reihe, spaltePause);
                // Die Blöcke einer Tagesverteilung gelten für die Zeile, wie sie der Nachweis liest. Ändern sich Zeit
                // oder Pause, fallen sie weg, sonst bliebe die alte Verteilung stehen. Die Beschreibung geht sie nichts an.
                if (von != zeilenDaten.Von || bis != zeilenDaten.Bis || pause != zeilenDaten.PauseStunden)
                {
                    zeilenDaten.Bloecke.Clear();
                }
                zeilenDaten.Beschreibung = ZellText(reihe, spalteBeschreibung);
                zeilenDaten.Von = von;
                zeilenDaten.Bis = bis;
                zeilenDaten.PauseStunden = pause;
                zeilenDaten.StundenLautNachweis = Zahl(reihe, spalteStunden);
            }
            catch (FormatException f)
            {
                MessageBox.Show(this, f.Message, "Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The sum column in the employee list and the cross-month data both depend on this
            // result, so the list is rebuilt and the selection re-applied. That runs once the grid
            // has finished the edit, and no grid moves another's cell while they are rebuilt.
            var auswertung = gezeigte;
            // Runs the recalculation later through the message loop rather than inside the
            // CellValueChanged handler.
            BeginInvoke((Action)delegate
            {
                zieheMit = true;
                try
                {
                    auswertung.Ergebnis = rechner.Rechne(auswertung.Daten, auswertung.Akte.ModellAm);
                    DeckungenZusammenstellen();
                    ErgebnisZeigen(auswertung);
                    MitarbeiterlisteAufbauen();
                    Auswahl(auswertung);
                }
                finally
                {
                    zieheMit = false;
                }
            });
        }

        /// <summary>
        /// Cell text trimmed; a null cell value gives an empty string.
        /// </summary>
        private static string ZellText(DataGridViewRow reihe, DataGridViewColumn spalte)
        {
            object wert = reihe.Cells[spalte.Index].Value;
            return wert == null ? string.Empty : wert.ToString().Trim();
        }

        private static TimeSpan? Uhrzeit(DataGridViewRow reihe, DataGridViewColumn spalte)
        {
            // An empty cell means "no time" and returns null rather than midnight.
            string text = ZellText(reihe, spalte);
            if (text.Length == 0)
            {
                return null;
            }
            TimeSpan wert;
            // A dot is read as a colon, so "7.30" becomes 07:30; the invariant culture keeps the
            // colon format independent of the user's settings. A bare number such as "16" parses
            // as days and is no time of day.
            if (!TimeSpan.TryParse(text.Replace('.', ':'), CultureInfo.InvariantCulture, out wert) || wert < TimeSpan.Zero || wert.Days > 0)
            {
                throw new FormatException(string.Format("In der Spalte \"{0}\" steht \"{1}\". Trag die Uhrzeit als 07:30 ein.", spalte.HeaderText, text));
            }
            return wert;
        }

        /// <summary>
        /// Parses hours in the current culture, so a German setting reads "0,50" as half an hour.
        /// An empty cell counts as zero; NumberStyles.Number also accepts a leading minus sign.
        /// </summary>
        private static decimal Zahl(DataGridViewRow reihe, DataGridViewColumn spalte)
        {
            string text = ZellText(reihe, spalte);
            if (text.Length == 0)
            {
                return 0m;
            }
            decimal wert;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out wert))
            {
                throw new FormatException(string.Format("In der Spalte \"{0}\" steht \"{1}\". Trag die Stunden als 0,50 ein.", spalte.HeaderText, text));
            }
            return wert;
        }

        /// <summary>
        /// Asks what goes into the report, then shows the print preview at a scaled size of 900 by
        /// 700 centred on the window.
        /// </summary>
        private void KnopfVorschau_Click(object sender, EventArgs e)
        {
            if (!AuswahlFragen(Ausgabeziel.Drucken))
            {
                return;
            }
            // Both the dialog and the document are disposed when the preview closes.
            using (var vorschau = new PrintPreviewDialog())
            using (PrintDocument dokument = DruckVorbereiten())
            {
                vorschau.Document = dokument;
                vorschau.Width = M_Tools.LesehilfeFenster.Mass(this, 900);
                vorschau.Height = M_Tools.LesehilfeFenster.Mass(this, 700);
                vorschau.StartPosition = FormStartPosition.CenterParent;
                Ansicht.FensterMerken(vorschau, "Seitenansicht");
                Seitenansicht.Gestalten(vorschau, this);
                vorschau.ShowDialog(this);
            }
        }

        /// <summary>
        /// Asks what goes into the report, then shows the printer dialog and prints only on OK.
        /// </summary>
        private void KnopfDrucken_Click(object sender, EventArgs e)
        {
            if (!AuswahlFragen(Ausgabeziel.Drucken))
            {
                return;
            }
            using (PrintDocument dokument = DruckVorbereiten())
            using (var dialog = new PrintDialog())
            {
                dialog.Document = dokument;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    dokument.Print();
                }
            }
        }

        /// <summary>PDF der eingelesenen Mitarbeiter speichern: je Mitarbeiter eine Datei oder alle in einer.</summary>
        private void KnopfPdf_Click(object sender, EventArgs e)
        {
            if (!AuswahlFragen(Ausgabeziel.Pdf))
            {
                return;
            }
            // The evaluations come from the scope chosen in the dialog just confirmed.
            List<Auswertung> blaetter = ZuDrucken();
            druckauswahl.Bearbeiter = lizenz.Name;
            string ordner = Directory.Exists(pdfOrdner ?? string.Empty) ? pdfOrdner : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var neu = new List<string>();
            try
            {
                Cursor = Cursors.WaitCursor;
                // Per employee: one folder prompt, then one file per evaluation, each named by
                // PdfName of that single evaluation.
                if (druckauswahl.PdfJeMitarbeiter)
                {
                    string ziel;
                    using (var auswahl = new FolderBrowserDialog { Description = "Ordner für die PDF-Dateien, je Mitarbeiter eine", SelectedPath = ordner })
                    {
                        if (auswahl.ShowDialog(this) != DialogResult.OK)
                        {
                            // A return inside try still runs finally, which restores the cursor.
                            return;
                        }
                        ziel = auswahl.SelectedPath;
                    }
                    foreach (Auswertung blatt in blaetter)
                    {
                        string datei = Path.Combine(ziel, Ausgabe.Dateiname(PdfName(new[] { blatt })) + ".pdf");
                        using (PrintDocument dokument = new Blattdruck(new[] { blatt }, druckauswahl).Erzeuge())
                        {
                            Ausgabe.PdfSchreiben(dokument, datei);
                        }
                        neu.Add(datei);
                    }
                    // The folder is remembered only after every file has been written.
                    pdfOrdner = ziel;
                }
                else
                {
                    string datei;
                    using (var speichern = new SaveFileDialog
                    {
                        Title = "PDF speichern",
                        Filter = "PDF-Datei (*.pdf)|*.pdf",
                        InitialDirectory = ordner,
                        FileName = Ausgabe.Dateiname(PdfName(blaetter)) + ".pdf",
                    })
                    {
                        if (speichern.ShowDialog(this) != DialogResult.OK)
                        {
                            return;
                        }
                        datei = speichern.FileName;
                    }
                    using (PrintDocument dokument = new Blattdruck(blaetter, druckauswahl).Erzeuge())
                    {
                        Ausgabe.PdfSchreiben(dokument, datei);
                    }
                    neu.Add(datei);
                    // Remembers the folder of the chosen file for the next PDF.
                    pdfOrdner = Path.GetDirectoryName(datei);
                }
            }
            catch (Exception f)
            {
                // A failure ends the method before the status message, even if some files were
                // already written.
                MessageBox.Show(this, "Die PDF ließ sich nicht schreiben: " + f.Message, "PDF nicht gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Captured in a local so the click action keeps this target even after later PDFs.
            string linkZiel = neu.Count == 1 ? neu[0] : pdfOrdner;
            Melden(neu.Count == 1 ? "PDF gespeichert: " + Path.GetFileName(neu[0]) : neu.Count + " PDF-Dateien gespeichert in " + Path.GetFileName(pdfOrdner),
                () => Oeffne(linkZiel), (neu.Count == 1 ? "Klick öffnet die PDF: " : "Klick öffnet den Ordner: ") + linkZiel);
        }

        /// <summary>Dateiname der PDF: Programmname, Klient, Monat und, bei einem Blatt, Mitarbeiter.</summary>
        private static string PdfName(IList<Auswertung> blaetter)
        {
            var teile = new List<string> { "TalraRio" };
            var klienten = blaetter.Select(b => b.Ergebnis == null ? null : b.Ergebnis.Klient).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            var monate = blaetter.Select(b => b.Ergebnis == null ? null : b.Ergebnis.MonatText).Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList();
            if (klienten.Count == 1)
            {
                teile.Add(klienten[0]);
            }
            if (blaetter.Count == 1)
            {
                teile.Add(blaetter[0].Mitarbeiter);
            }
            if (monate.Count == 1)
            {
                teile.Add(monate[0]);
            }
            return string.Join(" ", teile);
        }

        /// <summary>
        /// Asks what to include, then puts the report on the clipboard as HTML and as plain text in
        /// one step.
        /// </summary>
        private void KnopfKopieren_Click(object sender, EventArgs e)
        {
            if (!AuswahlFragen(Ausgabeziel.Kopieren))
            {
                return;
            }
            druckauswahl.Bearbeiter = lizenz.Name;
            List<Auswertung> blaetter = ZuDrucken();
            var bericht = new Blattdruck(blaetter, druckauswahl);
            try
            {
                // Both formats come from the same Blattdruck instance built with the current
                // selection.
                Ausgabe.Kopieren(bericht.Html(), bericht.Text());
            }
            catch (System.Runtime.InteropServices.ExternalException f)
            {
                // Die Zwischenablage kann gerade von einem anderen Programm belegt sein.
                MessageBox.Show(this, "Die Zwischenablage ist gerade von einem anderen Programm belegt. Versuch es gleich noch einmal. (" + f.Message + ")",
                    "Nicht kopiert", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Melden(blaetter.Count == 1
                    ? "In der Zwischenablage: der Bericht von " + blaetter[0].Mitarbeiter + ". Mit Strg+V einfügen."
                    : "In der Zwischenablage: " + blaetter.Count + " Berichte. Mit Strg+V einfügen.",
                hinweis: "In Word, Outlook oder einer E-Mail kommen Überschriften und Tabellen mit, in Excel und Editoren der reine Text.");
        }

        /// <summary>Fragt vor jedem Druck, Vorschau oder PDF-Erstellen, was in den Bericht kommt.</summary>
        private bool AuswahlFragen(Ausgabeziel ziel = Ausgabeziel.Drucken)
        {
            // Zum-Druck-Häkchen zu Mitarbeitern, die es nicht mehr gibt, fallen weg.
            zumDrucken.IntersectWith(auswertungen);
            var mitarbeiter = gezeigte == null ? null : gezeigte.Mitarbeiter;
            // The dialog works on a copy, so cancelling leaves druckauswahl untouched; it is also
            // told the shown name and the ticked and total counts.
            using (var frage = new DruckFenster(druckauswahl.Kopie(), mitarbeiter, zumDrucken.Count, auswertungen.Count, ziel))
            {
                if (frage.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                druckauswahl = frage.Auswahl;
            }
            var fehlend = ZuDrucken()
                .Where(a => a.Akte != null && a.Akte.FehlendeZuordnung != null)
                .Select(a => a.Mitarbeiter + ": " + a.Akte.FehlendeZuordnung + " fehlt")
                .Distinct()
                .ToList();
            if (fehlend.Count == 0)
            {
                return true;
            }
            // With 18 missing, 15 lines are listed followed by "und 3 weitere".
            MessageBox.Show(this, "Diesen Mitarbeitern fehlt noch etwas, deshalb drucke ich nicht:" + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, fehlend.Take(15)) + (fehlend.Count > 15 ? Environment.NewLine + "und " + (fehlend.Count - 15) + " weitere" : string.Empty)
                + Environment.NewLine + Environment.NewLine
                + "Ordne es unter „Mitarbeiter …“ zu, dann geht es.", "Zuordnung fehlt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>Die in den Bericht kommenden Mitarbeiter, je nach Fragen-Auswahl.</summary>
        private List<Auswertung> ZuDrucken()
        {
            IEnumerable<Auswertung> blaetter;
            switch (druckauswahl.Umfang)
            {
                case Druckumfang.Gewaehlter:
                    // Scope "selected" with nothing shown falls back to all evaluations.
                    blaetter = gezeigte == null ? auswertungen : auswertungen.Where(a => a == gezeigte);
                    break;
                case Druckumfang.Angehakte:
                    blaetter = auswertungen.Where(a => zumDrucken.Contains(a));
                    break;
                default:
                    blaetter = auswertungen;
                    break;
            }
            return blaetter.OrderBy(a => a.Mitarbeiter, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Seitenaufteilung fuer die Vorschau und den Druck aufbauen, mit der Auswahl aus dem Fragefenster.</summary>
        private PrintDocument DruckVorbereiten()
        {
            druckauswahl.Bearbeiter = lizenz.Name;
            return new Blattdruck(ZuDrucken(), druckauswahl).Erzeuge();
        }

        /// <summary>Der Haken in der Druck-Spalte wird sofort übernommen, nicht erst beim Verlassen der Zelle.</summary>
        private void MitarbeiterHakenSofort(object sender, EventArgs e)
        {
            // Only the tick column is committed at once; edits in other columns are not affected.
            if (gitterMitarbeiter.IsCurrentCellDirty && gitterMitarbeiter.CurrentCell != null && gitterMitarbeiter.CurrentCell.ColumnIndex == 0)
            {
                gitterMitarbeiter.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Mirrors a tick in the first column into zumDrucken and updates that cell's tooltip.
        /// Ticks set while the list is rebuilt are ignored, because rebuilding takes them from
        /// zumDrucken.
        /// </summary>
        private void MitarbeiterHakenGeaendert(object sender, DataGridViewCellEventArgs e)
        {
            if (baueGeradeAuf || e.RowIndex < 0 || e.ColumnIndex != 0)
            {
                return;
            }
            var reihe = gitterMitarbeiter.Rows[e.RowIndex];
            var auswertung = reihe.Tag as Auswertung;
            if (auswertung == null)
            {
                return;
            }
            // Only the value true adds; false or null removes.
            if (Equals(reihe.Cells[0].Value, true))
            {
                zumDrucken.Add(auswertung);
            }
            else
            {
                zumDrucken.Remove(auswertung);
            }
            reihe.Cells[0].ToolTipText = zumDrucken.Contains(auswertung)
                ? auswertung.Mitarbeiter + " wird mitgedruckt, wenn du „angehakte Mitarbeiter“ wählst. Klick nimmt den Haken weg."
                : "Haken setzen, damit " + auswertung.Mitarbeiter + " mit den angehakten Mitarbeitern gedruckt wird.";
        }

        /// <summary>Ein Klick auf den Spaltenkopf „Druck“ setzt oder nimmt alle Haken.</summary>
        private void MitarbeiterKopfGeklickt(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex != 0 || gitterMitarbeiter.Rows.Count == 0)
            {
                return;
            }
            // Ends a pending checkbox edit first, so its value is already in zumDrucken when the
            // state of all is checked.
            gitterMitarbeiter.EndEdit();
            bool alle = auswertungen.All(a => zumDrucken.Contains(a));
            zumDrucken.Clear();
            if (!alle)
            {
                zumDrucken.UnionWith(auswertungen);
            }
            var gewaehlt = gezeigte;
            // The list is rebuilt to show the new ticks and the shown evaluation reselected.
            MitarbeiterlisteAufbauen();
            if (gewaehlt != null)
            {
                Auswahl(gewaehlt);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container and with it the tooltip component.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        ///     Erforderliche Methode für die Designerunterstützung.
        ///     Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            hinweise = new ToolTip(components);
            gliederung = new TableLayoutPanel();
            schriftZweck = new Label();
            kopfbereich = new Panel();
            knopfOeffnen = new Button();
            knopfLeeren = new Button();
            knopfModell = new Button();
            knopfMonat = new Button();
            schriftKlient = new Label();
            schriftMonat = new Label();
            teiler = new SplitContainer();
            teilerLinks = new SplitContainer();
            teilerRechts = new SplitContainer();
            teilerHinweise = new SplitContainer();
            schriftMitarbeiterliste = new Label();
            gitterMitarbeiter = new DataGridView();
            schriftZeiten = new Label();
            gitterZeiten = new DataGridView();
            spalteDatum = new DataGridViewTextBoxColumn();
            spalteTag = new DataGridViewTextBoxColumn();
            spalteBeschreibung = new DataGridViewTextBoxColumn();
            spalteVon = new DataGridViewTextBoxColumn();
            spalteBis = new DataGridViewTextBoxColumn();
            spaltePause = new DataGridViewTextBoxColumn();
            spalteStunden = new DataGridViewTextBoxColumn();
            schriftErgebnis = new Label();
            gitterErgebnis = new DataGridView();
            schriftZuschlag = new Label();
            gitterZuschlag = new DataGridView();
            schriftHinweise = new Label();
            feldHinweise = new TextBox();
            fussbereich = new Panel();
            schriftSumme = new Label();
            knopfVorschau = new Button();
            knopfDrucken = new Button();
            knopfPdf = new Button();
            knopfKopieren = new Button();
            ((System.ComponentModel.ISupportInitialize)(teiler)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(teilerLinks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(teilerRechts)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(teilerHinweise)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gitterMitarbeiter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gitterZeiten)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gitterErgebnis)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gitterZuschlag)).BeginInit();
            gliederung.SuspendLayout();
            kopfbereich.SuspendLayout();
            teiler.Panel1.SuspendLayout();
            teiler.Panel2.SuspendLayout();
            teiler.SuspendLayout();
            teilerLinks.Panel1.SuspendLayout();
            teilerLinks.Panel2.SuspendLayout();
            teilerLinks.SuspendLayout();
            teilerRechts.Panel1.SuspendLayout();
            teilerRechts.Panel2.SuspendLayout();
            teilerRechts.SuspendLayout();
            teilerHinweise.Panel1.SuspendLayout();
            teilerHinweise.Panel2.SuspendLayout();
            teilerHinweise.SuspendLayout();
            fussbereich.SuspendLayout();
            SuspendLayout();
            // 
            // gliederung
            // 
            gliederung.ColumnCount = 1;
            gliederung.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            gliederung.Dock = DockStyle.Fill;
            gliederung.Name = "gliederung";
            gliederung.Padding = new Padding(12);
            gliederung.RowCount = 4;
            gliederung.RowStyles.Add(new RowStyle());
            gliederung.RowStyles.Add(new RowStyle());
            gliederung.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            gliederung.RowStyles.Add(new RowStyle());
            gliederung.TabIndex = 0;
            gliederung.Controls.Add(schriftZweck, 0, 0);
            gliederung.Controls.Add(kopfbereich, 0, 1);
            gliederung.Controls.Add(teiler, 0, 2);
            gliederung.Controls.Add(fussbereich, 0, 3);
            // 
            // schriftZweck
            // 
            schriftZweck.AutoSize = true;
            schriftZweck.Dock = DockStyle.Fill;
            schriftZweck.Name = "schriftZweck";
            schriftZweck.Padding = new Padding(2, 0, 2, 8);
            schriftZweck.TabIndex = 0;
            schriftZweck.Text = "Lies die Zeitnachweise der Mitarbeiter ein oder tipp handschriftliche Zeitaufzeichnungen ein. Ich rechne sofort Ersatzruhe, Ruhezeiten, Zuschlagszeiten und Überstunden und bereite alles für den Klienten und die Personalverrechnung auf.";
            // 
            // kopfbereich
            // 
            kopfbereich.AutoSize = true;
            kopfbereich.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            kopfbereich.Dock = DockStyle.Fill;
            kopfbereich.Name = "kopfbereich";
            kopfbereich.Size = new Size(1070, 70);
            kopfbereich.TabIndex = 1;
            kopfbereich.Controls.Add(knopfOeffnen);
            kopfbereich.Controls.Add(knopfLeeren);
            kopfbereich.Controls.Add(knopfModell);
            kopfbereich.Controls.Add(knopfMonat);
            kopfbereich.Controls.Add(schriftKlient);
            kopfbereich.Controls.Add(schriftMonat);
            // 
            // knopfOeffnen
            // 
            knopfOeffnen.AutoSize = true;
            knopfOeffnen.Location = new Point(3, 3);
            knopfOeffnen.Name = "knopfOeffnen";
            knopfOeffnen.Size = new Size(210, 32);
            knopfOeffnen.TabIndex = 0;
            knopfOeffnen.Text = "Zeitnachweise einlesen ...";
            knopfOeffnen.UseVisualStyleBackColor = true;
            knopfOeffnen.Click += KnopfOeffnen_Click;
            // 
            // knopfLeeren
            // 
            knopfLeeren.AutoSize = true;
            knopfLeeren.Enabled = false;
            knopfLeeren.Location = new Point(225, 3);
            knopfLeeren.Name = "knopfLeeren";
            knopfLeeren.Size = new Size(120, 32);
            knopfLeeren.TabIndex = 1;
            knopfLeeren.Text = "Liste leeren";
            knopfLeeren.UseVisualStyleBackColor = true;
            knopfLeeren.Click += KnopfLeeren_Click;
            // 
            // knopfModell
            // 
            knopfModell.AutoSize = true;
            knopfModell.Location = new Point(357, 3);
            knopfModell.Name = "knopfModell";
            knopfModell.Size = new Size(200, 32);
            knopfModell.TabIndex = 2;
            knopfModell.Text = "Mitarbeiter ...";
            knopfModell.UseVisualStyleBackColor = true;
            knopfModell.Click += KnopfModell_Click;
            // 
            // knopfMonat
            // 
            knopfMonat.AutoSize = true;
            knopfMonat.Enabled = false;
            knopfMonat.Name = "knopfMonat";
            knopfMonat.Size = new Size(200, 32);
            knopfMonat.TabIndex = 3;
            knopfMonat.Text = "Monatsangaben ...";
            knopfMonat.UseVisualStyleBackColor = true;
            knopfMonat.Click += KnopfMonat_Click;
            // 
            // schriftKlient
            // 
            schriftKlient.AutoSize = true;
            schriftKlient.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold);
            schriftKlient.Location = new Point(575, 5);
            schriftKlient.Name = "schriftKlient";
            schriftKlient.Size = new Size(300, 17);
            schriftKlient.TabIndex = 2;
            schriftKlient.Text = "Klient:";
            // 
            // schriftMonat
            // 
            schriftMonat.AutoSize = true;
            schriftMonat.Location = new Point(575, 26);
            schriftMonat.Name = "schriftMonat";
            schriftMonat.Size = new Size(300, 15);
            schriftMonat.TabIndex = 3;
            schriftMonat.Text = "Monat:";
            // 
            // teiler
            // 
            teiler.Dock = DockStyle.Fill;
            teiler.Name = "teiler";
            teiler.Orientation = Orientation.Vertical;
            teiler.Size = new Size(1070, 520);
            teiler.SplitterDistance = 620;
            teiler.TabIndex = 2;
            teiler.Panel1.Controls.Add(teilerLinks);
            teiler.Panel2.Controls.Add(teilerRechts);
            // 
            // teilerRechts
            // 
            teilerRechts.Dock = DockStyle.Fill;
            teilerRechts.Name = "teilerRechts";
            teilerRechts.Orientation = Orientation.Horizontal;
            teilerRechts.SplitterDistance = 300;
            teilerRechts.SplitterWidth = 6;
            teilerRechts.Panel1MinSize = 90;
            teilerRechts.Panel2MinSize = 70;
            teilerRechts.TabIndex = 1;
            teilerRechts.Panel1.Controls.Add(gitterErgebnis);
            teilerRechts.Panel1.Controls.Add(schriftErgebnis);
            teilerRechts.Panel2.Controls.Add(teilerHinweise);
            // 
            // teilerHinweise
            // 
            teilerHinweise.Dock = DockStyle.Fill;
            teilerHinweise.Name = "teilerHinweise";
            teilerHinweise.Orientation = Orientation.Horizontal;
            teilerHinweise.SplitterDistance = 220;
            teilerHinweise.SplitterWidth = 6;
            teilerHinweise.Panel1MinSize = 90;
            teilerHinweise.Panel2MinSize = 70;
            teilerHinweise.TabIndex = 1;
            teilerHinweise.Panel1.Controls.Add(gitterZuschlag);
            teilerHinweise.Panel1.Controls.Add(schriftZuschlag);
            teilerHinweise.Panel2.Controls.Add(feldHinweise);
            teilerHinweise.Panel2.Controls.Add(schriftHinweise);
            // 
            // schriftZuschlag
            // 
            schriftZuschlag.AutoSize = true;
            schriftZuschlag.Dock = DockStyle.Top;
            schriftZuschlag.Name = "schriftZuschlag";
            schriftZuschlag.Padding = new Padding(2, 0, 2, 5);
            schriftZuschlag.TabIndex = 0;
            schriftZuschlag.Text = "Zeiten für die Zuschläge nach § 68 EStG";
            // 
            // gitterZuschlag
            // 
            gitterZuschlag.AllowUserToAddRows = false;
            gitterZuschlag.AllowUserToDeleteRows = false;
            gitterZuschlag.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitterZuschlag.BackgroundColor = SystemColors.Window;
            gitterZuschlag.BorderStyle = BorderStyle.None;
            gitterZuschlag.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gitterZuschlag.Dock = DockStyle.Fill;
            gitterZuschlag.Name = "gitterZuschlag";
            gitterZuschlag.ReadOnly = true;
            gitterZuschlag.RowHeadersVisible = false;
            gitterZuschlag.TabIndex = 1;
            gitterZuschlag.Columns.Add("zuschlagDatum", "Datum");
            gitterZuschlag.Columns.Add("zuschlagTag", "Tag");
            gitterZuschlag.Columns.Add("zuschlagGearbeitet", "gearbeitet");
            gitterZuschlag.Columns.Add("zuschlagSoll", "Sollzeit");
            gitterZuschlag.Columns.Add("zuschlagSonntag", "Sonntag");
            gitterZuschlag.Columns.Add("zuschlagFeiertag", "Feiertag");
            gitterZuschlag.Columns.Add("zuschlagNacht", "Nacht 19-7");
            gitterZuschlag.Columns.Add("zuschlagNachtKv", "Nacht 22-6");
            gitterZuschlag.Columns.Add("zuschlagUeber", "Überstunden");
            gitterZuschlag.Columns[0].FillWeight = 90F;
            gitterZuschlag.Columns[1].FillWeight = 50F;
            gitterZuschlag.Columns[6].FillWeight = 85F;
            gitterZuschlag.Columns[7].FillWeight = 85F;
            gitterZuschlag.Columns[8].FillWeight = 95F;
            for (int i = 2; i < gitterZuschlag.Columns.Count; i++)
            {
                gitterZuschlag.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            gitterZuschlag.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gitterZuschlag.MultiSelect = false;
            gitterZuschlag.SelectionChanged += ZuschlagAuswahlGeaendert;
            // 
            // teilerLinks
            // 
            teilerLinks.Dock = DockStyle.Fill;
            teilerLinks.Name = "teilerLinks";
            teilerLinks.Orientation = Orientation.Horizontal;
            teilerLinks.SplitterDistance = 170;
            teilerLinks.TabIndex = 0;
            teilerLinks.Panel1.Controls.Add(gitterMitarbeiter);
            teilerLinks.Panel1.Controls.Add(schriftMitarbeiterliste);
            teilerLinks.Panel2.Controls.Add(gitterZeiten);
            teilerLinks.Panel2.Controls.Add(schriftZeiten);
            // 
            // schriftMitarbeiterliste
            // 
            schriftMitarbeiterliste.AutoSize = true;
            schriftMitarbeiterliste.Dock = DockStyle.Top;
            schriftMitarbeiterliste.Name = "schriftMitarbeiterliste";
            schriftMitarbeiterliste.Padding = new Padding(2, 0, 2, 5);
            schriftMitarbeiterliste.TabIndex = 0;
            schriftMitarbeiterliste.Text = "Eingelesene Mitarbeiter";
            // 
            // gitterMitarbeiter
            // 
            gitterMitarbeiter.AllowUserToAddRows = false;
            gitterMitarbeiter.AllowUserToDeleteRows = false;
            gitterMitarbeiter.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitterMitarbeiter.BackgroundColor = SystemColors.Window;
            gitterMitarbeiter.BorderStyle = BorderStyle.None;
            gitterMitarbeiter.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gitterMitarbeiter.Dock = DockStyle.Fill;
            gitterMitarbeiter.MultiSelect = false;
            gitterMitarbeiter.Name = "gitterMitarbeiter";
            gitterMitarbeiter.RowHeadersVisible = false;
            gitterMitarbeiter.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gitterMitarbeiter.TabIndex = 1;
            gitterMitarbeiter.ReadOnly = false;
            gitterMitarbeiter.Columns.Add(new DataGridViewCheckBoxColumn { Name = "mitarbeiterDrucken", HeaderText = "Druck", FillWeight = 32F, ToolTipText = "Haken setzen, wer gedruckt werden soll. Klick auf den Spaltenkopf setzt oder nimmt alle Haken." });
            gitterMitarbeiter.Columns.Add("mitarbeiterName", "Mitarbeiter");
            gitterMitarbeiter.Columns.Add("mitarbeiterNummer", "Personalnummer");
            gitterMitarbeiter.Columns.Add("mitarbeiterStunden", "Ersatzruhe");
            gitterMitarbeiter.Columns.Add("mitarbeiterModell", "Arbeitszeitmodell");
            gitterMitarbeiter.Columns.Add("mitarbeiterWarnung", "Hinweis");
            for (int i = 1; i < gitterMitarbeiter.Columns.Count; i++)
            {
                gitterMitarbeiter.Columns[i].ReadOnly = true;
            }
            gitterMitarbeiter.Columns[2].FillWeight = 70F;
            gitterMitarbeiter.Columns[3].FillWeight = 55F;
            gitterMitarbeiter.Columns[4].FillWeight = 160F;
            gitterMitarbeiter.Columns[5].FillWeight = 45F;
            gitterMitarbeiter.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Der Haken wird sofort übernommen, damit CellValueChanged gleich beim Klick auslöst.
            gitterMitarbeiter.CurrentCellDirtyStateChanged += MitarbeiterHakenSofort;
            gitterMitarbeiter.CellValueChanged += MitarbeiterHakenGeaendert;
            gitterMitarbeiter.ColumnHeaderMouseClick += MitarbeiterKopfGeklickt;
            gitterMitarbeiter.CellDoubleClick += MitarbeiterDoppelklick;
            gitterMitarbeiter.SelectionChanged += MitarbeiterGewaehlt;
            // 
            // schriftZeiten
            // 
            schriftZeiten.AutoSize = true;
            schriftZeiten.Dock = DockStyle.Top;
            schriftZeiten.Name = "schriftZeiten";
            schriftZeiten.Padding = new Padding(2, 6, 2, 5);
            schriftZeiten.TabIndex = 0;
            schriftZeiten.Text = "Gelesene Zeiten zur Kontrolle. Eine Änderung rechnet sofort neu.";
            // 
            // gitterZeiten
            // 
            gitterZeiten.AllowUserToAddRows = false;
            gitterZeiten.AllowUserToDeleteRows = false;
            gitterZeiten.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitterZeiten.BackgroundColor = SystemColors.Window;
            gitterZeiten.BorderStyle = BorderStyle.None;
            gitterZeiten.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gitterZeiten.Dock = DockStyle.Fill;
            gitterZeiten.Name = "gitterZeiten";
            gitterZeiten.RowHeadersVisible = false;
            gitterZeiten.TabIndex = 1;
            gitterZeiten.Columns.AddRange(new DataGridViewColumn[] { spalteDatum, spalteTag, spalteBeschreibung, spalteVon, spalteBis, spaltePause, spalteStunden });
            gitterZeiten.CellValueChanged += ZeitenGeaendert;
            gitterZeiten.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gitterZeiten.MultiSelect = false;
            gitterZeiten.SelectionChanged += ZeitenAuswahlGeaendert;
            // 
            // spalteDatum
            // 
            spalteDatum.HeaderText = "Datum";
            spalteDatum.Name = "spalteDatum";
            spalteDatum.ReadOnly = true;
            spalteDatum.FillWeight = 85F;
            spalteDatum.ToolTipText = "Tag aus dem Zeitnachweis.";
            // 
            // spalteTag
            // 
            spalteTag.HeaderText = "Tag";
            spalteTag.Name = "spalteTag";
            spalteTag.ReadOnly = true;
            spalteTag.FillWeight = 45F;
            spalteTag.ToolTipText = "Wochentag. Samstag, Sonntag und Feiertage sind hell hinterlegt.";
            // 
            // spalteBeschreibung
            // 
            spalteBeschreibung.HeaderText = "Beschreibung";
            spalteBeschreibung.Name = "spalteBeschreibung";
            spalteBeschreibung.FillWeight = 150F;
            spalteBeschreibung.ToolTipText = "Text aus der Spalte \"Beschreibung zum Tag\", zum Beispiel mobile Arbeit, Wegezeit oder Urlaub.";
            // 
            // spalteVon
            // 
            spalteVon.HeaderText = "von";
            spalteVon.Name = "spalteVon";
            spalteVon.FillWeight = 55F;
            spalteVon.ToolTipText = "Beginn laut Zeitnachweis. Am Montag bestimmt dieser Wert, wann die Arbeitswoche beginnt.";
            // 
            // spalteBis
            // 
            spalteBis.HeaderText = "bis";
            spalteBis.Name = "spalteBis";
            spalteBis.FillWeight = 55F;
            spalteBis.ToolTipText = "Ende laut Zeitnachweis. Arbeit über Mitternacht wird richtig weitergerechnet.";
            // 
            // spaltePause
            // 
            spaltePause.HeaderText = "Pause";
            spaltePause.Name = "spaltePause";
            spaltePause.FillWeight = 55F;
            spaltePause.ToolTipText = "Pause in Stunden. Sie wird nach sechs Stunden Arbeit abgezogen.";
            // 
            // spalteStunden
            // 
            spalteStunden.HeaderText = "Std.";
            spalteStunden.Name = "spalteStunden";
            spalteStunden.FillWeight = 55F;
            spalteStunden.ToolTipText = "Spalte \"Std.\" des Zeitnachweises. 0,00 heißt, dass an diesem Tag nicht gearbeitet wurde.";
            // 
            // schriftErgebnis
            // 
            schriftErgebnis.AutoSize = true;
            schriftErgebnis.Dock = DockStyle.Top;
            schriftErgebnis.Name = "schriftErgebnis";
            schriftErgebnis.Padding = new Padding(2, 0, 2, 5);
            schriftErgebnis.TabIndex = 0;
            schriftErgebnis.Text = "Ersatzruhe des gewählten Mitarbeiters";
            // 
            // gitterErgebnis
            // 
            gitterErgebnis.AllowUserToAddRows = false;
            gitterErgebnis.AllowUserToDeleteRows = false;
            gitterErgebnis.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitterErgebnis.BackgroundColor = SystemColors.Window;
            gitterErgebnis.BorderStyle = BorderStyle.None;
            gitterErgebnis.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gitterErgebnis.Dock = DockStyle.Fill;
            gitterErgebnis.Name = "gitterErgebnis";
            gitterErgebnis.ReadOnly = true;
            gitterErgebnis.RowHeadersVisible = false;
            gitterErgebnis.TabIndex = 1;
            gitterErgebnis.Columns.Add("ergebnisDatum", "Datum");
            gitterErgebnis.Columns.Add("ergebnisTag", "Tag");
            gitterErgebnis.Columns.Add("ergebnisZeit", "gearbeitet");
            gitterErgebnis.Columns.Add("ergebnisStunden", "Ersatzruhe");
            gitterErgebnis.Columns.Add("ergebnisAnmerkung", "Anmerkung");
            gitterErgebnis.Columns[1].FillWeight = 80F;
            gitterErgebnis.Columns[4].FillWeight = 70F;
            gitterErgebnis.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            gitterErgebnis.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gitterErgebnis.MultiSelect = false;
            gitterErgebnis.SelectionChanged += ErgebnisAuswahlGeaendert;
            // 
            // schriftHinweise
            // 
            schriftHinweise.AutoSize = true;
            schriftHinweise.Dock = DockStyle.Top;
            schriftHinweise.Name = "schriftHinweise";
            schriftHinweise.Padding = new Padding(2, 0, 2, 5);
            schriftHinweise.TabIndex = 2;
            schriftHinweise.Text = "Hinweise";
            // 
            // feldHinweise
            // 
            feldHinweise.BackColor = SystemColors.Window;
            feldHinweise.BorderStyle = BorderStyle.FixedSingle;
            feldHinweise.Dock = DockStyle.Fill;
            feldHinweise.Multiline = true;
            feldHinweise.WordWrap = true;
            feldHinweise.Name = "feldHinweise";
            feldHinweise.ReadOnly = true;
            feldHinweise.ScrollBars = ScrollBars.Vertical;
            feldHinweise.TabIndex = 3;
            // 
            // fussbereich
            // 
            fussbereich.AutoSize = true;
            fussbereich.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fussbereich.Dock = DockStyle.Fill;
            fussbereich.Name = "fussbereich";
            fussbereich.Size = new Size(1070, 40);
            fussbereich.TabIndex = 3;
            fussbereich.Controls.Add(schriftSumme);
            fussbereich.Controls.Add(knopfVorschau);
            fussbereich.Controls.Add(knopfKopieren);
            fussbereich.Controls.Add(knopfPdf);
            fussbereich.Controls.Add(knopfDrucken);
            // 
            // schriftSumme
            // 
            schriftSumme.AutoSize = true;
            schriftSumme.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            schriftSumme.Location = new Point(3, 10);
            schriftSumme.Name = "schriftSumme";
            schriftSumme.Size = new Size(300, 19);
            schriftSumme.TabIndex = 0;
            schriftSumme.Text = "Ersatzruhe gesamt: 0,00 Std.";
            // 
            // knopfVorschau
            // 
            knopfVorschau.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            knopfVorschau.AutoSize = true;
            knopfVorschau.Enabled = false;
            knopfVorschau.Location = new Point(820, 3);
            knopfVorschau.Name = "knopfVorschau";
            knopfVorschau.Size = new Size(130, 32);
            knopfVorschau.TabIndex = 1;
            knopfVorschau.Text = "Seitenansicht";
            knopfVorschau.UseVisualStyleBackColor = true;
            knopfVorschau.Click += KnopfVorschau_Click;
            // 
            // knopfDrucken
            // 
            knopfDrucken.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            knopfDrucken.AutoSize = true;
            knopfDrucken.Enabled = false;
            knopfDrucken.Location = new Point(960, 3);
            knopfDrucken.Name = "knopfDrucken";
            knopfDrucken.Size = new Size(110, 32);
            knopfDrucken.TabIndex = 2;
            knopfDrucken.Text = "Drucken";
            knopfDrucken.UseVisualStyleBackColor = true;
            knopfDrucken.Click += KnopfDrucken_Click;
            // 
            // knopfPdf
            // 
            knopfPdf.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            knopfPdf.Enabled = false;
            knopfPdf.Name = "knopfPdf";
            knopfPdf.Size = new Size(130, 32);
            knopfPdf.TabIndex = 3;
            knopfPdf.Text = "PDF speichern";
            knopfPdf.Click += KnopfPdf_Click;
            // 
            // knopfKopieren
            // 
            knopfKopieren.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            knopfKopieren.Enabled = false;
            knopfKopieren.Name = "knopfKopieren";
            knopfKopieren.Size = new Size(110, 32);
            knopfKopieren.TabIndex = 4;
            knopfKopieren.Text = "Kopieren";
            knopfKopieren.Click += KnopfKopieren_Click;
            // 
            // hinweise
            // 
            hinweise.AutoPopDelay = 20000;
            hinweise.SetToolTip(schriftZweck, "Ersatzruhe steht für Arbeit in der wöchentlichen Ruhezeit zu, aber nur für die letzten 36 Std. vor dem Arbeitsbeginn am Montag. Tägliche Ruhezeit, Zuschlagszeiten und Überstunden rechnet das Programm nach dem Arbeitszeitmodell und dem Kollektivvertrag des Mitarbeiters.");
            hinweise.SetToolTip(knopfOeffnen, "Wähl die PDF-Zeitnachweise aus. Du kannst mehrere auf einmal nehmen oder sie ins Fenster ziehen.");
            hinweise.SetToolTip(knopfModell, "Die Mitarbeiter eines Klienten: anlegen, bearbeiten, entfernen und ihr Arbeitszeitmodell zuordnen, auch mehrere auf einmal. Einen einzelnen Mitarbeiter öffnest du auch mit Doppelklick in der Liste.");
            hinweise.SetToolTip(knopfMonat, "Angaben zum gewählten Monat, die in keinem Zeitnachweis stehen: wie viele Gutstunden der Mitarbeiter auf Wunsch ausbezahlt bekommt. Sie stehen in der Aufstellung für die Personalverrechnung.");
            hinweise.SetToolTip(knopfLeeren, "Entfernt alle eingelesenen Zeitnachweise aus der Liste. Die Dateien selbst bleiben unberührt.");
            hinweise.SetToolTip(schriftKlient, "Der Klient der eingelesenen Zeitnachweise: so wie er im Zeitnachweis steht oder wie du ihn beim Einlesen gewählt hast. Namen änderst du unter „Klienten ...“.");
            hinweise.SetToolTip(schriftMonat, "Der Monat, den die eingelesenen Zeitnachweise betreffen.");
            hinweise.SetToolTip(schriftMitarbeiterliste, "Alle eingelesenen Zeitnachweise. Klick einen Mitarbeiter an, dann siehst du rechts sein Ergebnis.");
            hinweise.SetToolTip(gitterMitarbeiter, "Ein Zeitnachweis je Zeile, mit der Summe der Ersatzruhe. Rot hinterlegt heißt: beim Lesen war etwas unklar.");
            hinweise.SetToolTip(schriftZeiten, "Was aus dem PDF gelesen wurde. Stimmt eine Zeile nicht, kannst du sie hier ausbessern.");
            hinweise.SetToolTip(gitterZeiten, "Die Tageszeilen des Zeitnachweises. Samstag, Sonntag und Feiertage sind hell hinterlegt. Klick eine Zeile an, dann steht rechts derselbe Tag.");
            hinweise.SetToolTip(schriftErgebnis, "Die Tage mit Ersatzruhe. Gelb hinterlegt heißt vorläufig.");
            hinweise.SetToolTip(gitterErgebnis, "Zeig auf ein Datum, dann siehst du, ab wann das 36-Stunden-Fenster zählt.");
            hinweise.SetToolTip(schriftZuschlag, "Die Zeiten, an die § 68 Abs 1 und 2 EStG die Steuerfreiheit von Zuschlägen knüpft. Zeiten, keine Beträge.");
            hinweise.SetToolTip(gitterZuschlag, "Je Arbeitstag die gearbeitete Zeit, die Sollzeit und was davon auf Sonntag, Feiertag und Nacht entfällt. Die letzte Zeile ist die Summe des Monats. Klick eine Zeile an, dann steht links derselbe Tag.");
            hinweise.SetToolTip(teilerRechts, "Zieh die Trennlinie, wenn du die Liste oder die Hinweise größer brauchst.");
            hinweise.SetToolTip(teilerHinweise, "Zieh die Trennlinie, wenn du die Zuschlagszeiten oder die Hinweise größer brauchst.");
            hinweise.SetToolTip(schriftHinweise, "Hinweise zum gewählten Mitarbeiter, etwa zu Feiertagsarbeit.");
            hinweise.SetToolTip(feldHinweise, "Hinweise zum gewählten Mitarbeiter, etwa zu Feiertagsarbeit oder zu unklaren Stellen im PDF.");
            hinweise.SetToolTip(schriftSumme, "Alle Ersatzruhe-Stunden der eingelesenen Zeitnachweise zusammen.");
            hinweise.SetToolTip(knopfVorschau, "Fragt zuerst, was in den Bericht kommt, und zeigt es dann am Bildschirm. Ein Bericht je Mitarbeiter.");
            hinweise.SetToolTip(knopfDrucken, "Fragt zuerst, was in den Bericht kommt, und druckt dann einen Bericht je Mitarbeiter.");
            hinweise.SetToolTip(knopfPdf, "Fragt zuerst, was ins PDF kommt, dann wo es gespeichert wird: eine Datei für alle oder je Mitarbeiter eine. Zum Mailen oder Ablegen.");
            hinweise.SetToolTip(knopfKopieren, "Fragt zuerst, was mitkommt, und legt es in die Zwischenablage. In Word, Outlook oder einer E-Mail fügst du es mit Strg+V ein, mit Überschriften und Tabellen.");
            // 
            // HauptFenster
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1150, 720);
            Controls.Add(gliederung);
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(940, 640);
            Name = "HauptFenster";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TalraRio";
            teiler.Panel1.ResumeLayout(false);
            teiler.Panel2.ResumeLayout(false);
            teiler.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(teiler)).EndInit();
            teiler.ResumeLayout(false);
            teilerLinks.Panel1.ResumeLayout(false);
            teilerLinks.Panel1.PerformLayout();
            teilerLinks.Panel2.ResumeLayout(false);
            teilerLinks.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(teilerLinks)).EndInit();
            teilerLinks.ResumeLayout(false);
            teilerRechts.Panel1.ResumeLayout(false);
            teilerRechts.Panel1.PerformLayout();
            teilerRechts.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(teilerRechts)).EndInit();
            teilerRechts.ResumeLayout(false);
            teilerHinweise.Panel1.ResumeLayout(false);
            teilerHinweise.Panel1.PerformLayout();
            teilerHinweise.Panel2.ResumeLayout(false);
            teilerHinweise.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(teilerHinweise)).EndInit();
            teilerHinweise.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(gitterMitarbeiter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gitterZeiten)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gitterErgebnis)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gitterZuschlag)).EndInit();
            kopfbereich.ResumeLayout(false);
            kopfbereich.PerformLayout();
            fussbereich.ResumeLayout(false);
            fussbereich.PerformLayout();
            gliederung.ResumeLayout(false);
            gliederung.PerformLayout();
            ResumeLayout(false);
        }

        #region Lizenz, Leiste und Hilfe

        /// <summary>
        /// Sets the title, builds the gear menu and the status bar with links, message and license
        /// labels, and hooks F1 to the help page.
        /// </summary>
        private void LizenzUndLeisteEinrichten()
        {
            TitelSetzen();

            // Weitere is a delegate rather than a list; the text of the password entry reads
            // speicher.MitKennwort at the moment the delegate runs.
            var optionen = new M_Tools.Zahnradoptionen
            {
                Hilfe = (s, e) => HilfeOeffnen(),
                Weitere = () => new ToolStripItem[]
                {
                    M_Tools.Knopfstil.Menuepunkt("Klienten …", "building", "Klienten anlegen, umbenennen und löschen, je Klient mit Ordner, Leseformat oder Lesemuster und seinen Kollektivverträgen.", (s, e) => KlientenVerwalten()),
                    M_Tools.Knopfstil.Menuepunkt("Lesemuster …", "table", "Eigene Lesemuster für Zeitnachweise anderer Zeitsysteme, als PDF, Excel oder CSV: anlegen an einer Beispieldatei, weitergeben als Datei.", (s, e) => LesemusterVerwalten()),
                    M_Tools.Knopfstil.Menuepunkt("Arbeitszeitmodelle …", "document_edit", "Die Sammlung der Arbeitszeitmodelle: anlegen, kopieren, abwandeln, ändern. Von dort auch die Kollektivverträge.", (s, e) => ModelleOeffnen()),
                    M_Tools.Knopfstil.Menuepunkt("Kollektivverträge …", "book", "Die Vorlagen der Kollektivverträge ansehen und ändern, etwa die jährliche Nachtzulage.", (s, e) => KollektivvertraegeOeffnen()),
                    M_Tools.Knopfstil.Menuepunkt("Mitarbeiter …", "people_team", "Die Mitarbeiter eines Klienten anlegen, bearbeiten, entfernen und ihnen ihr Arbeitszeitmodell zuordnen.", (s, e) => MitarbeiterOeffnen()),
                    StundenformatPunkt(),
                    M_Tools.Knopfstil.Menuepunkt(speicher.MitKennwort ? "Kennwort für die Daten ändern …" : "Kennwort für die Daten …", "lock_closed", "Schützt die Arbeitszeitmodelle zusätzlich mit einem Kennwort. Verschlüsselt sind sie immer.", (s, e) => KennwortFestlegen()),
                    M_Tools.Knopfstil.Menuepunkt("Lizenz neu freischalten …", "key", "Nach einem Wechsel der Windows-Anmeldung: mit derselben E-Mail-Adresse neu freischalten, dann gehen die Daten wieder auf.", (s, e) => NeuFreischalten()),
                },
            };
            // The gear is created by M_Tools; KopfAnordnen later gives it its final place.
            zahnrad = M_Tools.Zahnradmenue.Knopf(optionen, null);
            // Square as tall as a button, matching what KopfAnordnen uses.
            zahnrad.Size = new Size(knopfOeffnen.Height, knopfOeffnen.Height);
            zahnrad.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            zahnrad.Location = new Point(kopfbereich.ClientSize.Width - zahnrad.Width - 3, knopfOeffnen.Top);
            hinweise.SetToolTip(zahnrad, "Schriftgröße, Kennwort für die Daten, Lizenz und Hilfe.");
            kopfbereich.Controls.Add(zahnrad);

            var leiste = new StatusStrip { ShowItemToolTips = true, SizingGrip = false, BackColor = Color.White };
            leiste.Items.Add(Link("Hilfe", "Öffnet die Hilfe zu TalraRio im Browser (F1).", HilfeOeffnen));
            leiste.Items.Add(Trenner());
            leiste.Items.Add(Link("werkstatt.example", "Öffnet werkstatt.example im Browser.", () => Oeffne(Homepage)));
            leiste.Items.Add(Trenner());
            leiste.Items.Add(Link("Software-Idee?", "Du brauchst ein eigenes Programm? Öffnet die Lösungsanfrage auf werkstatt.example.", () => Oeffne(Loesungsanfrage)));
            leiste.Items.Add(Trenner());
            leiste.Items.Add(Link("Spenden", "Freiwillige Unterstützung. Öffnet paypal.me/Beispielname im Browser.", () => Oeffne(Spenden)));
            leisteMeldung.Margin = new Padding(16, 0, 0, 0);
            // Runs whatever action the last Melden call set; without one the click does nothing.
            leisteMeldung.Click += (s, e) => { if (meldungKlick != null) { meldungKlick(); } };
            leiste.Items.Add(leisteMeldung);
            leisteLizenz = new ToolStripStatusLabel { ForeColor = Color.FromArgb(90, 96, 102) };
            leiste.Items.Add(leisteLizenz);
            Controls.Add(leiste);
            // Written now with the store's state before loading; AktenLaden writes it again once
            // the store knows whether a password is set.
            LeisteLizenzSetzen();

            // KeyPreview lets the form see F1 even when a grid or text box has the focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F1)
                {
                    e.Handled = true;
                    HilfeOeffnen();
                }
            };
        }

        /// <summary>
        /// Menu entry that switches the hour format between decimal and hours with minutes for the
        /// whole application; its tick shows the setting at the time the entry was created.
        /// </summary>
        private ToolStripMenuItem StundenformatPunkt()
        {
            const string text = "Stunden als Dezimalzahl (7,70 statt 7:42)";
            ToolStripMenuItem punkt = M_Tools.Knopfstil.Menuepunkt(text, "number_symbol",
                "Mit Haken stehen die Stunden der Arbeitszeitmodelle als Dezimalzahl, etwa 7,70; ohne Haken als Stunden und Minuten, etwa 7:42. Eintippen kannst du immer beides. Die Wahl gilt für die ganze Anwendung und bleibt gemerkt.",
                (s, e) => Ansicht.StundenformatSetzen(!StundenKonverter.Dezimal));
            punkt.Checked = StundenKonverter.Dezimal;
            return punkt;
        }

        private void TitelSetzen()
        {
            // Title shows the license holder's name; NeuFreischalten calls it again after a
            // license change.
            Text = "TalraRio · lizenziert für " + lizenz.Name;
        }

        /// <summary>
        /// Called at setup, after loading the records, after a password change and after a license
        /// change, because the text depends on both the license and the store's password state.
        /// </summary>
        private void LeisteLizenzSetzen()
        {
            leisteLizenz.Text = "Lizenz: " + lizenz.Name + ", " + lizenz.Kennung + (speicher.MitKennwort ? ", Daten mit Kennwort" : ", Daten verschlüsselt");
            leisteLizenz.ToolTipText = "Lizenziert für " + lizenz.Name + " (" + lizenz.Email + "), gebunden an die Windows-Anmeldung " + lizenz.Kennung + ". Version " + Application.ProductVersion + "."
                + Environment.NewLine + "Die Arbeitszeitmodelle sind mit dem Schlüssel dieser Lizenz verschlüsselt" + (speicher.MitKennwort ? " und zusätzlich mit deinem Kennwort geschützt." : ". Ein Kennwort legst du im Zahnrad fest.");
        }

        /// <summary>Meldung in der Leiste unten; mit einer Aktion wird sie zum Link.</summary>
        private void Melden(string text, Action klick = null, string hinweis = null)
        {
            // Each call replaces the previous message and its action; without an action the label
            // is plain text.
            meldungKlick = klick;
            leisteMeldung.Text = text;
            leisteMeldung.IsLink = klick != null;
            leisteMeldung.ToolTipText = hinweis ?? string.Empty;
            // Tooltipstil für die Leiste nachziehen.
            M_Tools.Tooltipstil.FuerMenue(leisteMeldung.Owner);
        }

        /// <summary>
        /// Builds a status bar link whose click runs the given action.
        /// </summary>
        private static ToolStripStatusLabel Link(string text, string hinweis, Action klick)
        {
            var link = new ToolStripStatusLabel
            {
                Text = text,
                IsLink = true,
                LinkColor = Color.FromArgb(0, 103, 192),
                ActiveLinkColor = Color.FromArgb(0, 84, 158),
                ToolTipText = hinweis,
            };
            link.Click += (s, e) => klick();
            return link;
        }

        /// <summary>
        /// Grey vertical bar placed between status bar links.
        /// </summary>
        private static ToolStripStatusLabel Trenner()
        {
            return new ToolStripStatusLabel { Text = "|", ForeColor = Color.FromArgb(189, 189, 189) };
        }

        /// <summary>
        /// Opens a web address or file with its default handler through the shell; on failure the
        /// address is shown so it can be opened by hand.
        /// </summary>
        private void Oeffne(string adresse)
        {
            try
            {
                Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Der Browser ließ sich nicht öffnen: " + e.Message + "\n\nDie Adresse lautet " + adresse, "Link", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Schreibt die im Programm enthaltene Hilfe-Seite mit dem passenden Farbschema in den TEMP-Ordner
        /// und öffnet sie im Browser.
        /// </summary>
        private void HilfeOeffnen()
        {
            try
            {
                // Written to a fixed subfolder of the temp folder and overwritten on every call.
                string ziel = Path.Combine(Path.GetTempPath(), "TalraRio", "hilfe.html");
                Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                using (Stream quelle = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalraRio.hilfe.html"))
                {
                    if (quelle == null)
                    {
                        // Without the embedded resource the stream is null; this exception takes
                        // the same catch path as any other failure.
                        throw new InvalidOperationException("Die Hilfedatei fehlt im Programm.");
                    }
                    string html;
                    using (var lesen = new StreamReader(quelle, Encoding.UTF8))
                    {
                        html = lesen.ReadToEnd();
                    }
                    // Adds a "dunkel" or "hell" class to the html tag; the replacement only takes
                    // effect if the page contains that exact tag text.
                    html = html.Replace("<html lang=\"de\">", "<html lang=\"de\" class=\"" + (M_Tools.Farbschema.Dunkel ? "dunkel" : "hell") + "\">");
                    // UTF-8 without a byte order mark.
                    File.WriteAllText(ziel, html, new UTF8Encoding(false));
                }
                Oeffne(ziel);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Die Hilfe ließ sich nicht öffnen: " + e.Message, "Hilfe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Fragt, ob und welches Kennwort die gespeicherten Arbeitszeitmodelle bekommen.</summary>
        private void KennwortFestlegen()
        {
            if (speicher.Gesperrt)
            {
                MessageBox.Show(this, "Die gespeicherten Arbeitszeitmodelle sind gerade nicht geöffnet. " + speicher.Fehler, "Kennwort für die Daten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string kennwort = KennwortFenster.Festlegen(this, speicher.MitKennwort);
            if (kennwort == null)
            {
                return;
            }
            // The state before the change decides whether an empty password means "removed" or
            // "still none".
            bool vorher = speicher.MitKennwort;
            // The store rewrites all records with the new password; on failure its error text is
            // shown and the license label stays as it was.
            if (!speicher.SetzeKennwort(kennwort, akten.Values))
            {
                MessageBox.Show(this, speicher.Fehler, "Nicht gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            LeisteLizenzSetzen();
            string meldung = kennwort.Length > 0
                ? "Die Arbeitszeitmodelle sind jetzt mit deinem Kennwort geschützt. Beim nächsten Start fragt das Programm danach."
                : (vorher ? "Das Kennwort ist entfernt. Die Arbeitszeitmodelle bleiben mit dem Schlüssel deiner Lizenz verschlüsselt." : "Es ist weiterhin kein Kennwort gesetzt. Die Arbeitszeitmodelle bleiben mit dem Schlüssel deiner Lizenz verschlüsselt.");
            MessageBox.Show(this, meldung, "Kennwort für die Daten", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Nach einem Wechsel der Windows-Anmeldung: mit derselben E-Mail-Adresse neu freischalten. Ändert sich
        /// dabei der Datenschlüssel, werden die gespeicherten Akten neu gelesen.
        /// </summary>
        private void NeuFreischalten()
        {
            M_Tools.PortabelLizenzDaten neueLizenz = M_Tools.PortabelLizenzstart.Freischalten(Program.Lizenzoptionen, M_Tools.PortabelStatus.Gueltig, lizenz);
            if (neueLizenz == null)
            {
                return;
            }
            // Keys are compared through their Base64 text, which compares the byte arrays content
            // by content.
            bool anderer = Convert.ToBase64String(neueLizenz.Datenschluessel) != Convert.ToBase64String(lizenz.Datenschluessel);
            lizenz = neueLizenz;
            speicher.NeuerDatenschluessel(neueLizenz.Datenschluessel);
            if (anderer || speicher.Gesperrt)
            {
                // Daten mit dem Schlüssel der neuen Anmeldung noch einmal lesen (v. a. wenn zuvor kein Schlüssel gültig war).
                AktenLaden();
                // Only when no sheets are read does the empty state refresh, so a new store error
                // becomes visible in the notes.
                if (auswertungen.Count == 0)
                {
                    ZeigeLeerenZustand();
                }
            }
            TitelSetzen();
            LeisteLizenzSetzen();
        }

        #endregion

        /// <summary>Bestand für das Mitarbeiterfenster: dort angelegte oder entfernte Akten müssen hier bekannt sein.</summary>
        private sealed class Bestand : IMitarbeiterBestand
        {
            private readonly HauptFenster fenster;
            public Bestand(HauptFenster fenster) { this.fenster = fenster; }
            /// <summary>
            /// A copy, so the dialog can keep iterating while records are added or removed.
            /// </summary>
            public IEnumerable<Mitarbeiterakte> Akten { get { return fenster.akten.Values.ToList(); } }
            public bool Belegt(Mitarbeiterakte ausser, string klient, string name) { return fenster.MitarbeiterBelegt(ausser, klient, name); }
            /// <summary>
            /// Stored under the record's current key; a record already under another key stays
            /// there until MitarbeiterAnwenden rebuilds the dictionary.
            /// </summary>
            public void Hinzufuegen(Mitarbeiterakte akte) { fenster.akten[akte.Schluessel] = akte; }
            public void Entfernen(Mitarbeiterakte akte)
            {
                // Every key pointing to this record is collected first, then removed, so the
                // dictionary is not changed during its enumeration.
                foreach (string schluessel in fenster.akten.Where(p => p.Value == akte).Select(p => p.Key).ToList())
                {
                    fenster.akten.Remove(schluessel);
                }
                // Read sheets, ticks and the shown evaluation for that record go as well, so no
                // sheet refers to a removed record.
                fenster.auswertungen.RemoveAll(a => a.Akte == akte);
                fenster.zumDrucken.RemoveWhere(a => a.Akte == akte);
                if (fenster.gezeigte != null && fenster.gezeigte.Akte == akte)
                {
                    fenster.gezeigte = null;
                }
            }
            /// <summary>
            /// Lets the dialog trigger key rebuild, name update and recalculation once it has
            /// finished its changes.
            /// </summary>
            public void Anwenden() { fenster.MitarbeiterAnwenden(); }
            /// <summary>
            /// Number of read sheets for the record, letting the dialog tell whether the record is
            /// in use.
            /// </summary>
            public int Eingelesen(Mitarbeiterakte akte) { return fenster.auswertungen.Count(a => a.Akte == akte); }
        }

        /// <summary>Die Zeilenfarben im Farbschema, das beim Bau des Fensters gilt.</summary>
        private class Farben
        {
            public Color Vorlaeufig { get; } = M_Tools.Farbschema.Farbe(Color.FromArgb(255, 248, 225));
            public Color Ruhetag { get; } = M_Tools.Farbschema.Farbe(Color.FromArgb(240, 244, 250));
            public Color Warnung { get; } = M_Tools.Farbschema.Farbe(Color.FromArgb(255, 235, 235));
            public Color Summe { get; } = M_Tools.Farbschema.Farbe(Color.FromArgb(238, 242, 236));
        }
    }
}
