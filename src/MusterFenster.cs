/*
 * Builds and edits a reading pattern (Lesemuster) from a sample time-sheet file in a modal dialog.
 * The file's raw lines are read once into rohzeilen and shown on the left, and a click on one of
 * them makes it the header row, whose words fill the dropdowns on the right. Every edit goes
 * through Geaendert, which rebuilds the pattern object in place from all controls and then runs
 * MusterLeser on the raw lines to fill the preview grid below. The flag fuellt silences these
 * change events while the code sets controls itself. Speichern checks the name, its uniqueness
 * through the caller's callback and the date column before closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using M_Tools;
using TalraRio.Kern;

namespace TalraRio
{
	/// <summary>
	/// Der Assistent für ein Lesemuster. Der Buchhalter wählt eine Beispieldatei
	/// und ordnet ihre Spalten, oder bei PDF die Beschriftungen davor, den
	/// Bedeutungen zu. Unten zeigt die Vorschau, was das Muster liest, Tag für
	/// Tag, samt den Warnungen beim Lesen.
	/// </summary>
	public class MusterFenster : Form
	{
		/// <summary>
		/// Asked by Speichern whether another pattern already uses the name; a null callback is
		/// replaced by one that answers false.
		/// </summary>
		private readonly Func<string, bool> nameBelegt;
		/// <summary>
		/// The pattern object given by the caller, or a new one; AusFeldern overwrites its fields
		/// in place on every change, and Muster returns this same instance.
		/// </summary>
		private readonly Lesemuster muster;
		/// <summary>
		/// Raw lines of the sample file; null until BeispielLaden succeeds, and RohZeigen and Probe
		/// return early while it is null.
		/// </summary>
		private List<Rohzeile> rohzeilen;
		/// <summary>
		/// True while code fills controls itself, so Geaendert and the name handler ignore the
		/// change events this causes; it must be reset afterwards or the preview stops updating.
		/// </summary>
		private bool fuellt;
		/// <summary>
		/// Index into rohzeilen of the chosen header row, -1 while none is chosen; set only by
		/// KopfzeileSetzen.
		/// </summary>
		private int kopfzeile = -1;

		private readonly Label schriftZweck = new Label();
		private readonly TextBox feldDatei = new TextBox();
		private readonly Button knopfDatei = new Button();
		private readonly TextBox feldName = new TextBox();
		private readonly ComboBox auswahlAufbau = new ComboBox();
		private readonly ComboBox auswahlStunden = new ComboBox();
		private readonly DataGridView gitterRoh = new DataGridView();
		/// <summary>
		/// One editable dropdown per entry of Spaltenfelder, created in ZuordnungBauen; Fuellen,
		/// KopfzeileSetzen and AusFeldern index it by field, so every field in that array needs its
		/// box.
		/// </summary>
		private readonly Dictionary<Musterfeld, ComboBox> spaltenAuswahl = new Dictionary<Musterfeld, ComboBox>();
		/// <summary>
		/// One dropdown per entry of Kopffelder, holding the label text that precedes a head value
		/// in a PDF.
		/// </summary>
		private readonly Dictionary<Musterfeld, ComboBox> kopfAuswahl = new Dictionary<Musterfeld, ComboBox>();
		private readonly TextBox feldAbschnitt = new TextBox();
		private readonly DataGridView gitterKuerzel = new DataGridView();
		private readonly DataGridView gitterErgebnis = new DataGridView();
		private readonly Label schriftErgebnis = new Label();
		private readonly Label schriftDateiHinweis = new Label();
		private readonly Button knopfSpeichern = new Button();
		private readonly Button knopfAbbrechen = new Button();
		private readonly ToolTip hinweise = new ToolTip();
		private readonly SplitContainer teilerOben = new SplitContainer();
		private readonly SplitContainer teilerUnten = new SplitContainer();

		/// <summary>
		/// Aufbauen must run before Fuellen, because Fuellen writes into the dropdowns that
		/// ZuordnungBauen registers in spaltenAuswahl and kopfAuswahl.
		/// </summary>
		public MusterFenster(Lesemuster muster, Func<string, bool> nameBelegt, bool neu)
		{
			this.muster = muster ?? new Lesemuster();
			this.nameBelegt = nameBelegt ?? delegate(string name) { return false; };
			Aufbauen(neu);
			Fuellen();
		}

		/// <summary>Das Muster, wie der Assistent es hinterlässt.</summary>
		public Lesemuster Muster { get { return muster; } }

		#region Bildschirm

		private void Aufbauen(bool neu)
		{
			Text = neu ? "Neues Lesemuster" : "Lesemuster bearbeiten";
			Font = new Font("Segoe UI", 9f);
			ClientSize = new Size(1180, 800);
			MinimumSize = new Size(900, 620);
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			MinimizeBox = false;
			TableLayoutPanel inhalt = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 5 };
			inhalt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			inhalt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			inhalt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			inhalt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			inhalt.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			inhalt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			schriftZweck.AutoSize = true;
			schriftZweck.MaximumSize = new Size(1140, 0);
			schriftZweck.Margin = new Padding(3, 3, 3, 10);
			schriftZweck.Text = "1. Wähl eine Beispieldatei des Zeitsystems. 2. Klick links die Zeile mit den Spaltenüberschriften an; rechts ordnest du zu, welche Überschrift was bedeutet, bei PDF auch, hinter welcher Beschriftung Name und Monat stehen. 3. Unten siehst du sofort, was gelesen wird. Gespeichert wird nur das Muster, nicht die Datei.";
			inhalt.Controls.Add(schriftZweck, 0, 0);

			TableLayoutPanel datei = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new Padding(0) };
			datei.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			datei.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			datei.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			datei.Controls.Add(Beschriftung("Beispieldatei:"), 0, 0);
			feldDatei.ReadOnly = true;
			feldDatei.Dock = DockStyle.Fill;
			feldDatei.Margin = new Padding(3, 5, 3, 3);
			datei.Controls.Add(feldDatei, 1, 0);
			knopfDatei.AutoSize = true;
			knopfDatei.MinimumSize = new Size(170, 30);
			knopfDatei.Text = "Datei wählen …";
			knopfDatei.Click += delegate { DateiWaehlen(); };
			datei.Controls.Add(knopfDatei, 2, 0);
			inhalt.Controls.Add(datei, 0, 1);

			FlowLayoutPanel namen = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 6), WrapContents = true };
			feldName.Width = 280;
			feldName.Margin = new Padding(3, 5, 18, 3);
			// Writes only the name into the pattern and skips the preview, since the name does not
			// affect what is read.
			feldName.TextChanged += delegate { if (!fuellt) { muster.Name = feldName.Text.Trim(); } };
			auswahlAufbau.DropDownStyle = ComboBoxStyle.DropDownList;
			auswahlAufbau.Width = 300;
			auswahlAufbau.Margin = new Padding(3, 5, 18, 3);
			// The item order must match the numeric values of Musteraufbau: Fuellen and AusFeldern
			// cast between index and enum, and FelderSichtbar and BeispielLaden test the indexes
			// 0, 1 and 2 directly.
			auswahlAufbau.Items.AddRange(new object[] { "Eine Datei je Mitarbeiter", "Alle Mitarbeiter in einer Datei", "Eine Zeile je Buchung" });
			auswahlAufbau.SelectedIndexChanged += delegate { Geaendert(); };
			auswahlStunden.DropDownStyle = ComboBoxStyle.DropDownList;
			auswahlStunden.Width = 220;
			auswahlStunden.Margin = new Padding(3, 5, 3, 3);
			// The order must match the numeric values of Stundenformat, because Fuellen and
			// AusFeldern cast the selected index to and from that enum.
			auswahlStunden.Items.AddRange(new object[] { "Automatisch erkennen", "Dezimal (8,50)", "Stunden:Minuten (8:30)" });
			auswahlStunden.SelectedIndexChanged += delegate { Geaendert(); };
			namen.Controls.AddRange(new Control[] { Beschriftung("Name des Musters:"), feldName, Beschriftung("Aufbau:"), auswahlAufbau, Beschriftung("Stunden als:"), auswahlStunden });
			inhalt.Controls.Add(namen, 0, 2);

			// Oben links die Datei, oben rechts die Zuordnung, darunter das Ergebnis.
			teilerUnten.Dock = DockStyle.Fill;
			teilerUnten.Orientation = Orientation.Horizontal;
			teilerOben.Dock = DockStyle.Fill;
			teilerOben.Orientation = Orientation.Vertical;
			teilerUnten.Panel1.Controls.Add(teilerOben);

			TableLayoutPanel links = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
			links.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			links.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			schriftDateiHinweis.AutoSize = true;
			schriftDateiHinweis.Margin = new Padding(3, 0, 3, 4);
			schriftDateiHinweis.Text = "Die Datei, so wie das Programm sie liest. Klick die Zeile mit den Spaltenüberschriften an.";
			Gestaltung.Ueberschrift(schriftDateiHinweis);
			links.Controls.Add(schriftDateiHinweis, 0, 0);
			Gitter(gitterRoh);
			gitterRoh.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			gitterRoh.MultiSelect = false;
			// A click on the column header gives row index -1 and is ignored; grid row i is
			// rohzeilen[i], since RohZeigen adds the lines in order, and the click re-runs the
			// automatic assignment for that row.
			gitterRoh.CellClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) { KopfzeileSetzen(e.RowIndex, true); } };
			links.Controls.Add(gitterRoh, 0, 1);
			teilerOben.Panel1.Controls.Add(links);
			teilerOben.Panel2.Controls.Add(ZuordnungBauen());

			TableLayoutPanel rechts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
			rechts.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			rechts.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			schriftErgebnis.AutoSize = true;
			schriftErgebnis.MaximumSize = new Size(1140, 0);
			schriftErgebnis.Margin = new Padding(3, 0, 3, 4);
			schriftErgebnis.Text = "Ergebnis: noch keine Beispieldatei.";
			Gestaltung.Ueberschrift(schriftErgebnis);
			rechts.Controls.Add(schriftErgebnis, 0, 0);
			Gitter(gitterErgebnis);
			foreach (string kopf in new string[] { "Mitarbeiter", "Monat", "Datum", "Beschreibung", "Von", "Bis", "Pause", "Stunden", "Soll" })
			{
				gitterErgebnis.Columns.Add(kopf, kopf);
			}
			gitterErgebnis.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			rechts.Controls.Add(gitterErgebnis, 0, 1);
			teilerUnten.Panel2.Controls.Add(rechts);
			Gestaltung.Karten(teilerOben);
			Gestaltung.Karten(teilerUnten);
			inhalt.Controls.Add(teilerUnten, 0, 3);

			FlowLayoutPanel knoepfe = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(3, 10, 3, 3) };
			knopfSpeichern.AutoSize = true;
			knopfSpeichern.MinimumSize = new Size(130, 30);
			knopfSpeichern.Text = "Speichern";
			knopfSpeichern.Click += delegate { Speichern(); };
			knopfAbbrechen.AutoSize = true;
			knopfAbbrechen.MinimumSize = new Size(130, 30);
			knopfAbbrechen.Text = "Abbrechen";
			// Closes the modal dialog with Cancel without going through Speichern.
			knopfAbbrechen.DialogResult = DialogResult.Cancel;
			knoepfe.Controls.Add(knopfSpeichern);
			knoepfe.Controls.Add(knopfAbbrechen);
			inhalt.Controls.Add(knoepfe, 0, 4);
			Controls.Add(inhalt);
			// Enter triggers Speichern with its checks, and Escape triggers the cancel button.
			AcceptButton = knopfSpeichern;
			CancelButton = knopfAbbrechen;
			hinweise.AutoPopDelay = 30000;
			hinweise.SetToolTip(knopfDatei, "Wähl eine Beispieldatei des Zeitsystems: PDF, Excel (xlsx, xls) oder CSV. Sie bleibt, wo sie ist, und wird nicht gespeichert.");
			hinweise.SetToolTip(feldName, "Unter diesem Namen wählst du das Muster beim Klienten, etwa der Name des Zeitsystems.");
			hinweise.SetToolTip(auswahlAufbau, "Eine Datei je Mitarbeiter: Kopf mit Name und Monat, darunter die Tage.\nAlle in einer Datei: je Mitarbeiter ein Abschnitt mit eigenem Kopf.\nEine Zeile je Buchung: jede Zeile nennt Mitarbeiter und Datum, typisch für Excel und CSV.");
			hinweise.SetToolTip(auswahlStunden, "Wie Stunden und Pausen geschrieben sind. Automatisch nimmt 8:30 als Stunden und Minuten, 8,50 als Dezimalzahl.");
			hinweise.SetToolTip(gitterRoh, "Die Zeilen der Datei. Klick die Zeile an, in der die Spaltenüberschriften stehen; ihre Wörter stehen dann rechts zur Auswahl.");
			hinweise.SetToolTip(gitterErgebnis, "Was das Programm mit diesem Muster aus der Beispieldatei liest, Tag für Tag. Passt etwas nicht, ändere rechts die Zuordnung.");
			hinweise.SetToolTip(feldAbschnitt, "Nur bei „alle in einer Datei“: der Text, mit dem der Abschnitt eines neuen Mitarbeiters beginnt. Leer: die Beschriftung vor dem Namen.");
			hinweise.SetToolTip(gitterKuerzel, "Welcher Text in der Beschreibung eine Abwesenheit bedeutet, etwa U für Urlaub. Groß- und Kleinschreibung zählt nicht; längere Wörter werden auch als Teil erkannt.");
			hinweise.SetToolTip(knopfSpeichern, "Speichert das Muster. Danach wählst du es beim Klienten als Leseformat.");
			hinweise.SetToolTip(knopfAbbrechen, "Schließt das Fenster, ohne das Muster zu ändern.");
			Tooltiptext.UmbrechenFuer(this, hinweise);
			// Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
			Disposed += delegate { hinweise.Dispose(); };

			Gestaltung.Knopf(knopfDatei, "folder_open", Knopfart.Neben);
			Gestaltung.Knopf(knopfSpeichern, "save", Knopfart.Haupt);
			Gestaltung.Knopf(knopfAbbrechen, "dismiss", Knopfart.Neben);
			BackColor = Gestaltung.Grund;
			LesehilfeFenster.Anmelden(this);
			Ansicht.FensterMerken(this, "Lesemuster.Assistent");
			// The split ratios are applied on Shown, when the form has its final size, and only
			// after that are the dividers registered to be remembered.
			Shown += delegate
			{
				Ansicht.SetzeAnteil(teilerOben, 0.55);
				Ansicht.SetzeAnteil(teilerUnten, 0.62);
				Ansicht.TeilerMerken(teilerOben, "Lesemuster.DateiZuordnung");
				Ansicht.TeilerMerken(teilerUnten, "Lesemuster.Ergebnis");
			};
		}

		/// <summary>
		/// Builds the scrolling right-hand pane as a two-column table: a heading, one dropdown per
		/// column field, a heading, one dropdown per head field, the section text box, and the
		/// abbreviation grid. Each dropdown is registered in its dictionary and calls Geaendert on
		/// every text change.
		/// </summary>
		private Control ZuordnungBauen()
		{
			Panel rahmen = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
			TableLayoutPanel liste = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top };
			liste.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			liste.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			int zeile = 0;

			Label kopfSpalten = Beschriftung("Spalten der Tageszeile");
			Gestaltung.Ueberschrift(kopfSpalten);
			liste.Controls.Add(kopfSpalten, 0, zeile);
			liste.SetColumnSpan(kopfSpalten, 2);
			zeile++;

			foreach (Musterfeld feld in Spaltenfelder)
			{
				// DropDown rather than DropDownList lets the user type any header text, even
				// before a sample file has supplied items.
				ComboBox auswahl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 260, Margin = new Padding(3, 2, 3, 2) };
				auswahl.TextChanged += delegate { Geaendert(); };
				spaltenAuswahl[feld] = auswahl;
				liste.Controls.Add(Beschriftung(Feldnamen[feld] + ":"), 0, zeile);
				liste.Controls.Add(auswahl, 1, zeile);
				hinweise.SetToolTip(auswahl, SpaltenHinweis(feld));
				zeile++;
			}

			Label kopfKopf = Beschriftung("Kopf, nur bei PDF: Text vor dem Wert");
			kopfKopf.Margin = new Padding(3, 12, 3, 3);
			Gestaltung.Ueberschrift(kopfKopf);
			liste.Controls.Add(kopfKopf, 0, zeile);
			liste.SetColumnSpan(kopfKopf, 2);
			zeile++;
			foreach (Musterfeld feld in Kopffelder)
			{
				ComboBox auswahl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 260, Margin = new Padding(3, 2, 3, 2) };
				auswahl.TextChanged += delegate { Geaendert(); };
				kopfAuswahl[feld] = auswahl;
				liste.Controls.Add(Beschriftung(Feldnamen[feld] + ":"), 0, zeile);
				liste.Controls.Add(auswahl, 1, zeile);
				// The example label is the first suggestion of the field plus a colon, such as
				// "Monat:" for the month field.
				hinweise.SetToolTip(auswahl, "Der Text, hinter dem im Kopf der " + Feldnamen[feld] + " steht, etwa „" + Vorschlaege[feld][0] + ":“. Steht davor nichts, gibt „#3“ die ganze dritte Zeile der Seite an. Leer: wird nicht gelesen.");
				zeile++;
			}
			feldAbschnitt.Width = 260;
			feldAbschnitt.TextChanged += delegate { Geaendert(); };
			liste.Controls.Add(Beschriftung("Neuer Mitarbeiter bei:"), 0, zeile);
			liste.Controls.Add(feldAbschnitt, 1, zeile);
			zeile++;

			Label kopfKuerzel = Beschriftung("Kürzel für Abwesenheiten");
			kopfKuerzel.Margin = new Padding(3, 12, 3, 3);
			Gestaltung.Ueberschrift(kopfKuerzel);
			liste.Controls.Add(kopfKuerzel, 0, zeile);
			liste.SetColumnSpan(kopfKuerzel, 2);
			zeile++;
			Gitter(gitterKuerzel);
			// Gitter makes every grid read-only and fixed in its rows, so these lines reopen the
			// abbreviation grid for editing after that setup.
			gitterKuerzel.ReadOnly = false;
			gitterKuerzel.AllowUserToAddRows = true;
			gitterKuerzel.AllowUserToDeleteRows = true;
			gitterKuerzel.Height = 220;
			gitterKuerzel.Width = 400;
			gitterKuerzel.Dock = DockStyle.None;
			gitterKuerzel.Columns.Add("text", "Text in der Beschreibung");
			DataGridViewComboBoxColumn art = new DataGridViewComboBoxColumn { Name = "art", HeaderText = "bedeutet", FlatStyle = FlatStyle.Flat };
			// The cell values of this column must be among these items, which is why Fuellen maps
			// any unknown type to the first entry.
			art.Items.AddRange(Lesemuster.Arten);
			gitterKuerzel.Columns.Add(art);
			gitterKuerzel.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			gitterKuerzel.CellValueChanged += delegate { Geaendert(); };
			// Removing a row is an edit too, so it reruns the preview just like a changed cell.
			gitterKuerzel.RowsRemoved += delegate { Geaendert(); };
			liste.Controls.Add(gitterKuerzel, 0, zeile);
			liste.SetColumnSpan(gitterKuerzel, 2);

			rahmen.Controls.Add(liste);
			return rahmen;
		}

		/// <summary>
		/// Gives the tooltip text for one column field; the weekday column and any other field
		/// without a case get the note that it is only for checking.
		/// </summary>
		private static string SpaltenHinweis(Musterfeld feld)
		{
			switch (feld)
			{
				case Musterfeld.Datum: return "Pflicht: die Spalte mit dem Datum (01.08.2026, 01.08. oder 2026-08-01) oder der Tagesnummer (1 bis 31). Nur Zeilen mit einem Datum werden Tage.";
				case Musterfeld.Beschreibung: return "Text zum Tag, etwa Arbeit, Urlaub oder ein Kürzel wie U. Kürzel werden unten den Abwesenheiten zugeordnet.";
				case Musterfeld.Beginn:
				case Musterfeld.Ende: return "Uhrzeit wie 7:30 oder 07.30, auch mit Datum davor. Mehrere Zeilen am selben Tag werden Arbeitsblöcke.";
				case Musterfeld.Pause: return "Pause in Stunden (0,50 oder 0:30). Leer: keine Pause abgezogen.";
				case Musterfeld.Stunden: return "Stunden laut Zeitnachweis, nur zum Vergleich. Gerechnet wird mit Beginn, Ende und Pause.";
				case Musterfeld.Soll: return "Sollstunden des Tages. Leer: die Sollzeit kommt aus dem Arbeitszeitmodell des Mitarbeiters.";
				case Musterfeld.Name:
				case Musterfeld.Personalnummer:
				case Musterfeld.Klient: return "Nur bei „eine Zeile je Buchung“: die Spalte mit dem " + Feldnamen[feld] + " in jeder Zeile.";
				default: return "Nur zur Kontrolle, wird nicht gerechnet.";
			}
		}

		private static Label Beschriftung(string text)
		{
			return new Label { AutoSize = true, Text = text, Margin = new Padding(3, 7, 6, 3) };
		}

		/// <summary>
		/// Shared setup for all three grids: filling the parent, read-only, no user-added, deleted
		/// or resized rows, no row headers, then the common styling.
		/// </summary>
		private static void Gitter(DataGridView gitter)
		{
			gitter.Dock = DockStyle.Fill;
			gitter.ReadOnly = true;
			gitter.AllowUserToAddRows = false;
			gitter.AllowUserToDeleteRows = false;
			gitter.AllowUserToResizeRows = false;
			gitter.RowHeadersVisible = false;
			Gestaltung.Tabelle(gitter);
		}

		#endregion

		#region Inhalt und Vorschau

		/// <summary>
		/// Copies the pattern into the controls with fuellt set, so none of these assignments
		/// reaches Geaendert; it ends by setting the enabled state but does not preview, since no
		/// sample file is loaded yet.
		/// </summary>
		private void Fuellen()
		{
			fuellt = true;
			feldName.Text = muster.Name;
			auswahlAufbau.SelectedIndex = (int)muster.Aufbau;
			auswahlStunden.SelectedIndex = (int)muster.Stundenformat;
			foreach (Musterfeld feld in Spaltenfelder)
			{
				spaltenAuswahl[feld].Text = muster.Spalte(feld);
			}
			foreach (Musterfeld feld in Kopffelder)
			{
				kopfAuswahl[feld].Text = muster.Beschriftung(feld);
			}
			feldAbschnitt.Text = muster.NeuerAbschnitt;
			gitterKuerzel.Rows.Clear();
			foreach (Kuerzelzuordnung kuerzel in muster.Kuerzel)
			{
				// An abbreviation whose type is not in Lesemuster.Arten is shown as the first
				// type, because a combo cell cannot hold a value outside its items.
				gitterKuerzel.Rows.Add(kuerzel.Text, Lesemuster.Arten.Contains(kuerzel.Art) ? kuerzel.Art : Lesemuster.Arten[0]);
			}
			fuellt = false;
			FelderSichtbar();
		}

		/// <summary>
		/// Schaltet nur die Felder frei, die der gewählte Aufbau braucht: bei einer
		/// Zeile je Buchung die Spalten für Mitarbeiter, sonst die Beschriftungen
		/// im Kopf; den Abschnittstext nur bei PDF mit allen Mitarbeitern in einer Datei.
		/// </summary>
		private void FelderSichtbar()
		{
			// Index 2 is "one line per booking", where each line names the employee, so the name,
			// staff number and client come from columns there and from head labels in the other
			// layouts.
			bool eindeutig = auswahlAufbau.SelectedIndex == 2;
			bool pdf = muster.Quelle == Musterquelle.Pdf;
			foreach (ComboBox feld in kopfAuswahl.Values)
			{
				feld.Enabled = !eindeutig;
			}
			// These three fields exist both as columns and as head labels; only one of each pair
			// is enabled at a time, and AusFeldern stores only enabled boxes.
			foreach (Musterfeld feld in new Musterfeld[] { Musterfeld.Name, Musterfeld.Personalnummer, Musterfeld.Klient })
			{
				spaltenAuswahl[feld].Enabled = eindeutig;
			}
			// Index 1 is "all employees in one file", and the section text is only used for PDF
			// sources.
			feldAbschnitt.Enabled = pdf && auswahlAufbau.SelectedIndex == 1;
		}

		#endregion

		#region Beispieldatei

		/// <summary>
		/// A cancelled file dialog leaves everything as it is.
		/// </summary>
		private void DateiWaehlen()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Title = "Beispieldatei wählen";
				dialog.Filter = "Zeitnachweise (*.pdf, *.xlsx, *.xls, *.csv)|*.pdf;*.xlsx;*.xls;*.csv|Alle Dateien (*.*)|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					BeispielLaden(dialog.FileName);
				}
			}
		}

		/// <summary>
		/// Reads the whole file first; if that throws, a message is shown and the previous raw
		/// lines, grid and pattern stay unchanged. On success it sets the source type from the
		/// file, shows the lines, then either guesses the header or finds the one already mapped,
		/// and finally previews.
		/// </summary>
		public void BeispielLaden(string datei)
		{
			try
			{
				Cursor = Cursors.WaitCursor;
				rohzeilen = Rohdaten.Lies(datei);
			}
			catch (Exception ausnahme)
			{
				Cursor = Cursors.Default;
				MessageBox.Show(this, "Die Datei ließ sich nicht lesen: " + ausnahme.Message, "Beispieldatei", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			Cursor = Cursors.Default;
			feldDatei.Text = datei;
			// The source type depends only on whether Rohdaten.IstTabelle accepts the path;
			// everything else counts as PDF.
			muster.Quelle = Rohdaten.IstTabelle(datei) ? Musterquelle.Tabelle : Musterquelle.Pdf;
			// A fresh pattern (no columns mapped) on a spreadsheet or CSV switches from "one file
			// per employee" to "one line per booking"; the index change fires Geaendert, which
			// already previews once with the new lines.
			if (muster.Quelle == Musterquelle.Tabelle && auswahlAufbau.SelectedIndex == 0 && muster.Spalten.Count == 0)
			{
				auswahlAufbau.SelectedIndex = 2;
			}
			RohZeigen();
			// Without a date column the header row and assignments are guessed; otherwise the
			// first line holding a cell equal to the saved date header, ignoring case, becomes the
			// header row with vorschlagen false, so only the dropdown items are refreshed and the
			// saved assignments stay.
			if (muster.Spalte(Musterfeld.Datum).Length == 0)
			{
				Vorschlagen();
			}
			else
			{
				// Ein schon gewähltes Muster soll wiederfinden, wo es steht.
				int kopf = rohzeilen.FindIndex(delegate(Rohzeile zeile)
				{
					return zeile.Zellen.Any(delegate(Rohzelle zelle)
					{
						return string.Equals(zelle.Text, muster.Spalte(Musterfeld.Datum), StringComparison.CurrentCultureIgnoreCase);
					});
				});
				if (kopf >= 0)
				{
					KopfzeileSetzen(kopf, false);
				}
			}
			// The source type may have changed, so the enabled state is set again before the
			// preview.
			FelderSichtbar();
			Probe();
		}

		/// <summary>
		/// Rebuilds the left grid from scratch: for tables one column per cell, for PDF one column
		/// with the whole line text, plus a 1-based line number in front.
		/// </summary>
		private void RohZeigen()
		{
			gitterRoh.Rows.Clear();
			gitterRoh.Columns.Clear();
			if (rohzeilen == null)
			{
				return;
			}
			bool tabelle = muster.Quelle == Musterquelle.Tabelle;
			// The column count is the widest line, capped at 30; with no lines at all
			// DefaultIfEmpty gives 1, and a PDF uses a single text column.
			int breiteste = tabelle ? Math.Min(30, rohzeilen.Select(delegate(Rohzeile z) { return z.Zellen.Count; }).DefaultIfEmpty(1).Max()) : 1;
			gitterRoh.Columns.Add("nr", "Nr");
			for (int spalte = 0; spalte < breiteste; spalte++)
			{
				// Spreadsheet-style letters, clamped at index 25, so columns 26 to 29 are all
				// headed Z.
				gitterRoh.Columns.Add("s" + spalte, tabelle ? ((char)('A' + Math.Min(spalte, 25))).ToString() : "Text der Zeile");
			}
			gitterRoh.AutoSizeColumnsMode = tabelle ? DataGridViewAutoSizeColumnsMode.AllCells : DataGridViewAutoSizeColumnsMode.Fill;
			gitterRoh.Columns["nr"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
			// Only the first 500 lines are shown; shorter lines leave their remaining cells empty,
			// and the number is the grid's row count plus one, so the first line shows 1.
			foreach (Rohzeile zeile in rohzeilen.Take(500))
			{
				List<object> werte = new List<object> { (gitterRoh.Rows.Count + 1).ToString(CultureInfo.CurrentCulture) };
				if (tabelle)
				{
					werte.AddRange(zeile.Zellen.Take(breiteste).Select(delegate(Rohzelle z) { return (object)z.Text; }));
				}
				else
				{
					werte.Add(zeile.Text);
				}
				gitterRoh.Rows.Add(werte.ToArray());
			}
		}

		/// <summary>
		/// Die Zeile mit den Spaltenüberschriften ist gewählt. Ihre Wörter, bei PDF
		/// auch je zwei benachbarte zusammen, stehen zur Auswahl für die Spalten;
		/// auf Wunsch werden passende Überschriften gleich zugeordnet.
		/// </summary>
		private void KopfzeileSetzen(int index, bool vorschlagen)
		{
			// Out-of-range indexes, or no file yet, leave the header and dropdowns untouched.
			if (rohzeilen == null || index < 0 || index >= rohzeilen.Count)
			{
				return;
			}
			kopfzeile = index;
			// The words are the trimmed, non-empty cells of the row, so blank cells do not shift
			// the pairs built next.
			List<string> woerter = rohzeilen[index].Zellen.Select(delegate(Rohzelle z) { return z.Text.Trim(); }).Where(delegate(string t) { return t.Length > 0; }).ToList();
			List<string> vorschlaege = new List<string>(woerter);
			if (muster.Quelle == Musterquelle.Pdf)
			{
				// For PDF, adjacent word pairs are offered too, because a header such as "Soll
				// Std" may be split into two cells; words "Von", "Uhr", "Bis" add "Von Uhr" and
				// "Uhr Bis".
				for (int wort = 0; wort + 1 < woerter.Count; wort++)
				{
					vorschlaege.Add(woerter[wort] + " " + woerter[wort + 1]);
				}
			}
			foreach (ComboBox auswahl in spaltenAuswahl.Values)
			{
				// Each column box gets an empty first item plus the distinct suggestions, and the
				// typed text is put back after the items are replaced, so the refresh alone
				// changes no assignment.
				string vorher = auswahl.Text;
				auswahl.Items.Clear();
				auswahl.Items.Add(string.Empty);
				auswahl.Items.AddRange(vorschlaege.Distinct().Cast<object>().ToArray());
				auswahl.Text = vorher;
			}
			if (vorschlagen)
			{
				fuellt = true;
				foreach (Musterfeld feld in Spaltenfelder)
				{
					// Each column field gets the first header word that, after stripping trailing
					// colons and dots, equals one of its suggestions ignoring case, and a field
					// without a match is cleared. For "Datum | Von | Bis | Pause", Datum, Beginn,
					// Ende and Pause are filled and the others emptied.
					string passend = woerter.FirstOrDefault(delegate(string wort)
					{
						return Vorschlaege[feld].Any(delegate(string vorschlag) { return string.Equals(wort.TrimEnd(':', '.'), vorschlag, StringComparison.CurrentCultureIgnoreCase); });
					});
					spaltenAuswahl[feld].Text = passend ?? string.Empty;
				}
				// The assignments are written with fuellt set and then previewed once, instead of
				// once per box.
				fuellt = false;
				Geaendert();
			}
			// The grid selection is moved to the header only if that line is among the 500 shown.
			gitterRoh.ClearSelection();
			if (index < gitterRoh.Rows.Count)
			{
				gitterRoh.Rows[index].Selected = true;
			}
		}

		/// <summary>
		/// Sucht die Zeile, in der die meisten, mindestens zwei, Spaltenwörter
		/// stehen, und bei PDF davor die Beschriftungen im Seitenkopf.
		/// </summary>
		private void Vorschlagen()
		{
			// Within the first 200 lines it counts, for each line, the column fields with a
			// suggestion matching any cell; beste starts at 1, so a line needs at least two hits,
			// and on a tie the earlier line is kept. "Datum", "Von", "Bis" in one line give 3
			// hits.
			int kopf = -1;
			int beste = 1;
			for (int i = 0; i < Math.Min(rohzeilen.Count, 200); i++)
			{
				int treffer = Spaltenfelder.Count(delegate(Musterfeld f)
				{
					return rohzeilen[i].Zellen.Any(delegate(Rohzelle z)
					{
						return Vorschlaege[f].Any(delegate(string v) { return string.Equals(z.Text.TrimEnd(':', '.'), v, StringComparison.CurrentCultureIgnoreCase); });
					});
				});
				if (treffer > beste)
				{
					beste = treffer;
					kopf = i;
				}
			}
			if (kopf >= 0)
			{
				KopfzeileSetzen(kopf, true);
			}
			// Spreadsheets have no page head, so only PDF goes on to look for head labels.
			if (muster.Quelle != Musterquelle.Pdf)
			{
				return;
			}
			// Die Beschriftungen stehen im ersten Seitenkopf, vor den Tagen.
			fuellt = true;
			// Each head field takes the first cell ending in a colon whose text before the colon
			// matches a suggestion, searched in the lines above the header, or in the first 30
			// lines when no header was found; "Zeitraum:" is taken for the month.
			foreach (Musterfeld feld in Kopffelder)
			{
				string text = rohzeilen.Take(kopf >= 0 ? kopf : 30).SelectMany(delegate(Rohzeile z) { return z.Zellen; }).Select(delegate(Rohzelle z) { return z.Text; }).FirstOrDefault(delegate(string t)
				{
					return t.EndsWith(":") && Vorschlaege[feld].Any(delegate(string v) { return string.Equals(t.TrimEnd(':'), v, StringComparison.CurrentCultureIgnoreCase); });
				});
				kopfAuswahl[feld].Items.Clear();
				if (text != null)
				{
					kopfAuswahl[feld].Items.Add(text);
					kopfAuswahl[feld].Text = text;
				}
			}
			// Ohne Beschriftung steht der Name oft allein in einer Zeile der ersten
			// Seite; gewählt wird dann ihre Nummer auf der Seite.
			if (kopfAuswahl[Musterfeld.Name].Text.Length == 0 && auswahlAufbau.SelectedIndex == 0 && kopf > 0)
			{
				for (int i = 0; i < kopf; i++)
				{
					List<Rohzelle> zellen = rohzeilen[i].Zellen;
					if (rohzeilen[i].Seite == 1 && zellen.Count >= 2 && zellen.Count <= 4 && zellen.All(delegate(Rohzelle w) { return w.Text.All(delegate(char c) { return char.IsLetter(c) || c == '-' || c == ','; }); }))
					{
						// The reference is the line's position on its page: if it is the third
						// line of page 1, "#3" is written into the name box.
						int zeile = rohzeilen.Take(i + 1).Count(delegate(Rohzeile z) { return z.Seite == rohzeilen[i].Seite; });
						kopfAuswahl[Musterfeld.Name].Items.Add("#" + zeile);
						kopfAuswahl[Musterfeld.Name].Text = "#" + zeile;
						break;
					}
				}
			}
			fuellt = false;
			Geaendert();
		}

		/// <summary>
		/// The single handler for every edit in the dialog; it rebuilds the whole pattern from all
		/// controls, not only the one that changed.
		/// </summary>
		private void Geaendert()
		{
			// Monos DataGridView meldet beim Schließen entfernte Zeilen; das Muster bleibt, wie es gespeichert wurde.
			if (fuellt || Disposing || IsDisposed)
			{
				return;
			}
			// Probe reads only muster, so AusFeldern has to run first. AusFeldern skips disabled
			// boxes, so FelderSichtbar sets the enabled state for the chosen layout before it.
			FelderSichtbar();
			AusFeldern();
			Probe();
		}

		/// <summary>
		/// Rebuilds the pattern from the controls. Columns, head labels and abbreviations are
		/// replaced completely, so a cleared or disabled box removes its mapping.
		/// </summary>
		private void AusFeldern()
		{
			muster.Name = feldName.Text.Trim();
			// No selection gives index -1, which Math.Max turns into the first enum value instead
			// of an undefined one.
			muster.Aufbau = (Musteraufbau)Math.Max(0, auswahlAufbau.SelectedIndex);
			muster.Stundenformat = (Stundenformat)Math.Max(0, auswahlStunden.SelectedIndex);
			muster.Spalten.Clear();
			foreach (KeyValuePair<Musterfeld, ComboBox> paar in spaltenAuswahl)
			{
				if (paar.Value.Enabled && paar.Value.Text.Trim().Length > 0)
				{
					muster.Spalten[paar.Key] = paar.Value.Text.Trim();
				}
			}
			muster.Kopf.Clear();
			foreach (KeyValuePair<Musterfeld, ComboBox> paar in kopfAuswahl)
			{
				if (paar.Value.Enabled && paar.Value.Text.Trim().Length > 0)
				{
					muster.Kopf[paar.Key] = paar.Value.Text.Trim();
				}
			}
			muster.NeuerAbschnitt = feldAbschnitt.Text.Trim();
			// The new-row placeholder and rows with blank text are skipped; a row "U" with no type
			// gets the first entry of Lesemuster.Arten.
			muster.Kuerzel = gitterKuerzel.Rows.Cast<DataGridViewRow>()
				.Where(delegate(DataGridViewRow r) { return !r.IsNewRow && Convert.ToString(r.Cells[0].Value).Trim().Length > 0; })
				.Select(delegate(DataGridViewRow r)
				{
					return new Kuerzelzuordnung { Text = Convert.ToString(r.Cells[0].Value).Trim(), Art = string.IsNullOrEmpty(Convert.ToString(r.Cells[1].Value)) ? Lesemuster.Arten[0] : Convert.ToString(r.Cells[1].Value) };
				}).ToList();
		}

		/// <summary>
		/// Liest die Beispieldatei mit dem Muster, wie es später gelesen wird, und
		/// zeigt die Tage samt den Warnungen beim Lesen.
		/// </summary>
		private void Probe()
		{
			gitterErgebnis.Rows.Clear();
			if (rohzeilen == null)
			{
				schriftErgebnis.Text = "Ergebnis: noch keine Beispieldatei.";
				return;
			}
			if (muster.Spalte(Musterfeld.Datum).Length == 0)
			{
				schriftErgebnis.Text = "Ergebnis: ordne zuerst die Spalte „" + Feldnamen[Musterfeld.Datum] + "“ zu.";
				return;
			}
			List<GelesenerMonat> monate;
			try
			{
				monate = new MusterLeser().Lies(muster, rohzeilen);
			}
			catch (Exception ausnahme)
			{
				schriftErgebnis.Text = "Ergebnis: Fehler beim Lesen, " + ausnahme.Message;
				return;
			}
			CultureInfo kultur = CultureInfo.CurrentCulture;
			int gezeigt = 0;
			foreach (GelesenerMonat monat in monate)
			{
				foreach (Zeitzeile zeile in monat.Daten.Zeilen.OrderBy(delegate(Zeitzeile z) { return z.Datum; }))
				{
					gezeigt++;
					// Only 400 rows go into the grid, but gezeigt counts every line, so the label
					// can report more lines than are shown.
					if (gitterErgebnis.Rows.Count < 400)
					{
						// A zero pause, net hours or target hours is shown as blank, and a missing
						// start or end time as an empty cell.
						gitterErgebnis.Rows.Add(
							monat.Daten.Mitarbeiter.Length > 0 ? monat.Daten.Mitarbeiter : "(ohne Name)",
							monat.Daten.MonatText,
							zeile.Datum.ToString("ddd dd.MM.", kultur),
							zeile.Beschreibung,
							zeile.Von.HasValue ? zeile.Von.Value.ToString(@"hh\:mm") : string.Empty,
							zeile.Bis.HasValue ? zeile.Bis.Value.ToString(@"hh\:mm") : string.Empty,
							zeile.PauseStunden != 0m ? zeile.PauseStunden.ToString("0.00", kultur) : string.Empty,
							zeile.NettoAnwesenheit != 0m ? zeile.NettoAnwesenheit.ToString("0.00", kultur) : string.Empty,
							zeile.SollStunden != 0m ? zeile.SollStunden.ToString("0.00", kultur) : string.Empty);
					}
				}
			}
			// Duplicate warnings are merged and at most three are shown, with an ellipsis when
			// more exist. Two months, 43 lines and no warnings read "Ergebnis: 2
			// Mitarbeiter-Monate, 43 Tageszeilen, keine Warnungen."
			List<string> warnungen = monate.SelectMany(delegate(GelesenerMonat g) { return g.Warnungen; }).Distinct().ToList();
			schriftErgebnis.Text = string.Format(kultur, "Ergebnis: {0} Mitarbeiter-Monat{1}, {2} Tageszeilen{3}",
				monate.Count, monate.Count == 1 ? string.Empty : "e", gezeigt,
				warnungen.Count == 0 ? ", keine Warnungen." : ". Warnungen: " + string.Join(" · ", warnungen.Take(3)) + (warnungen.Count > 3 ? " …" : string.Empty));
		}

		#endregion

		/// <summary>
		/// Takes the controls into the pattern first, so the checks see the current input; then it
		/// checks in order a non-empty name, that the caller does not report the name as taken, and
		/// a date column, focusing the box at fault and staying open on each failure.
		/// </summary>
		private void Speichern()
		{
			AusFeldern();
			if (muster.Name.Length == 0)
			{
				MessageBox.Show(this, "Gib dem Muster einen Namen, etwa den Namen des Zeitsystems.", "Lesemuster", MessageBoxButtons.OK, MessageBoxIcon.Information);
				feldName.Focus();
				return;
			}
			if (nameBelegt(muster.Name))
			{
				MessageBox.Show(this, "Ein anderes Lesemuster heißt schon „" + muster.Name + "“. Wähl einen anderen Namen.", "Lesemuster", MessageBoxButtons.OK, MessageBoxIcon.Information);
				feldName.Focus();
				return;
			}
			if (muster.Spalte(Musterfeld.Datum).Length == 0)
			{
				MessageBox.Show(this, "Ohne die Spalte „" + Feldnamen[Musterfeld.Datum] + "“ kann das Muster keine Tage lesen. Ordne sie zu.", "Lesemuster", MessageBoxButtons.OK, MessageBoxIcon.Information);
				spaltenAuswahl[Musterfeld.Datum].Focus();
				return;
			}
			// Setting DialogResult to OK is what tells the caller the pattern was accepted.
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// The column fields in the order of their rows in the pane; this order also decides which
		/// field a guessed header word is checked for first.
		/// </summary>
		private static readonly Musterfeld[] Spaltenfelder = new Musterfeld[]
		{
			Musterfeld.Datum, Musterfeld.Wochentag, Musterfeld.Beschreibung, Musterfeld.Beginn, Musterfeld.Ende, Musterfeld.Pause,
			Musterfeld.Stunden, Musterfeld.Soll, Musterfeld.Name, Musterfeld.Personalnummer, Musterfeld.Klient
		};

		/// <summary>
		/// Head fields read from PDF labels; the first three also appear among the columns, and
		/// FelderSichtbar enables one side of each pair.
		/// </summary>
		private static readonly Musterfeld[] Kopffelder = new Musterfeld[] { Musterfeld.Name, Musterfeld.Personalnummer, Musterfeld.Klient, Musterfeld.Monat };

		/// <summary>
		/// Known header words per field, compared ignoring case after trailing colons and dots are
		/// stripped; the first entry serves as the tooltip example, and every field in both arrays
		/// needs an entry because it is indexed directly.
		/// </summary>
		private static readonly Dictionary<Musterfeld, string[]> Vorschlaege = new Dictionary<Musterfeld, string[]>
		{
			{ Musterfeld.Datum, new string[] { "Datum", "Tag", "Date" } },
			{ Musterfeld.Wochentag, new string[] { "WT", "Wochentag", "Wtg" } },
			{ Musterfeld.Beschreibung, new string[] { "Beschreibung", "Art", "Text", "Bemerkung", "Tätigkeit", "Abwesenheit", "Kürzel" } },
			{ Musterfeld.Beginn, new string[] { "Von", "Beginn", "Kommt", "Start", "Anfang" } },
			{ Musterfeld.Ende, new string[] { "Bis", "Ende", "Geht" } },
			{ Musterfeld.Pause, new string[] { "Pause", "Pausen" } },
			{ Musterfeld.Stunden, new string[] { "Std", "Stunden", "Ist", "Arbeitszeit", "Dauer" } },
			{ Musterfeld.Soll, new string[] { "Soll", "Sollz", "Sollzeit", "Sollstunden" } },
			{ Musterfeld.Name, new string[] { "Name", "Mitarbeiter", "Mitarbeiterin" } },
			{ Musterfeld.Personalnummer, new string[] { "Personalnummer", "Personalnr", "PNr", "Pers.Nr.", "Pers.-Nr." } },
			{ Musterfeld.Klient, new string[] { "Firma", "Klient", "Kunde" } },
			{ Musterfeld.Monat, new string[] { "Monat", "Zeitraum", "Abrechnungsmonat" } }
		};

		/// <summary>
		/// Display names used for labels, tooltips and messages; every field in both arrays needs
		/// an entry.
		/// </summary>
		private static readonly Dictionary<Musterfeld, string> Feldnamen = new Dictionary<Musterfeld, string>
		{
			{ Musterfeld.Datum, "Datum oder Tag" },
			{ Musterfeld.Wochentag, "Wochentag" },
			{ Musterfeld.Beschreibung, "Beschreibung, Kürzel" },
			{ Musterfeld.Beginn, "Beginn" },
			{ Musterfeld.Ende, "Ende" },
			{ Musterfeld.Pause, "Pause" },
			{ Musterfeld.Stunden, "Stunden" },
			{ Musterfeld.Soll, "Sollstunden" },
			{ Musterfeld.Name, "Name" },
			{ Musterfeld.Personalnummer, "Personalnummer" },
			{ Musterfeld.Klient, "Klient" },
			{ Musterfeld.Monat, "Monat" }
		};
	}
}
