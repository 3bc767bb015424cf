/*
 * Lets a user type one month's timesheet by hand, one grid row per day, with an optional photo,
 * scan or PDF page of the paper sheet shown beside the grid, and writes each sheet through
 * Handeingabe.Schreibe into a file in a remembered folder. Header fields choose client, month,
 * employee and number; changing the month rebuilds the rows and carries typed entries over by day
 * number. Every finished cell edit runs through ZelleFertig, which normalizes the text or marks an
 * error and then refreshes that row's hours and the footer sum; the nested grid turns Enter into a
 * Weiter event that moves the cursor. Saving validates, writes, records the path in Gespeichert
 * and then either closes or clears the rows and moves to the next page or image. The flags
 * fuelltGerade and geaendert are shared by all these paths to suppress rebuilds while the code
 * fills fields and to ask before unsaved input is lost.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;

namespace TalraRio
{
    // Zeitaufzeichnungen von Hand erfassen: je Tag eine Zeile, daneben auf Wunsch das Bild
    // oder PDF der Zeitaufzeichnung. Gespeichert wird jede als Handzettel in einer
    // .zeitnachweis-Datei im gewählten Ordner.
    public class HandeingabeFenster : Form
    {
        /// <summary>
        /// Column indices into the grid, valid only because TabelleBauen adds the columns in
        /// exactly this order (Datum first as 0, Stunden last as 8); reordering the Spalte calls
        /// without changing these constants would shift every read and write. TageAufbauen also
        /// relies on Datum and Tag being the first two, since Rows.Add fills them by position.
        /// </summary>
        private const int SpalteDatum = 0, SpalteTag = 1, SpalteVon = 2, SpalteBis = 3,
                          SpaltePause = 4, SpalteKuerzel = 5, SpalteVon2 = 6, SpalteBis2 = 7,
                          SpalteStunden = 8;

        /// <summary>
        /// Index into seiten of the page on screen; SeitenFreigeben resets it to 0, and
        /// NaechstesBild compares it with seiten.Count to choose between the next PDF page and the
        /// next file.
        /// </summary>
        private int seitenIndex;

        /// <summary>
        /// Page images owned by this form: BildLaden replaces the whole list, and SeitenFreigeben
        /// disposes every entry when a new file loads and when the window closes.
        /// </summary>
        private readonly List<Image> seiten = new List<Image>();
        private readonly FlowLayoutPanel seitenleiste = new FlowLayoutPanel();
        private readonly Button knopfSeiteZurueck = new Button();
        private readonly Button knopfSeiteVor = new Button();
        /// <summary>
        /// Used for the month and weekday texts, the dd.MM. day column and every two-decimal number
        /// shown; the month in the saved file name uses the invariant culture instead.
        /// </summary>
        private readonly CultureInfo kultur = CultureInfo.CurrentCulture;

        // === Kopf ============================================================
        private readonly ComboBox auswahlKlient = new ComboBox();
        /// <summary>
        /// Only year and month of this value count; every reader builds the first of that month
        /// from it.
        /// </summary>
        private readonly DateTimePicker waehlerMonat = new DateTimePicker();
        private readonly ComboBox auswahlMitarbeiter = new ComboBox();
        /// <summary>
        /// Filled automatically when the typed employee matches a known record with a number,
        /// otherwise left as typed.
        /// </summary>
        private readonly TextBox feldNummer = new TextBox();

        // === Die Tabelle, je Tag eine Zeile ==================================
        private readonly Tabelle tabelle = new Tabelle();
        /// <summary>
        /// Rewritten as a whole by SummeZeigen after each change to the grid.
        /// </summary>
        private readonly Label schriftSumme = new Label();

        // === Fuß =============================================================
        private readonly Label schriftTipp = new Label();
        private readonly Label schriftOrdner = new Label();
        private readonly Button knopfBild = new Button();
        private readonly Button knopfOeffnen = new Button();
        private readonly Button knopfOrdner = new Button();
        private readonly Button knopfNaechster = new Button();
        private readonly Button knopfFertig = new Button();
        private readonly Button knopfAbbrechen = new Button();

        // === Das Bild der Zeitaufzeichnung, links ============================
        private readonly SplitContainer teiler = new SplitContainer();
        private readonly Panel bildflaeche = new Panel();
        private readonly PictureBox bild = new PictureBox();
        private readonly Label schriftBild = new Label();
        private readonly ToolTip hinweise = new ToolTip();
        /// <summary>
        /// Scale from image pixels to screen pixels; 0 means fit to the width of the image area on
        /// the next BildEinpassen. BildLaden sets 0 for each new file, while the wheel keeps the
        /// value between 0.1 and 4.
        /// </summary>
        private float bildzoom = 1f;

        // Die Dateien, die in diesem Fenster gespeichert wurden.
        public List<string> Gespeichert { get; private set; }

        /// <summary>
        /// Read only in KopfBauen, for the client names offered in the header.
        /// </summary>
        private readonly Aktenspeicher speicher;
        /// <summary>
        /// Copied into a list once, so the lookups in MitarbeiterVorschlagen and AkteZu can run
        /// repeatedly over the same records.
        /// </summary>
        private readonly List<Mitarbeiterakte> akten;
        /// <summary>
        /// Path of the image or PDF on screen, null until one is chosen; its folder is where the
        /// file dialog starts and where NaechstesBild looks for the next file.
        /// </summary>
        private string bilddatei;
        /// <summary>
        /// Set only by a successful ZettelLaden; while it is not null, Speichern overwrites this
        /// file without asking, and after a save it goes back to null so the next sheet gets a new
        /// name.
        /// </summary>
        private string offeneDatei;
        /// <summary>
        /// True while the code itself fills the grid or header fields; the month ValueChanged
        /// handler and ZelleFertig return early then, so filling neither rebuilds the rows nor
        /// counts as an edit.
        /// </summary>
        private bool fuelltGerade;
        /// <summary>
        /// Set by a finished cell edit, by Delete and by a successful Strg+D, cleared by saving and
        /// loading; ErfasstenOeffnen and Schliessen ask before discarding input while it is true.
        /// </summary>
        private bool geaendert;

        /// <summary>
        /// Aufbauen runs first because ZettelLaden and TageAufbauen write into the controls it
        /// creates. Without a loaded file the sheet starts on the month before today; any rebuild
        /// that setting the picker triggers finds no rows to carry over, and the explicit
        /// TageAufbauen(null) then builds the empty month.
        /// </summary>
        public HandeingabeFenster(Aktenspeicher speicher, IEnumerable<Mitarbeiterakte> akten, string datei)
        {
            this.speicher = speicher;
            this.akten = akten.ToList();
            Gespeichert = new List<string>();
            Aufbauen();

            // A missing, nonexistent or unreadable file opens a fresh sheet instead of failing.
            if (!string.IsNullOrEmpty(datei) && File.Exists(datei))
            {
                // Eine schon erfasste Zeitaufzeichnung zum Ändern, etwa nach einem Vertipper
                // im Vormonat. Beim Speichern wird sie ersetzt, nicht neben die alte gelegt.
                ZettelLaden(datei);
            }
            // Null both when no file was passed and when ZettelLaden reported an error, so both
            // cases get the default month.
            if (offeneDatei == null)
            {
                waehlerMonat.Value = DateTime.Today.AddMonths(-1);
                TageAufbauen(null);
            }
        }

        // =====================================================================
        #region Aufbau

        private void Aufbauen()
        {
            Text = "Von Hand erfassen";
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(980, 720);
            MinimumSize = new Size(760, 560);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            BackColor = Gestaltung.Grund;
            KeyPreview = true;

            // Four rows from top to bottom: typing tip, header fields, the split of image and
            // grid, which takes all the remaining height, and the footer.
            var gliederung = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 4 };
            gliederung.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            gliederung.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            gliederung.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            gliederung.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            schriftTipp.AutoSize = true;
            schriftTipp.ForeColor = Gestaltung.TextLeise;
            schriftTipp.Margin = new Padding(3, 0, 3, 8);
            schriftTipp.Text = "Tippen wie in der Zeitaufzeichnung: 730 wird 07:30, 1630 wird 16:30. Pause 30 sind Minuten, 0,5 Stunden. Ein Kürzel im Feld Von genügt: U Urlaub, K Krank, ZA Zeitausgleich, FT Feiertag, A Arzt, ER Ersatzruhe. Enter springt weiter, Strg+D übernimmt die Zeiten des letzten Arbeitstags.";
            gliederung.Controls.Add(schriftTipp, 0, 0);
            // Caps the tip label's width so AutoSize wraps it instead of widening the window; at a
            // layout width of 956 the label wraps at 926, and it never drops below 200.
            gliederung.Resize += (s, e) => schriftTipp.MaximumSize = new Size(Math.Max(200, gliederung.ClientSize.Width - 30), 0);

            gliederung.Controls.Add(KopfBauen(), 0, 1);

            // Links das Bild, rechts die Tabelle; der Trenner ist verschiebbar und sein Ort
            // wird gemerkt. Ohne Bild fehlt der Rand und die Tabelle bekommt allein Platz.
            // Das Bild liegt in einer scrollbaren Fläche.
            bildflaeche.Dock = DockStyle.Fill;
            // The picture sits at the origin of a scrolling panel, so scrollbars appear as soon as
            // BildEinpassen makes it larger than the visible area; SizeMode Zoom keeps the aspect
            // ratio inside that size.
            bildflaeche.AutoScroll = true;
            bildflaeche.BackColor = Gestaltung.Flaeche;
            bild.SizeMode = PictureBoxSizeMode.Zoom;
            bild.Location = Point.Empty;
            bildflaeche.Controls.Add(bild);

            // Mausrad über Bildfläche und Bild vergrößert und verkleinert. Das Rad geht
            // an beide, und die Bildfläche bekommt den Fokus, sobald der Zeiger über dem
            // Bild steht.
            bildflaeche.MouseWheel += BildMausrad;
            bild.MouseWheel += BildMausrad;
            bild.MouseEnter += (s, e) => bildflaeche.Focus();

            schriftBild.Dock = DockStyle.Top;
            schriftBild.AutoSize = true;
            schriftBild.ForeColor = Gestaltung.TextLeise;
            schriftBild.Padding = new Padding(4);

            teiler.Dock = DockStyle.Fill;

            // Die Leiste bekommt ihre Höhe von den Knöpfen.
            seitenleiste.Dock = DockStyle.Top;
            seitenleiste.AutoSize = true;
            // Stays hidden until SeiteZeigen finds more than one page.
            seitenleiste.Visible = false;
            foreach (var knopf in new[] { knopfSeiteZurueck, knopfSeiteVor })
            {
                knopf.AutoSize = true;
                knopf.MinimumSize = new Size(120, 26);
                knopf.Margin = new Padding(4, 2, 4, 2);
                seitenleiste.Controls.Add(knopf);
            }
            knopfSeiteZurueck.Text = "Vorige Seite";
            knopfSeiteVor.Text = "Nächste Seite";
            // SeiteZeigen ignores indices outside the list, and the buttons are disabled at the
            // first and last page anyway.
            knopfSeiteZurueck.Click += (s, e) => SeiteZeigen(seitenIndex - 1);
            knopfSeiteVor.Click += (s, e) => SeiteZeigen(seitenIndex + 1);
            Gestaltung.Knopf(knopfSeiteZurueck, "arrow_left", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfSeiteVor, "arrow_right", M_Tools.Knopfart.Neben);

            // In WinForms the control added last is docked first, so the file label ends up at the
            // very top, the page bar below it and the fill panel takes what is left; adding them
            // in another order would let the image area cover the strips.
            teiler.Panel1.Controls.Add(bildflaeche);
            teiler.Panel1.Controls.Add(seitenleiste);
            teiler.Panel1.Controls.Add(schriftBild);
            teiler.Panel2.Controls.Add(TabelleBauen());
            // The image half starts collapsed so the grid uses the full width; BildLaden opens it
            // once an image exists.
            teiler.Panel1Collapsed = true;
            gliederung.Controls.Add(teiler, 0, 2);

            gliederung.Controls.Add(FussBauen(), 0, 3);
            Controls.Add(gliederung);

            // Enter gehört der Tabelle und springt dort weiter; Escape schließt.
            AcceptButton = null;
            CancelButton = knopfAbbrechen;

            Gestaltung.Knopf(knopfBild, "image", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfOeffnen, "folder_open", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfOrdner, "folder", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfNaechster, "arrow_right", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(knopfFertig, "save", M_Tools.Knopfart.Neben);
            Gestaltung.Knopf(knopfAbbrechen, "dismiss", M_Tools.Knopfart.Neben);

            Tooltips();
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            // Die Schriftstufe der Lesehilfe gilt auch hier; die Tabelle zieht bei jeder Änderung mit.
            M_Tools.LesehilfeFenster.Anmelden(this);

            Ansicht.FensterMerken(this, "Handeingabe");
            // The handler reapplies the grid fonts whenever the reading level changes; it is
            // removed on FormClosed so the event no longer calls into a closed window.
            EventHandler stufe = (s, e) => Gestaltung.Schriften(tabelle);
            M_Tools.Lesehilfe.Geaendert += stufe;
            FormClosed += (s, e) => M_Tools.Lesehilfe.Geaendert -= stufe;
            FormClosing += Schliessen;
            // Restoring the splitter waits until the window is shown and has its final size. Focus
            // goes to the client box while it is empty, otherwise straight to the employee box,
            // which is the usual case after a loaded or carried-over client.
            Shown += (s, e) =>
            {
                Ansicht.TeilerMerken(teiler, "Handeingabe.BildTage");
                (string.IsNullOrWhiteSpace(auswahlKlient.Text) ? (Control)auswahlKlient : auswahlMitarbeiter).Focus();
            };
        }

        // Klient, Monat, Mitarbeiter, Personalnummer und die Knöpfe für Bild und Öffnen.
        private Control KopfBauen()
        {
            // The header flows and wraps, so on a narrow window the buttons drop onto a second
            // line instead of being clipped.
            var kopf = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 8) };

            auswahlKlient.DropDownStyle = ComboBoxStyle.DropDown;
            auswahlKlient.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            auswahlKlient.AutoCompleteSource = AutoCompleteSource.ListItems;
            auswahlKlient.Width = M_Tools.LesehilfeFenster.Mass(this, 230);
            // Client names are sorted case-insensitively and serve as the autocomplete source;
            // DropDown style still accepts a name that is not in the list.
            foreach (string name in speicher.Klienten.Values.Select(k => k.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
                auswahlKlient.Items.Add(name);
            // Every change to the client text, typed or set by ZettelLaden, rebuilds the employee
            // suggestions for that client.
            auswahlKlient.TextChanged += (s, e) => MitarbeiterVorschlagen();

            waehlerMonat.Format = DateTimePickerFormat.Custom;
            waehlerMonat.CustomFormat = "MMMM yyyy";
            waehlerMonat.ShowUpDown = true;
            waehlerMonat.Width = M_Tools.LesehilfeFenster.Mass(this, 150);
            waehlerMonat.ValueChanged += (s, e) =>
            {
                // Rebuilds the days for the new month and carries over what was typed, keyed by
                // day of month. Moving from a 31-day month to a 30-day month keeps days 1 to 30
                // and drops day 31, since the row loop never reaches it.
                if (!fuelltGerade) TageAufbauen(Tage());
            };

            auswahlMitarbeiter.DropDownStyle = ComboBoxStyle.DropDown;
            auswahlMitarbeiter.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            auswahlMitarbeiter.AutoCompleteSource = AutoCompleteSource.ListItems;
            auswahlMitarbeiter.Width = M_Tools.LesehilfeFenster.Mass(this, 230);
            // Looks the typed name up for the current client; only a match with a non-empty number
            // overwrites the number field, so a hand-typed number survives a non-matching name.
            auswahlMitarbeiter.TextChanged += (s, e) =>
            {
                Mitarbeiterakte treffer = AkteZu(auswahlMitarbeiter.Text);
                if (treffer != null && !string.IsNullOrEmpty(treffer.Personalnummer))
                    feldNummer.Text = treffer.Personalnummer;
            };

            feldNummer.Width = M_Tools.LesehilfeFenster.Mass(this, 110);

            kopf.Controls.Add(Paar("Klient:", auswahlKlient));
            kopf.Controls.Add(Paar("Monat:", waehlerMonat));
            kopf.Controls.Add(Paar("Mitarbeiter:", auswahlMitarbeiter));
            kopf.Controls.Add(Paar("Personalnummer:", feldNummer));

            knopfBild.Text = "Bild oder PDF der Zeitaufzeichnung ...";
            knopfBild.AutoSize = true;
            knopfBild.Margin = new Padding(12, 16, 3, 3);
            knopfBild.Click += (s, e) => BildWaehlen();
            kopf.Controls.Add(knopfBild);

            knopfOeffnen.Text = "Erfassten öffnen ...";
            knopfOeffnen.AutoSize = true;
            knopfOeffnen.Margin = new Padding(3, 16, 3, 3);
            knopfOeffnen.Click += (s, e) => ErfasstenOeffnen();
            kopf.Controls.Add(knopfOeffnen);

            return kopf;
        }

        /// <summary>
        /// Stacks a caption above its field in a small top-down panel, giving the header its
        /// label-over-input columns.
        /// </summary>
        private static Control Paar(string text, Control feld)
        {
            var spalte = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Margin = new Padding(0, 0, 12, 0)
            };
            var schrift = new Label { AutoSize = true, Text = text, Margin = new Padding(3, 0, 3, 2) };
            spalte.Controls.Add(schrift);
            spalte.Controls.Add(feld);
            return spalte;
        }

        // Je Tag eine Zeile: Datum, Tag, Von, Bis, Pause, Kürzel, ein zweiter Block
        // und die gerechneten Stunden.
        private Control TabelleBauen()
        {
            // Rows are fixed to the days of the month, so adding, deleting and resizing rows by
            // the user is switched off. Cell selection with multi-select lets Delete clear a block
            // of cells, and typing starts an edit directly.
            tabelle.Dock = DockStyle.Fill;
            tabelle.AllowUserToAddRows = false;
            tabelle.AllowUserToDeleteRows = false;
            tabelle.AllowUserToResizeRows = false;
            tabelle.RowHeadersVisible = false;
            tabelle.SelectionMode = DataGridViewSelectionMode.CellSelect;
            tabelle.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            tabelle.MultiSelect = true;
            Gestaltung.Tabelle(tabelle);

            // Each call appends one column, so the order here defines the indices fixed at the top
            // of the class.
            Spalte("Datum", 58, true, "Tag des Monats.");
            Spalte("Tag", 150, true, "Wochentag, bei Feiertagen mit Namen. Wochenende und Feiertage sind hinterlegt.");
            Spalte("Von", 58, false, "Beginn, etwa 730 für 07:30. Ein Kürzel wie U oder K hier springt in die Spalte Kürzel.");
            Spalte("Bis", 58, false, "Ende, etwa 1630 für 16:30. Über Mitternacht einfach die Uhrzeit des nächsten Tages, etwa 200.");
            Spalte("Pause", 58, false, "Pause: 30 oder 45 sind Minuten, 0,5 oder 0,75 Stunden.");
            Spalte("Kürzel", 58, false, "U Urlaub, K Krank, ZA Zeitausgleich, FT Feiertag, A Arzt, ER verbrauchte Ersatzruhe. Die Stunden dafür kommen aus dem Arbeitszeitmodell.");
            Spalte("Von 2", 58, false, "Beginn eines zweiten Arbeitsblocks am selben Tag, etwa nach einer Unterbrechung. Die Lücke dazwischen ist frei.");
            Spalte("Bis 2", 58, false, "Ende des zweiten Arbeitsblocks.");
            Spalte("Stunden", 100, true, "Gearbeitete Stunden des Tages: beide Blöcke minus Pause. Rechnet sich beim Tippen.");

            // "Tag" nimmt die übrige Breite, mindestens aber eine feste Breite nach Schriftstufe.
            tabelle.Columns[SpalteTag].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Like every width in this window, the minimum goes through LesehilfeFenster.Mass, so
            // it grows with the reading level.
            tabelle.Columns[SpalteTag].MinimumWidth = M_Tools.LesehilfeFenster.Mass(this, 80);

            tabelle.Columns[SpalteStunden].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            foreach (int spalte in new[] { SpalteVon, SpalteBis, SpaltePause, SpalteKuerzel, SpalteVon2, SpalteBis2 })
                tabelle.Columns[spalte].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // A finished edit validates the cell, Enter from the nested grid moves the cursor, and
            // KeyDown handles Strg+D and Delete when the grid itself has focus.
            tabelle.CellEndEdit += (s, e) => ZelleFertig(e.RowIndex, e.ColumnIndex);
            tabelle.Weiter += Weiterspringen;
            tabelle.KeyDown += TabelleTaste;
            return tabelle;
        }

        // Eine Textspalte, nicht sortierbar; nur lesbare Spalten sind grau.
        private void Spalte(string titel, int breite, bool nurLesen, string hinweis)
        {
            // Columns cannot be sorted, because sorting would reorder the day rows that
            // TageAufbauen builds in date order.
            var spalte = new DataGridViewTextBoxColumn
            {
                HeaderText = titel, Width = M_Tools.LesehilfeFenster.Mass(this, breite), ReadOnly = nurLesen,
                SortMode = DataGridViewColumnSortMode.NotSortable, ToolTipText = hinweis
            };
            if (nurLesen)
                spalte.DefaultCellStyle.ForeColor = Gestaltung.TextLeise;
            tabelle.Columns.Add(spalte);
        }

        // Oben die Summe, darunter der Ordner, rechts unten die Knöpfe.
        private Control FussBauen()
        {
            // Two columns and three rows: the sum spans row 0, the folder line spans row 1, and
            // the buttons sit in the right, auto-sized column of row 2.
            var fuss = new TableLayoutPanel
            {
                AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                Margin = new Padding(0, 8, 0, 0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.AutoSize) }
            };

            schriftSumme.AutoSize = true;
            schriftSumme.Font = new Font(Font, FontStyle.Bold);
            schriftSumme.Margin = new Padding(3, 8, 3, 3);
            fuss.Controls.Add(schriftSumme, 0, 0);
            fuss.SetColumnSpan(schriftSumme, 2);

            // Der Ordner, in den gespeichert wird, und der Knopf, ihn zu ändern.
            var ordner = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            schriftOrdner.AutoSize = true;
            schriftOrdner.ForeColor = Gestaltung.TextLeise;
            schriftOrdner.Margin = new Padding(3, 9, 6, 3);
            knopfOrdner.Text = "Ordner ...";
            knopfOrdner.AutoSize = true;
            knopfOrdner.Click += (s, e) => OrdnerWaehlen();
            ordner.Controls.Add(schriftOrdner);
            ordner.Controls.Add(knopfOrdner);
            fuss.Controls.Add(ordner, 0, 1);
            fuss.SetColumnSpan(ordner, 2);
            // Called once here so the folder line has its text before the first save or folder
            // change.
            OrdnerZeigen();

            // With right-to-left flow the first button added sits at the right edge, so "Speichern
            // und nächste" ends up rightmost and "Schließen" leftmost.
            var knoepfe = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                Anchor = AnchorStyles.Right, Margin = new Padding(0)
            };
            knopfNaechster.Text = "Speichern und nächste Zeitaufzeichnung";
            knopfNaechster.AutoSize = true;
            knopfNaechster.Click += (s, e) => Speichern(true);
            knopfFertig.Text = "Speichern und schließen";
            knopfFertig.AutoSize = true;
            knopfFertig.Click += (s, e) => Speichern(false);
            knopfAbbrechen.Text = "Schließen";
            knopfAbbrechen.AutoSize = true;
            knopfAbbrechen.Click += (s, e) => Close();

            knoepfe.Controls.Add(knopfNaechster);
            knoepfe.Controls.Add(knopfFertig);
            knoepfe.Controls.Add(knopfAbbrechen);
            fuss.Controls.Add(knoepfe, 1, 2);
            return fuss;
        }

        // Die Hilfe zu jedem Feld dieses Fensters.
        private void Tooltips()
        {
            hinweise.SetToolTip(auswahlKlient, "Für wen der Mitarbeiter arbeitet. Tipp die ersten Buchstaben, ein bekannter Klient wird ergänzt. Einen neuen legst du beim Einlesen nach dem Schließen an.");
            hinweise.SetToolTip(waehlerMonat, "Der Monat der Zeitaufzeichnung. Pfeiltasten oder Mausrad blättern. Die Tage darunter folgen dem Monat, schon Getipptes bleibt beim selben Tag.");
            hinweise.SetToolTip(auswahlMitarbeiter, "Name wie in der Zeitaufzeichnung, etwa Nachname Vorname. Bekannte Mitarbeiter des Klienten werden vorgeschlagen, dann steht auch die Personalnummer da. Ein neuer bekommt beim Einlesen Kollektivvertrag und Arbeitszeitmodell.");
            hinweise.SetToolTip(feldNummer, "Die Personalnummer, wenn sie in der Zeitaufzeichnung steht. Sonst leer lassen.");
            hinweise.SetToolTip(knopfBild, "Öffnet ein Foto oder einen Scan der Zeitaufzeichnung (JPG, PNG oder PDF) und zeigt ihn links neben den Tagen. Mausrad vergrößert und verkleinert. Bei der nächsten Zeitaufzeichnung kommt die nächste Seite des PDFs oder das nächste Bild desselben Ordners.");
            hinweise.SetToolTip(knopfSeiteZurueck, "Zeigt die vorige Seite des PDFs.");
            hinweise.SetToolTip(bild, "Die Zeitaufzeichnung. Mausrad: größer und kleiner.");
            hinweise.SetToolTip(schriftBild, "Die Datei der Zeitaufzeichnung; bei einem PDF mit mehreren Seiten die Seite, die du gerade siehst. Mausrad über dem Bild: größer und kleiner.");
            hinweise.SetToolTip(knopfSeiteVor, "Zeigt die nächste Seite des PDFs.");
            hinweise.SetToolTip(knopfOeffnen, "Öffnet eine schon erfasste Zeitaufzeichnung zum Ändern. Beim Speichern wird sie ersetzt.");
            hinweise.SetToolTip(knopfOrdner, "Wo die erfassten Zeitaufzeichnungen gespeichert werden. Am besten der Ordner, in dem auch die PDFs des Klienten liegen.");
            hinweise.SetToolTip(knopfNaechster, "Speichert diese Zeitaufzeichnung und leert die Tage für den nächsten Mitarbeiter. Klient und Monat bleiben.");
            hinweise.SetToolTip(knopfFertig, "Speichert diese Zeitaufzeichnung und schließt das Fenster. Danach rechnet das Programm alle Zeitaufzeichnungen dieser Sitzung.");
            hinweise.SetToolTip(knopfAbbrechen, "Schließt das Fenster. Schon gespeicherte Zeitaufzeichnungen werden gerechnet, eine ungespeicherte geht verloren; das Programm fragt vorher.");
            hinweise.SetToolTip(schriftSumme, "Summe der Zeitaufzeichnung: gearbeitete Stunden und Tage mit Kürzel.");
            hinweise.SetToolTip(schriftTipp, "Kurz, wie du am schnellsten tippst. Ausführlicher steht es in der Hilfe unter „Handschriftliche Zeitaufzeichnungen“.");
            hinweise.SetToolTip(tabelle, "Je Tag eine Zeile. Tipp Von, Bis und Pause, Enter springt weiter. Wochenende und Feiertage sind hinterlegt.");
            hinweise.SetToolTip(schriftOrdner, "Wo die erfassten Zeitaufzeichnungen liegen. Ändern kannst du den Ordner mit „Ordner …“.");
        }

        // Je Tag des Monats eine Zeile mit Datum und Wochentag; Wochenende und Feiertage
        // sind hinterlegt. `vorher` trägt schon Getipptes beim selben Tag wieder ein.
        private void TageAufbauen(Dictionary<int, Handtag> vorher)
        {
            // Guards the rebuild so no cell or month event runs while the rows are being
            // recreated.
            fuelltGerade = true;
            tabelle.Rows.Clear();
            // Walks from the first of the month until the month changes, so a 30-day month gives
            // exactly 30 rows, one per date in order.
            DateTime monat = new DateTime(waehlerMonat.Value.Year, waehlerMonat.Value.Month, 1);
            for (DateTime tag = monat; tag.Month == monat.Month; tag = tag.AddDays(1))
            {
                // A holiday name, when there is one, is appended to the weekday; holidays,
                // Saturdays and Sundays get the shaded back colour.
                string feiertag = Feiertage.NameOderNull(tag);
                string wochentag = tag.ToString("dddd", kultur);
                int zeile = tabelle.Rows.Add(tag.ToString("dd.MM.", kultur),
                                             feiertag == null ? wochentag : wochentag + ", " + feiertag);
                DataGridViewRow reihe = tabelle.Rows[zeile];
                // Each row carries its DateTime in Tag; TagAus casts it back, so every row must be
                // created here to be read later.
                reihe.Tag = tag;
                if (feiertag != null || tag.DayOfWeek == DayOfWeek.Saturday || tag.DayOfWeek == DayOfWeek.Sunday)
                    reihe.DefaultCellStyle.BackColor = Gestaltung.Kopf;

                Handtag getippt;
                // Carried-over entries are written in their normalized form: times through
                // Handeingabe.Zeit, a positive pause with two decimals in the current culture, and
                // a zero pause as an empty cell.
                if (vorher != null && vorher.TryGetValue(tag.Day, out getippt))
                {
                    reihe.Cells[SpalteVon].Value = Handeingabe.Zeit(getippt.Von);
                    reihe.Cells[SpalteBis].Value = Handeingabe.Zeit(getippt.Bis);
                    reihe.Cells[SpaltePause].Value = getippt.Pause > 0 ? getippt.Pause.ToString("0.00", kultur) : string.Empty;
                    reihe.Cells[SpalteKuerzel].Value = getippt.Kuerzel;
                    reihe.Cells[SpalteVon2].Value = Handeingabe.Zeit(getippt.Von2);
                    reihe.Cells[SpalteBis2].Value = Handeingabe.Zeit(getippt.Bis2);
                }
                // The hours of each row are filled during the loop; the footer sum is computed
                // once after it, when all rows exist.
                StundenZeigen(zeile);
            }
            fuelltGerade = false;
            SummeZeigen();
            // Puts the cursor on the first day's Von cell, ready for typing.
            if (tabelle.Rows.Count > 0)
                tabelle.CurrentCell = tabelle.Rows[0].Cells[SpalteVon];
        }

        // Die Tabelle als Tag je Datum.
        private Dictionary<int, Handtag> Tage()
        {
            // Collects only rows that are not empty, keyed by day of month, so an untouched sheet
            // yields an empty dictionary; Speichern and Schliessen test exactly that.
            var tage = new Dictionary<int, Handtag>();
            foreach (DataGridViewRow reihe in tabelle.Rows)
            {
                Handtag tag = TagAus(reihe);
                if (!tag.Leer) tage[tag.Datum.Day] = tag;
            }
            return tage;
        }

        /// <summary>
        /// Builds a day from the trimmed cell texts. The parse results are not checked here; bad
        /// entries are marked by ZelleFertig through ErrorText, and Speichern refuses to save while
        /// any such mark remains. The code is stored upper-case.
        /// </summary>
        private Handtag TagAus(DataGridViewRow reihe)
        {
            TimeSpan? von2, bis2;
            Handeingabe.UhrzeitLesen(Wert(reihe, SpalteVon), out TimeSpan? von);
            Handeingabe.UhrzeitLesen(Wert(reihe, SpalteBis), out TimeSpan? bis);
            Handeingabe.UhrzeitLesen(Wert(reihe, SpalteVon2), out von2);
            Handeingabe.UhrzeitLesen(Wert(reihe, SpalteBis2), out bis2);
            Handeingabe.PauseLesen(Wert(reihe, SpaltePause), out decimal pause);
            return new Handtag
            {
                Datum = (DateTime)reihe.Tag, Von = von, Bis = bis, Von2 = von2, Bis2 = bis2,
                Pause = pause, Kuerzel = Wert(reihe, SpalteKuerzel).ToUpperInvariant()
            };
        }

        private static string Wert(DataGridViewRow reihe, int spalte)
        {
            // An empty cell value becomes an empty string, and everything else is trimmed, so
            // every caller can test Length without a null check.
            return reihe.Cells[spalte].Value == null ? string.Empty : reihe.Cells[spalte].Value.ToString().Trim();
        }

        /// <summary>
        /// Runs after each cell edit: normalizes the edited value or marks it with an error, then
        /// refreshes that row's hours and the footer sum. Any edited cell sets geaendert, even when
        /// its value is unchanged.
        /// </summary>
        private void ZelleFertig(int zeile, int spalte)
        {
            // Skips edits while the code fills the grid and events for the header row, which has
            // index -1.
            if (fuelltGerade || zeile < 0) return;
            geaendert = true;
            DataGridViewRow reihe = tabelle.Rows[zeile];
            DataGridViewCell zelle = reihe.Cells[spalte];
            string wert = Wert(reihe, spalte);
            // The old mark is cleared first, so a corrected entry loses its red mark and only a
            // value that still fails gets a new one.
            zelle.ErrorText = string.Empty;

            if (spalte == SpalteVon || spalte == SpalteBis || spalte == SpalteVon2 || spalte == SpalteBis2)
            {
                // Steht in „Von“ nicht die Uhrzeit, sondern ein Kürzel, springt der Wert in
                // die Kürzel-Spalte und die Zeiten bleiben leer.
                if (spalte == SpalteVon && Handeingabe.KuerzelZu(wert) != null)
                {
                    // The code's Item1 goes into the Kürzel column, and the time cell is emptied
                    // so the day counts as a coded day without times.
                    reihe.Cells[SpalteKuerzel].Value = Handeingabe.KuerzelZu(wert).Item1;
                    zelle.Value = string.Empty;
                }
                else if (Handeingabe.UhrzeitLesen(wert, out TimeSpan? zeit))
                    zelle.Value = Handeingabe.Zeit(zeit);
                else
                    zelle.ErrorText = "„" + wert + "“ ist keine Uhrzeit. Tipp etwa 730 für 07:30 oder 1630 für 16:30.";
            }
            else if (spalte == SpaltePause)
            {
                // A pause that parses is rewritten with two decimals, and zero becomes an empty
                // cell; anything else keeps its text and gets the error mark.
                if (Handeingabe.PauseLesen(wert, out decimal pause))
                    zelle.Value = pause > 0 ? pause.ToString("0.00", kultur) : string.Empty;
                else
                    zelle.ErrorText = "„" + wert + "“ ist keine Pause. Tipp 30 für 30 Minuten oder 0,5 für eine halbe Stunde.";
            }
            else if (spalte == SpalteKuerzel)
            {
                // Item1 of the tuple is the code stored in the cell and Item2 the text shown for
                // it. An empty Kürzel cell is valid and gets no mark.
                Tuple<string, string, bool> art = Handeingabe.KuerzelZu(wert);
                if (art != null)
                    zelle.Value = art.Item1;
                else if (wert.Length > 0)
                    zelle.ErrorText = "„" + wert + "“ kenne ich nicht. Erlaubt sind U, K, ZA, FT, A und ER.";
            }

            StundenZeigen(zeile);
            SummeZeigen();
        }

        /// <summary>
        /// Shows the row's hours from Handeingabe.Stunden with two decimals; when that is not
        /// positive, the shown text of the row's code stands there instead, or nothing. A day of
        /// 7.5 hours shows 7,50 under German settings, and a Urlaub day with no times shows its
        /// code's text.
        /// </summary>
        private void StundenZeigen(int zeile)
        {
            DataGridViewRow reihe = tabelle.Rows[zeile];
            Handtag tag = TagAus(reihe);
            decimal std = Handeingabe.Stunden(tag);
            Tuple<string, string, bool> art = Handeingabe.KuerzelZu(tag.Kuerzel);
            reihe.Cells[SpalteStunden].Value = std > 0 ? std.ToString("0.00", kultur)
                : (art != null ? art.Item2 : string.Empty);
        }

        /// <summary>
        /// Sums the hours of all rows and counts the rows with positive hours, then appends one
        /// count for each code in the order of Handeingabe.Kuerzel, skipping codes that do not
        /// occur. Twenty worked days of 154.5 hours and two Urlaub rows give "154,50 Std.
        /// gearbeitet an 20 Tagen, 2 × " followed by the text for U.
        /// </summary>
        private void SummeZeigen()
        {
            List<Handtag> alle = tabelle.Rows.Cast<DataGridViewRow>().Select(TagAus).ToList();
            decimal gearbeitet = alle.Sum(t => Handeingabe.Stunden(t));
            int gearbeitetTage = alle.Count(t => Handeingabe.Stunden(t) > 0);
            var angaben = new List<string> { string.Format(kultur, "{0:0.00} Std. gearbeitet an {1} Tagen", gearbeitet, gearbeitetTage) };
            foreach (Tuple<string, string, bool> art in Handeingabe.Kuerzel)
            {
                int anzahl = alle.Count(t => string.Equals(t.Kuerzel, art.Item1, StringComparison.OrdinalIgnoreCase));
                if (anzahl > 0)
                    angaben.Add(anzahl + " × " + art.Item2);
            }
            schriftSumme.Text = string.Join(", ", angaben);
        }

        // Enter springt von einer Zeit zur nächsten und am Zeilenende in die nächste
        // Zeile, ein Kürzel im „Von“-Feld genügt allein für den ganzen Tag.
        private void Weiterspringen(object sender, EventArgs e)
        {
            // Enter moves Von to Bis, Bis to Pause, and Von 2 to Bis 2; from Pause, Kürzel, Bis 2
            // or any other column it goes to the next row's Von. Von 2 and Bis 2 are reached by
            // mouse or arrow keys.
            DataGridViewCell zelle = tabelle.CurrentCell;
            if (zelle == null) return;
            int zeile = zelle.RowIndex, spalte = zelle.ColumnIndex;
            int ziel;
            // A day with a code and an empty Von, which is what ZelleFertig leaves after a code
            // typed into Von, needs no times, so Enter goes straight to the next row.
            if (spalte == SpalteVon && Wert(tabelle.Rows[zeile], SpalteKuerzel).Length > 0
                && Wert(tabelle.Rows[zeile], SpalteVon).Length == 0)
                ziel = -1;
            else if (spalte == SpalteVon || spalte == SpalteBis || spalte == SpalteVon2)
                ziel = spalte + 1;
            else
                ziel = -1;

            if (ziel < 0)
            {
                // After the last day, focus moves to the save-and-next button, so one more Enter
                // there saves the sheet.
                if (zeile + 1 < tabelle.Rows.Count)
                    tabelle.CurrentCell = tabelle.Rows[zeile + 1].Cells[SpalteVon];
                else
                    knopfNaechster.Focus();
            }
            else
                tabelle.CurrentCell = tabelle.Rows[zeile].Cells[ziel];
        }

        // Strg+D übernimmt die Zeiten des letzten Arbeitstags darüber und springt in die
        // nächste Zeile; Entfernen löscht die markierten Zellen und schreibt die Stunden neu.
        private void TabelleTaste(object sender, KeyEventArgs e)
        {
            // Handled and SuppressKeyPress keep the key from reaching the grid as well.
            if (e.Control && e.KeyCode == Keys.D)
            {
                LetztenArbeitstagUebernehmen();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                // Cells whose ReadOnly is set, such as those of the Datum, Tag and Stunden
                // columns, are skipped, so computed text is rewritten only by StundenZeigen.
                // Clearing also removes any error mark.
                foreach (DataGridViewCell zelle in tabelle.SelectedCells)
                {
                    if (zelle.ReadOnly) continue;
                    zelle.Value = string.Empty;
                    zelle.ErrorText = string.Empty;
                }
                // Each affected row is recomputed once, however many of its cells were selected.
                foreach (int zeile in tabelle.SelectedCells.Cast<DataGridViewCell>().Select(z => z.RowIndex).Distinct().ToList())
                    StundenZeigen(zeile);
                SummeZeigen();
                geaendert = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies Von, Bis, Pause, Von 2 and Bis 2 from the nearest row above that has both Von and
        /// Bis filled, clears the code and moves to the next row. In the first row, or when no such
        /// row exists, nothing changes and geaendert stays as it was.
        /// </summary>
        private void LetztenArbeitstagUebernehmen()
        {
            if (tabelle.CurrentCell == null) return;
            // Commits an open edit first, so its value is validated and not left hanging in the
            // editor.
            tabelle.EndEdit();
            int zeile = tabelle.CurrentCell.RowIndex;
            for (int ziel = zeile - 1; ziel >= 0; ziel--)
            {
                DataGridViewRow quelle = tabelle.Rows[ziel];
                if (Wert(quelle, SpalteVon).Length == 0 || Wert(quelle, SpalteBis).Length == 0) continue;
                DataGridViewRow reihe = tabelle.Rows[zeile];
                foreach (int spalte in new[] { SpalteVon, SpalteBis, SpaltePause, SpalteVon2, SpalteBis2 })
                {
                    // The values copied are the normalized cell texts, and their error marks are
                    // cleared because the source row already passed validation.
                    reihe.Cells[spalte].Value = quelle.Cells[spalte].Value;
                    reihe.Cells[spalte].ErrorText = string.Empty;
                }
                reihe.Cells[SpalteKuerzel].Value = string.Empty;
                StundenZeigen(zeile);
                SummeZeigen();
                geaendert = true;
                // On the last day the cursor stays in place.
                if (zeile + 1 < tabelle.Rows.Count)
                    tabelle.CurrentCell = tabelle.Rows[zeile + 1].Cells[SpalteVon];
                break;
            }
        }

        // Strg+D gilt auch, während gerade eine Zelle bearbeitet wird.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees the key before a cell's text editor does, so Strg+D works during
            // an edit too. ContainsFocus limits it to the grid and its editor, and returning true
            // stops all further handling of the key.
            if (keyData == (Keys.Control | Keys.D) && tabelle.ContainsFocus)
            {
                LetztenArbeitstagUebernehmen();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Die bekannten Mitarbeiter des getippten Klienten als Auswahl; das Getippte bleibt.
        private void MitarbeiterVorschlagen()
        {
            // Rebuilds the list from the records whose client matches the typed one
            // case-insensitively, with each employee name once, sorted case-insensitively.
            string klient = auswahlKlient.Text.Trim();
            string getippt = auswahlMitarbeiter.Text;
            auswahlMitarbeiter.Items.Clear();
            foreach (string name in akten.Where(a => string.Equals(a.Klient, klient, StringComparison.CurrentCultureIgnoreCase))
                                            .Select(a => a.Mitarbeiter).Distinct(StringComparer.CurrentCultureIgnoreCase)
                                            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
                auswahlMitarbeiter.Items.Add(name);
            // Puts the typed text back after the list is rebuilt, so the rebuild never replaces
            // what the user entered.
            auswahlMitarbeiter.Text = getippt;
        }

        /// <summary>
        /// Returns the first record whose client and employee both match the trimmed texts
        /// case-insensitively, or null if none does; a null name counts as empty.
        /// </summary>
        private Mitarbeiterakte AkteZu(string mitarbeiter)
        {
            string klient = auswahlKlient.Text.Trim();
            return akten.FirstOrDefault(a => string.Equals(a.Klient, klient, StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(a.Mitarbeiter, (mitarbeiter ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        #endregion

        // =====================================================================
        #region Das Bild der Zeitaufzeichnung

        private void BildWaehlen()
        {
            using (var wahl = new OpenFileDialog
            {
                Title = "Foto oder Scan der Zeitaufzeichnung",
                Filter = "Bilder und PDF (*.jpg, *.png, *.bmp, *.tif, *.pdf)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.pdf|Alle Dateien (*.*)|*.*"
            })
            {
                // Opens in the folder of the current image, which helps when several scans of one
                // client sit side by side.
                if (bilddatei != null) wahl.InitialDirectory = Path.GetDirectoryName(bilddatei);
                if (wahl.ShowDialog(this) == DialogResult.OK)
                    BildLaden(wahl.FileName);
            }
        }

        // Ein Bild oder bis zu 20 Seiten eines PDFs; die bisherigen Seiten werden freigegeben.
        private void BildLaden(string datei)
        {
            // New pages are loaded into a local list first; the old pages are only released once
            // loading succeeded, so a failing file leaves the current image on screen.
            try
            {
                var bilder = new List<Image>();
                if (string.Equals(Path.GetExtension(datei), ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    Cursor = Cursors.WaitCursor;
                    // At most 20 pages are rendered, with a wait cursor meanwhile. It is reset
                    // right after, and again in the catch block if rendering throws.
                    bilder.AddRange(PdfSeiten.Bilder(datei, 20));
                    Cursor = Cursors.Default;
                    // A PDF without a displayable page leaves the previous image and pages
                    // untouched.
                    if (bilder.Count == 0)
                    {
                        MessageBox.Show(this, "Das PDF enthält keine Seite, die sich anzeigen lässt.", "Bild", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                else
                {
                    byte[] daten = File.ReadAllBytes(datei);
                    using (var ms = new MemoryStream(daten))
                    using (Image geladen = Image.FromStream(ms))
                        bilder.Add(new Bitmap(geladen));   // vom Stream gelöst, der Speicher kommt wieder frei
                }
                // The old pages are disposed, and the new list and path take their place.
                SeitenFreigeben();
                seiten.AddRange(bilder);
                bilddatei = datei;
                teiler.Panel1Collapsed = false;
                // Zero makes BildEinpassen fit the new file to the area's width.
                bildzoom = 0;
                SeiteZeigen(0);
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, "Das Bild ließ sich nicht öffnen: " + ex.Message, "Bild",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Zeigt eine Seite und schaltet die Blätterknöpfe.
        private void SeiteZeigen(int index)
        {
            // Ignores an empty list and any index outside it, so a call at either end does
            // nothing.
            if (seiten.Count == 0 || index < 0 || index >= seiten.Count) return;
            seitenIndex = index;
            bild.Image = seiten[index];
            bool mehrere = seiten.Count > 1;
            seitenleiste.Visible = mehrere;
            knopfSeiteZurueck.Enabled = index > 0;
            knopfSeiteVor.Enabled = index + 1 < seiten.Count;
            // A one-page file shows only its file name; a multi-page one appends the position,
            // such as ", Seite 2 von 5".
            schriftBild.Text = Path.GetFileName(bilddatei)
                + (mehrere ? string.Format(CultureInfo.CurrentCulture, ", Seite {0} von {1}", index + 1, seiten.Count) : string.Empty);
            BildEinpassen();
            // Each page starts scrolled to its top-left corner.
            bildflaeche.AutoScrollPosition = Point.Empty;
        }

        private void SeitenFreigeben()
        {
            // The picture's reference is cleared before the images are disposed, so the control
            // never paints a disposed image.
            bild.Image = null;
            foreach (Image seite in seiten) seite.Dispose();
            seiten.Clear();
            seitenIndex = 0;
        }

        // Zoom 0 passt das Bild der Breite der Fläche an; ein Mausrad darüber stellt eine
        // andere Größe ein, die für die weiteren Seiten derselben Datei erhalten bleibt.
        private void BildEinpassen()
        {
            // At zoom 0 the factor becomes the usable width divided by the image width: an area
            // 817 pixels wide with a 17-pixel scrollbar and a 1600-pixel image gives 0.5, so the
            // picture is drawn 800 pixels wide. The floor of 0.1 keeps the size positive while the
            // image half is collapsed.
            if (bild.Image == null) return;
            if (bildzoom <= 0)
                bildzoom = Math.Max(0.1f, (float)(bildflaeche.ClientSize.Width - SystemInformation.VerticalScrollBarWidth) / bild.Image.Width);
            bild.Size = new Size((int)(bild.Image.Width * bildzoom), (int)(bild.Image.Height * bildzoom));
        }

        private void BildMausrad(object sender, MouseEventArgs e)
        {
            if (bild.Image == null) return;
            // Das Rad vergrößert und verkleinert, statt die Fläche zu scrollen.
            bildzoom = Math.Max(0.1f, Math.Min(4f, bildzoom * (e.Delta > 0 ? 1.15f : 1 / 1.15f)));
            BildEinpassen();
            ((HandledMouseEventArgs)e).Handled = true;
        }

        // Erst die nächste Seite des PDFs, dann das nächste Bild im selben Ordner,
        // nach Dateinamen geordnet.
        private void NaechstesBild()
        {
            // Does nothing before any image was chosen. Called after each save-and-next: first the
            // next page of the current PDF, then the next file.
            if (bilddatei == null) return;
            if (seitenIndex + 1 < seiten.Count)
            {
                SeiteZeigen(seitenIndex + 1);
                return;
            }
            // Lists the files in the image's folder that have a known extension, sorted by full
            // path case-insensitively in the current culture, so the order matches file names
            // within the one folder.
            string[] dateien = Directory.GetFiles(Path.GetDirectoryName(bilddatei))
                .Where(d => Bildendungen.Contains(Path.GetExtension(d).ToLowerInvariant()))
                .OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            // Finds the current file ignoring case; if it is missing or last, the label gets a
            // note and the current image stays.
            int stelle = Array.FindIndex(dateien, d => string.Equals(d, bilddatei, StringComparison.OrdinalIgnoreCase));
            if (stelle >= 0 && stelle + 1 < dateien.Length)
                BildLaden(dateien[stelle + 1]);
            else
                schriftBild.Text = Path.GetFileName(bilddatei) + "   (das letzte Bild im Ordner)";
        }

        /// <summary>
        /// Compared with lower-cased extensions; PDFs are included, so the next file may itself be
        /// a multi-page PDF.
        /// </summary>
        private static readonly string[] Bildendungen = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".pdf" };

        #endregion

        // =====================================================================
        #region Der Ordner am Fuß

        private string Ordner { get { return Ansicht.Lies("Handeingabe.Ordner"); } }

        /// <summary>
        /// Shown text depends on whether a folder has been stored; an empty or missing setting
        /// gives the hint that the first save will ask.
        /// </summary>
        private void OrdnerZeigen()
        {
            string ordner = Ordner;
            schriftOrdner.Text = string.IsNullOrEmpty(ordner)
                ? "Gespeichert wird in einem Ordner, den du beim ersten Speichern wählst."
                : "Gespeichert wird in " + ordner;
        }

        /// <summary>
        /// Returns false when the dialog is cancelled, which makes Speichern stop without writing.
        /// </summary>
        private bool OrdnerWaehlen()
        {
            using (var wahl = new FolderBrowserDialog { Description = "Ordner für die von Hand erfassten Zeitaufzeichnungen", SelectedPath = Ordner ?? string.Empty })
            {
                if (wahl.ShowDialog(this) != DialogResult.OK) return false;
                // The chosen folder is stored for later sessions and shown at once in the footer.
                Ansicht.Schreibe("Handeingabe.Ordner", wahl.SelectedPath);
                OrdnerZeigen();
                return true;
            }
        }

        #endregion

        // =====================================================================
        #region Speichern, öffnen und das Fenster schließen

        private void Speichern(bool weiter)
        {
            tabelle.EndEdit();   // ein noch offenes Feld zählt mit
            string klient = auswahlKlient.Text.Trim();
            string mitarbeiter = auswahlMitarbeiter.Text.Trim();
            // Checks run in this order: client, employee, marked cells, at least one filled day,
            // then the folder; each failed check shows a message and returns without writing.
            if (klient.Length == 0)
            {
                MessageBox.Show(this, "Wähl oder tipp den Klienten ein.", "Klient fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                auswahlKlient.Focus();
                return;
            }
            if (mitarbeiter.Length == 0)
            {
                MessageBox.Show(this, "Tipp den Namen des Mitarbeiters ein, wie er in der Zeitaufzeichnung steht.",
                    "Mitarbeiter fehlt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                auswahlMitarbeiter.Focus();
                return;
            }

            // Ein falsch eingetippter Tag klebt sonst lautlos an ungültigen Stunden.
            DataGridViewCell fehler = tabelle.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>())
                .FirstOrDefault(z => !string.IsNullOrEmpty(z.ErrorText));
            // Jumps to the first marked cell, in row-then-column order, and shows its message
            // before refusing to save.
            if (fehler != null)
            {
                tabelle.CurrentCell = fehler;
                MessageBox.Show(this, fehler.ErrorText + Environment.NewLine + Environment.NewLine + "Bessere den rot markierten Tag aus, dann speichere ich.",
                    "Eingabe prüfen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only non-empty days are saved; a sheet with none is refused.
            var tage = Tage();
            if (tage.Count == 0)
            {
                MessageBox.Show(this, "In dieser Zeitaufzeichnung steht noch kein Tag.", "Nichts zu speichern",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A stored folder that no longer exists is treated like none and asked for again.
            if (string.IsNullOrEmpty(Ordner) || !Directory.Exists(Ordner))
                if (!OrdnerWaehlen()) return;

            // A new sheet's file name is client, employee and the month in yyyy-MM form, passed
            // through Ausgabe.Dateiname and ending in Handeingabe.Endung, so the same client,
            // employee and month map to the same file.
            DateTime monat = new DateTime(waehlerMonat.Value.Year, waehlerMonat.Value.Month, 1);
            // Beim Ändern einer erfassten Zeitaufzeichnung wird die Datei ersetzt, nicht daneben gelegt.
            string datei = offeneDatei ?? Path.Combine(Ordner, Ausgabe.Dateiname(klient + " " + mitarbeiter + " " + monat.ToString("yyyy-MM", CultureInfo.InvariantCulture)) + Handeingabe.Endung);
            // Asks before replacing only for a new sheet whose name is already taken; a sheet
            // opened from a file replaces that file silently.
            if (offeneDatei == null && File.Exists(datei)
                && MessageBox.Show(this, "Für " + mitarbeiter + " im " + monat.ToString("MMMM yyyy", kultur) + " gibt es schon eine erfasste Zeitaufzeichnung. Ersetzen?",
                    "Zeitaufzeichnung ersetzen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The month is stored as its first day, and the days in dictionary order.
            var zettel = new Handzettel { Klient = klient, Mitarbeiter = mitarbeiter,
                Personalnummer = feldNummer.Text.Trim(), Monat = monat };
            zettel.Tage.AddRange(tage.Values);
            // A failed write shows the message and returns with nothing changed, so the sheet
            // stays open and still counts as unsaved.
            try
            {
                Handeingabe.Schreibe(zettel, datei);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Die Zeitaufzeichnung ließ sich nicht speichern: " + ex.Message, "Nicht gespeichert",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Keeps each path in the list once, case-insensitively, moving a re-saved file to the
            // end.
            Gespeichert.RemoveAll(d => string.Equals(d, datei, StringComparison.OrdinalIgnoreCase));
            Gespeichert.Add(datei);
            geaendert = false;
            offeneDatei = null;
            // geaendert is already false here, so Close passes Schliessen without a question.
            if (!weiter)
            {
                Close();
                return;
            }

            // Client and month stay for the next sheet; the employee, number and days are cleared,
            // and the title counts the files saved in this window.
            Text = "Von Hand erfassen · " + Gespeichert.Count + " gespeichert";
            auswahlMitarbeiter.Text = string.Empty;
            feldNummer.Text = string.Empty;
            TageAufbauen(null);
            NaechstesBild();
            auswahlMitarbeiter.Focus();
        }

        /// <summary>
        /// Unsaved changes are confirmed first; the dialog starts in the save folder and offers
        /// only the erfasst file type.
        /// </summary>
        private void ErfasstenOeffnen()
        {
            if (geaendert && MessageBox.Show(this, "Die Zeitaufzeichnung hier ist noch nicht gespeichert. Trotzdem einen anderen öffnen?",
                    "Nicht gespeichert", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            using (var wahl = new OpenFileDialog
            {
                Title = "Erfasste Zeitaufzeichnung öffnen",
                Filter = "Von Hand erfasst (*.zeitnachweis)|*.zeitnachweis",
                InitialDirectory = Ordner ?? string.Empty
            })
            {
                if (wahl.ShowDialog(this) == DialogResult.OK)
                    ZettelLaden(wahl.FileName);
            }
        }

        // Die Felder und die Tabelle aus einer erfassten Datei. fuelltGerade verhindert,
        // dass der Monatswechsel die Tage schon beim Setzen der Felder neu aufbaut.
        private void ZettelLaden(string datei)
        {
            // A read error shows a message and leaves every field, the grid and offeneDatei
            // untouched.
            Handzettel zettel;
            try
            {
                zettel = Handeingabe.LiesZettel(datei);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Die Zeitaufzeichnung ließ sich nicht öffnen: " + ex.Message, "Nicht geöffnet",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting the client rebuilds the employee suggestions, and setting the month would
            // rebuild the days if fuelltGerade did not stop it. The number is set last, so the
            // file's value wins over one filled from a matching record.
            fuelltGerade = true;
            auswahlKlient.Text = zettel.Klient;
            waehlerMonat.Value = zettel.Monat;
            auswahlMitarbeiter.Text = zettel.Mitarbeiter;
            feldNummer.Text = zettel.Personalnummer;
            fuelltGerade = false;
            // ToDictionary needs each day to appear only once in the file; days past the end of
            // the month are not shown, because the row loop stops at month end.
            TageAufbauen(zettel.Tage.ToDictionary(t => t.Datum.Day));

            // From now on saving replaces this file.
            offeneDatei = datei;
            // Geöffnet ist noch nichts geändert.
            geaendert = false;
        }

        /// <summary>
        /// Commits an open edit, then asks only when there are unsaved changes and at least one
        /// filled day; a refusal cancels the close. Otherwise the page images are released.
        /// </summary>
        private void Schliessen(object sender, FormClosingEventArgs e)
        {
            tabelle.EndEdit();   // ein noch offenes Feld zählt als getippt
            if (geaendert && Tage().Count > 0
                && MessageBox.Show(this, "Diese Zeitaufzeichnung ist noch nicht gespeichert. Schließen und sie verwerfen?",
                    "Nicht gespeichert", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            SeitenFreigeben();
        }

        #endregion

        // Enter ohne Umschalt-, Strg- oder Alt-Taste meldet "Weiter", statt dass die
        // Tabelle selbst in die nächste Zeile springt.
        private class Tabelle : DataGridView
        {
            /// <summary>
            /// Raised when Enter alone is pressed, after the open edit has been committed.
            /// </summary>
            public event EventHandler Weiter;

            /// <summary>
            /// Catches Enter on the dialog-key path, which is where it arrives while a cell is
            /// being edited; returning true stops the grid from moving down a row.
            /// </summary>
            protected override bool ProcessDialogKey(Keys keyData)
            {
                // Nur Enter allein zählt; Strg+Enter und Alt+Enter gehen an die Tabelle.
                if ((keyData & Keys.KeyCode) == Keys.Return && (keyData & (Keys.Shift | Keys.Control | Keys.Alt)) == 0)
                {
                    // EndEdit runs before the event, so ZelleFertig has already normalized the
                    // cell when Weiterspringen reads the row.
                    EndEdit();
                    if (Weiter != null) Weiter(this, EventArgs.Empty);
                    return true;
                }
                return base.ProcessDialogKey(keyData);
            }

            /// <summary>
            /// The same handling on the grid's own key path, used when no edit is open, so Enter
            /// moves the same way whether or not a cell is in edit mode.
            /// </summary>
            protected override bool ProcessDataGridViewKey(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && !e.Control && !e.Alt && !e.Shift)
                {
                    EndEdit();
                    if (Weiter != null) Weiter(this, EventArgs.Empty);
                    return true;
                }
                return base.ProcessDataGridViewKey(e);
            }
        }
    }
}
