/*
 * Lists the stored employee records of one chosen client in a grid and lets the user pick a
 * collective agreement and a working-time model for each record, either per cell or for all
 * selected rows at once. Picked values are only staged in the dictionaries wahl and wahlKv; they
 * reach the records when Uebernehmen writes them, clears both dictionaries and calls
 * bestand.Anwenden. ListeFuellen rebuilds the combo items and the rows from speicher and bestand
 * whenever the client changes and after every save, add, edit or delete, with the fuellt flag
 * keeping ZelleGeaendert out of that rebuild. Adding and editing go through ModellFenster, and
 * deleting goes through a confirmation; each of these calls bestand.Anwenden at once. Closing
 * while changes are still staged asks whether to save, discard or stay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;
using M_Tools;

namespace TalraRio
{

   

    /// <summary>
    /// Zeigt die gespeicherten Mitarbeiter eines Klienten; jedem werden Kollektivvertrag und
    /// Arbeitszeitmodell zugeordnet.
    /// </summary>
    public class MitarbeiterFenster : Form
    {
        /// <summary>
        /// Source of the clients, collective agreements and model templates that the grid and the
        /// combo boxes offer.
        /// </summary>
        private readonly Aktenspeicher speicher;
        /// <summary>
        /// Holds the employee records shown in the grid; every add, edit, delete and save ends with
        /// a call to its Anwenden.
        /// </summary>
        private readonly IMitarbeiterBestand bestand;
        /// <summary>
        /// Changing its selection rebuilds the whole grid for the newly selected client.
        /// </summary>
        private readonly ComboBox auswahlKlient = new ComboBox();
        private readonly Label schriftKvKlient = new Label();
        private readonly DataGridView gitter = new DataGridView();
        /// <summary>
        /// Bulk choice of collective agreement; its items are the Kollektivvertrag objects
        /// themselves, not their names.
        /// </summary>
        private readonly ComboBox auswahlKvMarkierte = new ComboBox();
        /// <summary>
        /// Bulk choice of working-time model; its items are the Modellvorlage objects themselves,
        /// not their names.
        /// </summary>
        private readonly ComboBox auswahlFuerMarkierte = new ComboBox();
        private readonly Button knopfFuerMarkierte = new Button();
        private readonly Button knopfNeu = new Button();
        private readonly Button knopfBearbeiten = new Button();
        private readonly Button knopfEntfernen = new Button();
        private readonly Button knopfUebernehmen = new Button();
        private readonly Button knopfSchliessen = new Button();
        private readonly Label schriftStatus = new Label();
        private readonly ToolTip hinweise = new ToolTip();

        /// <summary>Die Zuordnung, gewählt aber noch nicht übernommen.</summary>
        private readonly Dictionary<Mitarbeiterakte, Modellvorlage> wahl = new Dictionary<Mitarbeiterakte, Modellvorlage>();

        /// <summary>Der Kollektivvertrag, gewählt aber noch nicht übernommen.</summary>
        private readonly Dictionary<Mitarbeiterakte, Kollektivvertrag> wahlKv = new Dictionary<Mitarbeiterakte, Kollektivvertrag>();
        /// <summary>
        /// True while ListeFuellen writes rows, so that ZelleGeaendert ignores any value change
        /// raised during the rebuild instead of staging it.
        /// </summary>
        private bool fuellt;

        /// <summary>
        /// These indexes must match the order in which Aufbauen adds the columns: name, number,
        /// agreement, model, stand.
        /// </summary>
        private const int SpalteKv = 2;
        private const int SpalteModell = 3;

        /// <summary>
        /// Light red background for an agreement or model cell that has no value.
        /// </summary>
        private static readonly Color Fehlt = Color.FromArgb(255, 228, 228);

        /// <param name="klient">Der Klient, dessen gespeicherte Mitarbeiter das Fenster zeigt.</param>
        /// <param name="markieren">So einer steht vorgewählt, sonst der erste.</param>
        public MitarbeiterFenster(Aktenspeicher speicher, IMitarbeiterBestand bestand, string klient, Mitarbeiterakte markieren)
        {
            this.speicher = speicher;
            this.bestand = bestand;
            // The records are handed to speicher before the client list is filled from
            // speicher.Klienten.
            speicher.KlientenErgaenzen(bestand.Akten);
            Aufbauen();
            // Setting the selected client raises SelectedIndexChanged, which runs ListeFuellen, so
            // the rows exist before Markieren searches them; an unknown or null client falls back
            // to the first one alphabetically.
            KlientenFuellen(speicher.KlientZu(klient));
            // A null record or one that belongs to another client leaves the selection as
            // ListeFuellen left it.
            Markieren(markieren);
        }

        /// <summary>Wie viele Änderungen noch auf „Übernehmen“ warten.</summary>
        private int Wartend
        {
            get
            {
                // A record staged for both agreement and model counts once. Example: A in wahl and
                // A and B in wahlKv give the set {A, B}, so 2.
                HashSet<Mitarbeiterakte> alle = new HashSet<Mitarbeiterakte>(wahl.Keys);
                alle.UnionWith(wahlKv.Keys);
                return alle.Count;
            }
        }

        // -- Aufbau --------------------------------------------------------------------------------

        private void Aufbauen()
        {
            Text = "Mitarbeiter";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(1000, 620);
            MinimumSize = new Size(800, 440);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            BackColor = Gestaltung.Grund;

            // Five rows: intro text, client header, grid, bulk bar and status line with buttons;
            // only the grid row takes the remaining height.
            TableLayoutPanel grund = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 1,
                RowCount = 5
            };
            grund.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grund.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grund.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grund.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            grund.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grund.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label einleitung = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(960, 0),
                Margin = new Padding(3, 3, 3, 10),
                ForeColor = Gestaltung.TextLeise,
                Text = "Die gespeicherten Mitarbeiter eines Klienten. Jeder braucht einen Kollektivvertrag und ein "
                       + "Arbeitszeitmodell; was fehlt, ist rot. Beides wählst du direkt in der Liste, für mehrere "
                       + "auf einmal: Zeilen markieren (Strg oder Umschalt), unten wählen und „Zuordnen“. "
                       + "„Bearbeiten“ ändert Name, Personalnummer, Klient und die Stände. "
                       + "„Übernehmen“ speichert, das Fenster bleibt offen."
            };
            grund.Controls.Add(einleitung, 0, 0);

            TableLayoutPanel kopf = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Margin = new Padding(0, 0, 0, 8)
            };
            kopf.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            kopf.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            kopf.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            Label schriftKlient = new Label { AutoSize = true, Text = "Klient:", Margin = new Padding(3, 7, 8, 3) };
            auswahlKlient.DropDownStyle = ComboBoxStyle.DropDownList;
            auswahlKlient.Dock = DockStyle.Fill;
            // The rebuild passes no row to select; staged choices are keyed by record, so they
            // survive a client switch and show up again when that client is selected later.
            auswahlKlient.SelectedIndexChanged += delegate { ListeFuellen(null); };
            schriftKvKlient.AutoSize = true;
            schriftKvKlient.Margin = new Padding(20, 7, 3, 3);
            schriftKvKlient.ForeColor = Gestaltung.TextLeise;
            kopf.Controls.Add(schriftKlient, 0, 0);
            kopf.Controls.Add(auswahlKlient, 1, 0);
            kopf.Controls.Add(schriftKvKlient, 2, 0);
            grund.Controls.Add(kopf, 0, 1);

            gitter.Dock = DockStyle.Fill;
            gitter.AllowUserToAddRows = false;
            gitter.AllowUserToDeleteRows = false;
            gitter.RowHeadersVisible = false;
            gitter.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitter.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gitter.MultiSelect = true;
            // EditOnEnter lets a single click into a combo cell start editing, so the drop-down is
            // reachable without a second click.
            gitter.EditMode = DataGridViewEditMode.EditOnEnter;
            gitter.Columns.Add(new DataGridViewTextBoxColumn() { Name = "mitarbeiter", HeaderText = "Mitarbeiter", ReadOnly = true, FillWeight = 120F });
            gitter.Columns.Add(new DataGridViewTextBoxColumn() { Name = "nummer", HeaderText = "Personalnummer", ReadOnly = true, FillWeight = 60F });
            gitter.Columns.Add(new DataGridViewComboBoxColumn() { Name = "kv", HeaderText = "Kollektivvertrag", FillWeight = 110F, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton });
            gitter.Columns.Add(new DataGridViewComboBoxColumn() { Name = "modell", HeaderText = "Arbeitszeitmodell", FillWeight = 140F, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton });
            gitter.Columns.Add(new DataGridViewTextBoxColumn() { Name = "stand", HeaderText = "Stand", ReadOnly = true, FillWeight = 70F });
            gitter.Columns[0].ToolTipText = "Der Mitarbeiter, so wie er im Zeitnachweis steht. Doppelklick öffnet ihn zum Bearbeiten.";
            gitter.Columns[1].ToolTipText = "Personalnummer laut Zeitnachweis.";
            gitter.Columns[SpalteKv].ToolTipText = "Der Kollektivvertrag des jüngsten Stands, aus den Kollektivverträgen des Klienten. Klick zum Ändern.";
            gitter.Columns[SpalteModell].ToolTipText = "Das Arbeitszeitmodell des jüngsten Stands. Klick zum Ändern.";
            gitter.Columns[4].ToolTipText = "Ab wann der jüngste Stand gilt und wie viele Stände der Mitarbeiter hat.";
            // Committing as soon as the cell is dirty makes CellValueChanged fire the moment an
            // item is picked, not only when the cell is left, so staging and colouring follow each
            // pick at once.
            gitter.CurrentCellDirtyStateChanged += delegate
            {
                if (gitter.IsCurrentCellDirty)
                {
                    gitter.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            gitter.CellValueChanged += ZelleGeaendert;
            // RowIndex is -1 for the header row; double-clicks inside the two combo columns are
            // left to the combo editing.
            gitter.CellDoubleClick += delegate (object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex != SpalteKv && e.ColumnIndex != SpalteModell)
                {
                    Bearbeiten(gitter.Rows[e.RowIndex].Tag as Mitarbeiterakte);
                }
            };
            gitter.SelectionChanged += delegate { KnoepfeNachfuehren(); };
            // Setting ThrowException to false stops the grid from raising an exception when a cell
            // value cannot be shown, for example a value that is not among the column's items.
            gitter.DataError += delegate (object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            Gestaltung.Tabelle(gitter);
            Panel gitterFeld = new Panel { Dock = DockStyle.Fill, BackColor = Gestaltung.Flaeche, Padding = new Padding(10), Margin = new Padding(0) };
            gitterFeld.Controls.Add(gitter);
            grund.Controls.Add(gitterFeld, 0, 2);

            TableLayoutPanel unten = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = new Padding(0, 8, 0, 0)
            };
            unten.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            unten.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            FlowLayoutPanel links = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };

            // AutoSize lets the text and icon widen a button beyond the given size, which serves
            // only as a starting size.
            foreach (Button knopf in new Button[] { knopfNeu, knopfBearbeiten, knopfEntfernen })
            {
                knopf.AutoSize = true;
                knopf.Size = new Size(110, 30);
                links.Controls.Add(knopf);
            }
            knopfNeu.Text = "Neu ...";
            knopfNeu.Click += delegate { Anlegen(); };
            knopfBearbeiten.Text = "Bearbeiten ...";
            // Markierte returns rows in display order, so this is the topmost selected row;
            // KnoepfeNachfuehren enables the button only when exactly one row is selected.
            knopfBearbeiten.Click += delegate { Bearbeiten(Markierte().FirstOrDefault()); };
            knopfEntfernen.Text = "Entfernen";
            knopfEntfernen.Click += delegate { Entfernen(); };

            FlowLayoutPanel rechts = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            Label schriftFuer = new Label { AutoSize = true, Text = "Markierte auf:", Margin = new Padding(3, 7, 8, 3) };
            auswahlKvMarkierte.DropDownStyle = ComboBoxStyle.DropDownList;
            auswahlKvMarkierte.Width = 170;
            auswahlFuerMarkierte.DropDownStyle = ComboBoxStyle.DropDownList;
            auswahlFuerMarkierte.Width = 220;
            knopfFuerMarkierte.Text = "Zuordnen";
            knopfFuerMarkierte.AutoSize = true;
            knopfFuerMarkierte.Size = new Size(110, 30);
            knopfFuerMarkierte.Click += delegate { FuerMarkierte(); };
            rechts.Controls.Add(schriftFuer);
            rechts.Controls.Add(auswahlKvMarkierte);
            rechts.Controls.Add(auswahlFuerMarkierte);
            rechts.Controls.Add(knopfFuerMarkierte);

            unten.Controls.Add(links, 0, 0);
            unten.Controls.Add(rechts, 1, 0);
            grund.Controls.Add(unten, 0, 3);

            // Passt die rechte Leiste nicht mehr neben die Knöpfe links, rückt sie in die nächste Zeile,
            // statt bei engem Fenster aus dem Bild zu laufen.
            unten.Layout += delegate
            {
                // Compares the width both bars need with the panel width. Example: links 360 plus
                // rechts 560 plus the margins and the this.Mass(16) spacing, against a panel 900
                // wide, moves rechts to column 0, row 1; otherwise it stays at column 1, row 0.
                TableLayoutPanelCellPosition ziel = links.PreferredSize.Width + rechts.PreferredSize.Width
                    + links.Margin.Horizontal + rechts.Margin.Horizontal + this.Mass(16) > unten.ClientSize.Width
                    ? new TableLayoutPanelCellPosition(0, 1) : new TableLayoutPanelCellPosition(1, 0);
                // The position is changed only when it differs, so an unchanged layout does not
                // set the cell position again on every layout pass.
                if (!unten.GetCellPosition(rechts).Equals(ziel))
                {
                    unten.SetCellPosition(rechts, ziel);
                }
            };

            TableLayoutPanel knoepfe = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = new Padding(0, 10, 0, 0)
            };
            knoepfe.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            knoepfe.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            schriftStatus.AutoSize = true;
            schriftStatus.Margin = new Padding(3, 9, 3, 3);
            schriftStatus.ForeColor = Gestaltung.TextLeise;
            // With RightToLeft flow the first button added, Schliessen, sits at the far right and
            // Übernehmen to its left.
            FlowLayoutPanel rechtsUnten = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
            foreach (Button knopf in new Button[] { knopfSchliessen, knopfUebernehmen })
            {
                knopf.AutoSize = true;
                knopf.Size = new Size(120, 30);
                rechtsUnten.Controls.Add(knopf);
            }
            knopfUebernehmen.Text = "Übernehmen";
            knopfUebernehmen.Click += delegate { Uebernehmen(); };
            knopfSchliessen.Text = "Schließen";
            knopfSchliessen.Click += delegate { Close(); };
            knoepfe.Controls.Add(schriftStatus, 0, 0);
            knoepfe.Controls.Add(rechtsUnten, 1, 0);
            grund.Controls.Add(knoepfe, 0, 4);

            Controls.Add(grund);
            // Escape presses Schließen, which goes through Close and therefore through the
            // Schliessen prompt in FormClosing.
            CancelButton = knopfSchliessen;
            // Every way of closing, whether the button, Escape or the title bar, passes through
            // Schliessen.
            FormClosing += Schliessen;

            // Die Hinweise zu den Feldern.
            hinweise.AutoPopDelay = 30000;
            hinweise.SetToolTip(einleitung, "Wozu das Fenster da ist: die Mitarbeiter eines Klienten pflegen und ihnen Kollektivvertrag und "
                                            + "Arbeitszeitmodell geben.");
            hinweise.SetToolTip(schriftKlient, "Der Klient, dessen Mitarbeiter unten stehen.");
            hinweise.SetToolTip(auswahlKlient, "Der Klient, dessen gespeicherte Mitarbeiter unten stehen, alphabetisch.");
            hinweise.SetToolTip(schriftKvKlient, "Die Kollektivverträge, die bei diesem Klienten gelten. Welche das sind, hakst du unter "
                                                 + "„Klienten …“ an.");
            hinweise.SetToolTip(gitter, "Die gespeicherten Mitarbeiter des Klienten. Klick in die Spalte Kollektivvertrag oder "
                                + "Arbeitszeitmodell, um sie zu ändern; Doppelklick auf den Namen öffnet den Mitarbeiter. "
                                + "Rot heißt: fehlt noch.");
            hinweise.SetToolTip(knopfNeu, "Legt einen Mitarbeiter für diesen Klienten an, etwa bevor sein erster Zeitnachweis kommt.");
            hinweise.SetToolTip(knopfBearbeiten, "Öffnet den markierten Mitarbeiter: Name, Personalnummer, Klient, "
                                + "Sozialversicherungsnummer, Stände und Gehälter.");
            hinweise.SetToolTip(knopfEntfernen, "Entfernt die markierten Mitarbeiter samt ihren gespeicherten Angaben, etwa wenn sie falsch "
                                + "zugeordnet eingelesen wurden. Gehört einer nur zum falschen Klienten, ändere ihn "
                                + "lieber unter „Bearbeiten“.");
            hinweise.SetToolTip(schriftFuer, "Gibt allen markierten Zeilen denselben Kollektivvertrag, dasselbe Modell oder beides.");
            hinweise.SetToolTip(auswahlKvMarkierte, "Der Kollektivvertrag für alle markierten Mitarbeiter. Leer lassen, wenn nur das "
                                + "Modell wechseln soll.");
            hinweise.SetToolTip(auswahlFuerMarkierte, "Das Modell für alle markierten Mitarbeiter. Leer lassen, wenn nur der "
                                + "Kollektivvertrag wechseln soll.");
            hinweise.SetToolTip(knopfFuerMarkierte, "Setzt das Gewählte bei allen markierten Mitarbeitern. Gespeichert wird mit "
                                + "„Übernehmen“.");
            hinweise.SetToolTip(schriftStatus, "Ob noch Änderungen auf „Übernehmen“ warten.");
            hinweise.SetToolTip(knopfUebernehmen, "Speichert die Zuordnungen und rechnet die eingelesenen Zeitnachweise neu. Das Fenster "
                                + "bleibt offen.");
            hinweise.SetToolTip(knopfSchliessen, "Schließt das Fenster. Warten noch Änderungen, fragt es vorher.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            // Die Knöpfe tragen Symbole.
            Gestaltung.Knopf(knopfNeu, "person_add", Knopfart.Neben);
            Gestaltung.Knopf(knopfBearbeiten, "edit", Knopfart.Neben);
            Gestaltung.Knopf(knopfEntfernen, "person_delete", Knopfart.Neben);
            Gestaltung.Knopf(knopfFuerMarkierte, "people_team", Knopfart.Neben);
            Gestaltung.Knopf(knopfUebernehmen, "checkmark", Knopfart.Haupt);
            Gestaltung.Knopf(knopfSchliessen, "dismiss", Knopfart.Neben);
            LesehilfeFenster.Anmelden(this);
            Ansicht.FensterMerken(this, "Mitarbeiter");
            // Gestaltung.Schriften is applied to the grid only once the form loads, not while it
            // is being built.
            Load += delegate { Gestaltung.Schriften(gitter); };
        }

        // -- Liste ---------------------------------------------------------------------------------

        private void KlientenFuellen(Klient auswaehlen)
        {
            // Items are rebuilt from speicher.Klienten every time, so clients added or renamed by
            // ModellFenster show up after Anlegen or Bearbeiten.
            auswahlKlient.Items.Clear();
            // Sorted by name, ignoring case, by the rules of the current culture.
            foreach (Klient klient in speicher.Klienten.Values.OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                auswahlKlient.Items.Add(klient);
            }
            // A client that is not in the list, or null, selects the first client; with no clients
            // at all SelectedItem becomes null and the grid stays empty.
            auswahlKlient.SelectedItem = auswaehlen != null && auswahlKlient.Items.Contains(auswaehlen)
                ? auswaehlen : auswahlKlient.Items.Cast<Klient>().FirstOrDefault();
        }

        private System.Collections.Generic.IEnumerable<Mitarbeiterakte> Markierte()
        {
            // Ordered by row index, so the result follows the grid from top to bottom, not the
            // order in which rows were clicked; rows without a record in Tag are dropped.
            return gitter.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(r => r.Index)
                .Select(r => r.Tag as Mitarbeiterakte)
                .Where(a => a != null);
        }

        private void Markieren(Mitarbeiterakte akte)
        {
            if (akte == null)
            {
                return;
            }
            // Rows are matched by reference to the record stored in their Tag.
            DataGridViewRow ziel = gitter.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag == akte);
            if (ziel != null)
            {
                // Only the target row stays selected, and it becomes the current row so the grid
                // shows it.
                gitter.ClearSelection();
                ziel.Selected = true;
                gitter.CurrentCell = ziel.Cells[0];
            }
        }

        /// <summary>Die Kollektivverträge des Klienten alphabetisch, sonst alle.</summary>
        /// <remarks>
        /// Hat der Klient noch keinen angehakt, werden alle angeboten,
        /// sonst ließe sich gar keiner zuordnen.
        /// </remarks>
        private List<Kollektivvertrag> VertraegeVon(Klient klient)
        {
            // speicher.Vorlagen supplies the collective agreements; without a client, or when the
            // client has none ticked, all of them are returned.
            IEnumerable<Kollektivvertrag> alle = speicher.Vorlagen.Values;
            if (klient != null && klient.Kollektivvertraege.Count > 0)
            {
                // Matching is by agreement name through HatKollektivvertrag.
                alle = alle.Where(v => klient.HatKollektivvertrag(v.Name));
            }
            return alle.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private void ListeFuellen(Mitarbeiterakte markieren)
        {
            // Set first so that nothing done below can stage a change through ZelleGeaendert.
            fuellt = true;
            Klient klient = auswahlKlient.SelectedItem as Klient;
            List<Modellvorlage> modelle = speicher.Modelle.Values.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            List<Kollektivvertrag> vertraege = VertraegeVon(klient);
            // Null client gives an empty label, a client with no ticked agreements gives the "all
            // available" text, and otherwise the ticked names are listed alphabetically.
            schriftKvKlient.Text = klient == null ? string.Empty
                : klient.Kollektivvertraege.Count == 0 ? "Noch keine Kollektivverträge angehakt, alle stehen zur Wahl."
                : "Kollektivverträge: " + string.Join(", ", klient.Kollektivvertraege.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase));
            DataGridViewComboBoxColumn kvSpalte = (DataGridViewComboBoxColumn)gitter.Columns["kv"];
            DataGridViewComboBoxColumn spalte = (DataGridViewComboBoxColumn)gitter.Columns["modell"];
            // The grid columns hold agreement and model names as strings, while the bulk combo
            // boxes hold the objects; both are filled from the same sorted lists so they offer the
            // same entries.
            kvSpalte.Items.Clear();
            spalte.Items.Clear();
            auswahlKvMarkierte.Items.Clear();
            auswahlFuerMarkierte.Items.Clear();
            foreach (Kollektivvertrag vertrag in vertraege)
            {
                kvSpalte.Items.Add(vertrag.Name);
                auswahlKvMarkierte.Items.Add(vertrag);
            }
            foreach (Modellvorlage vorlage in modelle)
            {
                spalte.Items.Add(vorlage.Name);
                auswahlFuerMarkierte.Items.Add(vorlage);
            }

            gitter.Rows.Clear();
            if (klient != null)
            {
                // A record belongs to the client when its Klient text equals the client name,
                // ignoring case; rows are sorted by employee name.
                foreach (Mitarbeiterakte akte in bestand.Akten.Where(a => string.Equals(a.Klient, klient.Name, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(a => a.Mitarbeiter, StringComparer.CurrentCultureIgnoreCase))
                {
                    Arbeitszeitmodell modell = akte.Modell; // das des jüngsten Stands, der gilt
                    Modellvorlage gewaehlt;
                    // A staged model takes precedence over the one stored in the newest stand, so
                    // pending choices stay visible after a rebuild.
                    if (!wahl.TryGetValue(akte, out gewaehlt))
                    {
                        gewaehlt = modell.Vorlage;
                    }
                    Kollektivvertrag gewaehltKv;
                    // The same precedence applies to the collective agreement.
                    if (!wahlKv.TryGetValue(akte, out gewaehltKv))
                    {
                        gewaehltKv = modell.Kollektivvertrag;
                    }
                    // An agreement already assigned to the record but not ticked for the client is
                    // added to the column items, so the cell can still show it.
                    if (gewaehltKv != null && !kvSpalte.Items.Contains(gewaehltKv.Name))
                    {
                        kvSpalte.Items.Add(gewaehltKv.Name);
                    }
                    // The stand column shows GueltigText and adds the count only when there is
                    // more than one stand, for example " (3 Stände)".
                    int reihe = gitter.Rows.Add(akte.Mitarbeiter,
                        akte.Personalnummer,
                        gewaehltKv == null ? null : gewaehltKv.Name,
                        gewaehlt == null ? null : gewaehlt.Name,
                        modell.GueltigText + (akte.Staende.Count > 1 ? " (" + akte.Staende.Count + " Stände)" : string.Empty));
                    DataGridViewRow zeile = gitter.Rows[reihe];
                    // The Tag ties the row to its record; Markierte, Markieren, ZelleGeaendert and
                    // the double-click handler all read it back from there.
                    zeile.Tag = akte;
                    zeile.Cells[0].ToolTipText = akte.Mitarbeiter + ". Doppelklick öffnet den Mitarbeiter zum Bearbeiten.";
                    ZellenFaerben(zeile, gewaehltKv, gewaehlt);
                }
            }

            // The column widths are set once all rows are written, so they can take the content
            // into account.
            Gestaltung.Spaltenbreiten(gitter);
            // Cleared before Markieren and the status update, so later user edits are staged
            // again.
            fuellt = false;
            // Leaves no row selected unless Markieren finds the given record.
            gitter.ClearSelection();
            Markieren(markieren);
            KnoepfeNachfuehren();
            StatusSetzen();
        }

        /// <summary>Rot, wer keinen Kollektivvertrag oder kein Modell hat.</summary>
        private static void ZellenFaerben(DataGridViewRow reihe, Kollektivvertrag kv, Modellvorlage modell)
        {
            DataGridViewCell kvZelle = reihe.Cells[SpalteKv];
            // Color.Empty removes the cell's own colour, so the grid's default style shows again.
            kvZelle.Style.BackColor = kv == null ? Fehlt : Color.Empty;
            kvZelle.ToolTipText = kv == null
                ? "Kollektivvertrag fehlt. Ohne ihn stimmen Überstunden und Zuschläge nicht; klick hier und wähl einen."
                : kv.Titel;
            DataGridViewCell zelle = reihe.Cells[SpalteModell];
            zelle.Style.BackColor = modell == null ? Fehlt : Color.Empty;
            // Without a model the tooltip asks for one; otherwise it shows the template's
            // Kurztext.
            zelle.ToolTipText = modell == null ? "Arbeitszeitmodell fehlt. Klick hier und wähl eines." : modell.Kurztext;
        }

        private void KnoepfeNachfuehren()
        {
            int markiert = gitter.SelectedRows.Count;
            // Editing works on one record only, while deleting and bulk assigning work on any
            // number of selected rows.
            knopfBearbeiten.Enabled = markiert == 1;
            knopfEntfernen.Enabled = markiert > 0;
            knopfFuerMarkierte.Enabled = markiert > 0;
            // A new record needs a client to belong to.
            knopfNeu.Enabled = auswahlKlient.SelectedItem != null;
        }

        private void StatusSetzen()
        {
            int wartend = Wartend;
            // Counts the records of every client, not just the one shown, and reads their stored
            // state, so staged choices do not lower this number until they are saved.
            int ohne = bestand.Akten.Count(a => a.FehlendeZuordnung != null);
            string schriftOhne = ohne == 1 ? " 1 Mitarbeiter ist noch nicht vollständig zugeordnet."
                : ohne != 0 ? " " + ohne + " Mitarbeiter sind noch nicht vollständig zugeordnet." : string.Empty;
            // Example: two staged records and one incomplete record give "2 Änderungen warten auf
            // „Übernehmen“. 1 Mitarbeiter ist noch nicht vollständig zugeordnet."
            schriftStatus.Text = (wartend == 1 ? "1 Änderung wartet auf „Übernehmen“."
                : wartend != 0 ? wartend + " Änderungen warten auf „Übernehmen“." : "Alles gespeichert.") + schriftOhne;
            // The subdued text colour is used only when nothing is pending and nothing is missing;
            // otherwise an amber colour is used.
            schriftStatus.ForeColor = wartend == 0 && ohne == 0 ? Gestaltung.TextLeise : Color.FromArgb(0xA0, 0x5A, 0x00);
        }

        // -- Auswahl und Zuordnen ------------------------------------------------------------------

        private void ZelleGeaendert(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores rebuilds, the header row and every column other than agreement and model.
            if (fuellt || e.RowIndex < 0 || (e.ColumnIndex != SpalteKv && e.ColumnIndex != SpalteModell))
            {
                return;
            }
            DataGridViewRow reihe = gitter.Rows[e.RowIndex];
            Mitarbeiterakte akte = reihe.Tag as Mitarbeiterakte;
            // Cell values are names; an empty cell stages nothing and leaves the current staging
            // as it is.
            string name = reihe.Cells[e.ColumnIndex].Value as string;
            if (akte == null || string.IsNullOrEmpty(name))
            {
                return;
            }
            if (e.ColumnIndex == SpalteModell)
            {
                // The name is turned back into a template through speicher.Modell.
                Modellvorlage neu = speicher.Modell(name);
                // Wer zum Ausgangszustand zurückwählt, hebt die Vormerkung wieder auf, statt sie blind
                // zu schreiben.
                if (akte.Modell.Vorlage == neu && akte.Staende.All(s => s.Vorlage != null))
                {
                    wahl.Remove(akte);
                }
                else
                {
                    wahl[akte] = neu;
                }
            }
            else
            {
                Kollektivvertrag neu = speicher.Vorlage(name);
                // Same rule for the agreement: picking the current agreement clears the staging
                // only when no stand lacks an agreement.
                if (akte.Modell.Kollektivvertrag == neu && akte.Staende.All(s => s.Kollektivvertrag != null))
                {
                    wahlKv.Remove(akte);
                }
                else
                {
                    wahlKv[akte] = neu;
                }
            }
            // The colours follow the effective values, staged or else stored, so a cell turns
            // white as soon as something is picked.
            Modellvorlage gewaehlt;
            if (!wahl.TryGetValue(akte, out gewaehlt))
            {
                gewaehlt = akte.Modell.Vorlage;
            }
            Kollektivvertrag gewaehltKv;
            if (!wahlKv.TryGetValue(akte, out gewaehltKv))
            {
                gewaehltKv = akte.Modell.Kollektivvertrag;
            }
            ZellenFaerben(reihe, gewaehltKv, gewaehlt);
            StatusSetzen();
        }

        private void FuerMarkierte()
        {
            Kollektivvertrag kv = auswahlKvMarkierte.SelectedItem as Kollektivvertrag;
            Modellvorlage modell = auswahlFuerMarkierte.SelectedItem as Modellvorlage;
            // Either choice alone is enough; a combo box left empty leaves its column unchanged.
            if (kv == null && modell == null)
            {
                MessageBox.Show(this, "Wähl zuerst Kollektivvertrag, Modell oder beides für die markierten Mitarbeiter.", "Nichts gewählt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting Value raises CellValueChanged and so runs ZelleGeaendert for each row; since
            // fuellt is false there, each row is staged or unstaged by the same rules as a manual
            // pick.
            foreach (DataGridViewRow reihe in gitter.SelectedRows)
            {
                // Das Ändern der Zelle hebt die Vormerkung des Falles auf, bei dem das Gewählte schon
                // steht, und setzt sie bei allen anderen.
                if (kv != null)
                {
                    reihe.Cells[SpalteKv].Value = kv.Name;
                }
                if (modell != null)
                {
                    reihe.Cells[SpalteModell].Value = modell.Name;
                }
            }
        }

        /// <summary>Schreibt die vorgemerkten Zuordnungen, speichert sie und rechnet neu.</summary>
        private void Uebernehmen()
        {
            // Commits a cell that is still being edited, so its pick is staged before the
            // dictionaries are written.
            gitter.EndEdit();
            // Die Wahl gilt für den jüngsten Stand und für ältere Stände, denen noch nichts
            // zugeordnet ist.
            foreach (KeyValuePair<Mitarbeiterakte, Modellvorlage> wahlDesMitarbeiters in wahl)
            {
                // The staged template goes to the newest stand through ModellZuordnen; older
                // stands get it only where they have no template yet, so templates already set
                // there stay.
                wahlDesMitarbeiters.Key.Modell.ModellZuordnen(wahlDesMitarbeiters.Value);
                foreach (Arbeitszeitmodell stand in wahlDesMitarbeiters.Key.Staende.Where(s => s.Vorlage == null))
                {
                    stand.ModellZuordnen(wahlDesMitarbeiters.Value);
                }
            }
            foreach (KeyValuePair<Mitarbeiterakte, Kollektivvertrag> wahlDesMitarbeiters in wahlKv)
            {
                // The agreement is written directly to the newest stand, and older stands get it
                // only where they have none.
                wahlDesMitarbeiters.Key.Modell.Kollektivvertrag = wahlDesMitarbeiters.Value;
                foreach (Arbeitszeitmodell stand in wahlDesMitarbeiters.Key.Staende.Where(s => s.Kollektivvertrag == null))
                {
                    stand.Kollektivvertrag = wahlDesMitarbeiters.Value;
                }
                // Gewählt, was noch nicht bei ihm in der Liste steht, gehört ab jetzt dazu, sonst sähe
                // man im Klientenfenster, dass beim Mitarbeiter etwas steht, das sonst nirgends gilt.
                Klient klient = speicher.KlientZu(wahlDesMitarbeiters.Key.Klient);
                // The client is looked up from the record's client text; the name is added to the
                // client's list only if it is not ticked there yet.
                if (klient != null && !klient.HatKollektivvertrag(wahlDesMitarbeiters.Value.Name))
                {
                    klient.Kollektivvertraege.Add(wahlDesMitarbeiters.Value.Name);
                }
            }
            // Read before the dictionaries are cleared, because Wartend counts their keys.
            int wartend = Wartend;
            wahl.Clear();
            wahlKv.Clear();
            // Called only after all staged values have been written to the records.
            bestand.Anwenden();
            // Markierte is read before ListeFuellen clears the rows, so the first previously
            // selected record stays selected.
            ListeFuellen(Markierte().FirstOrDefault());
            // With nothing staged this reports that nothing needed saving; otherwise the status
            // from StatusSetzen is kept when it reports incomplete records, and any other status
            // is replaced by the saved message.
            schriftStatus.Text = wartend == 0 ? "Nichts zu übernehmen, alles war schon gespeichert."
                : schriftStatus.Text.Contains("nicht vollständig") ? schriftStatus.Text : "Gespeichert und neu gerechnet.";
        }

        private void Schliessen(object sender, FormClosingEventArgs e)
        {
            // With nothing staged the form closes without asking.
            if (Wartend == 0)
            {
                return;
            }
            DialogResult antwort = MessageBox.Show(this, "Es warten noch Änderungen. Vor dem Schließen übernehmen?", "Änderungen übernehmen",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the form open; No closes it and the staged choices, which live only in
            // the dictionaries, are lost.
            if (antwort == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else if (antwort == DialogResult.Yes)
            {
                // Yes saves first and then lets the closing go on.
                Uebernehmen();
            }
        }

        // -- Anlegen, Bearbeiten, Entfernen --------------------------------------------------------

        private void Anlegen()
        {
            Klient klient = auswahlKlient.SelectedItem as Klient;
            if (klient == null)
            {
                return;
            }
            // The new record starts with empty name and number and takes the client currently
            // selected; ModellFenster fills in the rest.
            Mitarbeiterakte neu = new Mitarbeiterakte { Klient = klient.Name, Mitarbeiter = string.Empty, Personalnummer = string.Empty };
            neu.Modell = new Arbeitszeitmodell { Kollektivvertrag = null };
            // The true argument is passed only here, when the record is new; bestand.Belegt is
            // passed along with it.
            using (ModellFenster fenster = new ModellFenster(neu, speicher, bestand.Belegt, true))
            {
                // If the dialog is not confirmed, the record is never added to bestand.
                if (fenster.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
            bestand.Hinzufuegen(neu);
            bestand.Anwenden();
            // The client list is refilled and the record's own client selected, since the dialog
            // may have set a different client.
            KlientenFuellen(speicher.KlientZu(neu.Klient));
            ListeFuellen(neu);
            schriftStatus.Text = "„" + neu.Mitarbeiter + "“ angelegt und gespeichert.";
        }

        /// <summary>Öffnet einen Mitarbeiter zum Ändern und übernimmt das Gespeicherte.</summary>
        private void Bearbeiten(Mitarbeiterakte akte)
        {
            if (akte == null)
            {
                return;
            }
            using (ModellFenster fenster = new ModellFenster(akte, speicher, bestand.Belegt, false))
            {
                // Goes on when the dialog was confirmed, and also when it was cancelled but
                // reports changed templates, so the grid shows those changes too.
                if (fenster.ShowDialog(this) != DialogResult.OK && !fenster.VorlagenGeaendert)
                {
                    return;
                }
            }
            // Was von Hand vorgemerkt war, verfällt; es gilt, was das Fenster geschrieben hat.
            wahl.Remove(akte);
            // Dropped before the rebuild, so the row shows the record's stored values.
            wahlKv.Remove(akte);
            bestand.Anwenden();
            // The dialog may have moved the record to another client; selecting that client keeps
            // the record visible and selected.
            KlientenFuellen(speicher.KlientZu(akte.Klient));
            ListeFuellen(akte);
            schriftStatus.Text = "„" + akte.Mitarbeiter + "“ gespeichert.";
        }

        /// <summary>Löscht die markierten Mitarbeiter samt Stände, Gehältern, SVNR und Zuordnungen.</summary>
        private void Entfernen()
        {
            // Works on all selected records, from top to bottom.
            List<Mitarbeiterakte> ziel = Markierte().ToList();
            if (ziel.Count == 0)
            {
                return;
            }
            // bestand.Eingelesen is summed over all records so the question can state how many
            // read-in time sheets go with them.
            int eingelesen = ziel.Sum(a => bestand.Eingelesen(a));
            string namen = ziel.Count == 1 ? "„" + ziel[0].Mitarbeiter + "“"
                : ziel.Count + " Mitarbeiter";
            string frage = namen + " samt Arbeitszeitmodell, Ständen, Sozialversicherungsnummer und Gehältern entfernen? "
                + "Das lässt sich nicht rückgängig machen."
                + (eingelesen > 0 ? " Die " + eingelesen + " eingelesenen Zeitnachweise dazu verschwinden aus der Liste im "
                   + "Hauptfenster; die PDF-Dateien bleiben unberührt." : string.Empty)
                + Environment.NewLine + Environment.NewLine
                + "Gehört jemand nur zum falschen Klienten, ändere ihn lieber unter „Bearbeiten“.";
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(this, frage, "Mitarbeiter entfernen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            foreach (Mitarbeiterakte akte in ziel)
            {
                // Staging is dropped before each record is removed, so Wartend and the close
                // prompt do not count records that no longer exist.
                wahl.Remove(akte);
                wahlKv.Remove(akte);
                bestand.Entfernen(akte);
            }
            bestand.Anwenden();
            // Rebuilds the current client's list with nothing selected, since the selected records
            // are gone.
            ListeFuellen(null);
            schriftStatus.Text = namen + " entfernt und gespeichert.";
        }
    }
}
