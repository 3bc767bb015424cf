/*
 * A dialog for editing the client list. The constructor copies every client from the store into
 * kopien. The user edits only those copies, through the list on the left and the fields on the
 * right. Nothing reaches the store until Übernehmen validates the copies and passes them to
 * KlientenErsetzen; Abbrechen just closes and drops them. The fuelltGerade flag is shared by all
 * handlers: while code fills controls it is true, so the change events that filling raises do not
 * write back into the selected copy. herkunft ties each copy to its name at opening, which lets
 * staff counts, deletion blocks, contract checks and Umbenennungen find the stored records even
 * after a rename.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;

namespace TalraRio
{
	/// <summary>
	/// Alle Klienten: der Name, der Ordner, in dem ihre Zeitnachweise lie-
	/// gen, das Leseformat und die Kollektivverträge, die bei ihnen gelten.
	/// </summary>
	public class KlientenFenster : Form
	{
		/// <summary>
		/// Read when the dialog opens and changed only by KlientenErsetzen in Übernehmen, apart
		/// from what the Lesemuster dialog does to it.
		/// </summary>
		private readonly Aktenspeicher speicher;
		/// <summary>
		/// Materialised once; only read afterwards, to count and check records by a client's name
		/// at opening.
		/// </summary>
		private readonly List<Mitarbeiterakte> akten;
		/// <summary>
		/// The working copies, the only clients the dialog edits. New clients are added and deleted
		/// ones removed here, and this list is what KlientenErsetzen receives.
		/// </summary>
		private readonly List<Klient> kopien = new List<Klient>();
		/// <summary>Zu welchem bisherigen Klienten eine Kopie gehört; neue Klienten fehlen hier.</summary>
		private readonly Dictionary<Klient, string> herkunft
			= new Dictionary<Klient, string>();
		private readonly ListBox liste = new ListBox();
		private readonly TextBox feldName = new TextBox();
		private readonly CheckedListBox listeKv = new CheckedListBox();
		private readonly TextBox feldOrdner = new TextBox();
		private readonly ComboBox auswahlFormat = new ComboBox();
		private readonly Button knopfMuster = new Button();
		private readonly Label schriftOrdner = new Label();
		private readonly Label schriftFormat = new Label();
		private readonly Label schriftName = new Label();
		private readonly Label schriftKv = new Label();
		private readonly Label schriftMitarbeiter = new Label();
		private readonly Label schriftZweck = new Label();
		private readonly Button knopfNeu = new Button();
		private readonly Button knopfLoeschen = new Button();
		private readonly Button knopfUebernehmen = new Button();
		private readonly Button knopfAbbrechen = new Button();
		private readonly SplitContainer teiler = new SplitContainer();
		private readonly ToolTip hinweise = new ToolTip();
		/// <summary>
		/// True while code is setting control values; every change handler returns early or skips
		/// writing while it is set.
		/// </summary>
		private bool fuelltGerade;

		public KlientenFenster(Aktenspeicher speicher,
			IEnumerable<Mitarbeiterakte> akten, string auswaehlen)
		{
			if (speicher == null)
				throw new ArgumentNullException("speicher");
			this.speicher = speicher;
			this.akten = akten.ToList();
			// Runs before the copies are taken, so whatever it changes in speicher.Klienten is
			// already part of kopien.
			speicher.KlientenErgaenzen(this.akten);
			foreach (Klient klient in speicher.Klienten.Values)
			{
				Klient kopie = klient.Kopie();
				kopien.Add(kopie);
				// Keeps the name at opening; renaming the copy later leaves this value unchanged.
				herkunft[kopie] = klient.Name;
			}
			Aufbauen();
			// Preselects the client named auswaehlen, ignoring case, otherwise the alphabetically
			// first one; with no clients at all it stays null and the right side is disabled.
			Klient gewaehlt = kopien.FirstOrDefault(k => string.Equals(
				k.Name, auswaehlen, StringComparison.CurrentCultureIgnoreCase));
			if (gewaehlt == null)
				gewaehlt = kopien.OrderBy(k => k.Name,
					StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
			ListeFuellen(gewaehlt);
		}

		/// <summary>Umbenannte Klienten: alter Name, neuer Name.</summary>
		public List<KeyValuePair<string, string>> Umbenennungen { get; private set; }

		private void Aufbauen()
		{
			this.Text = "Klienten";
			this.Font = new Font("Segoe UI", 9F);
			this.ClientSize = new Size(760, 440);
			this.MinimumSize = new Size(620, 380);
			this.StartPosition = FormStartPosition.CenterParent;
			this.ShowInTaskbar = false;
			this.MinimizeBox = false;
			this.BackColor = Gestaltung.Grund;

			TableLayoutPanel gliederung = new TableLayoutPanel();
			gliederung.Dock = DockStyle.Fill;
			gliederung.Padding = new Padding(12);
			gliederung.ColumnCount = 1;
			gliederung.RowCount = 3;
			gliederung.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			gliederung.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			gliederung.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			gliederung.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			this.schriftZweck.AutoSize = true;
			this.schriftZweck.MaximumSize = new Size(720, 0);
			this.schriftZweck.Margin = new Padding(3, 3, 3, 10);
			this.schriftZweck.ForeColor = Gestaltung.TextLeise;
			this.schriftZweck.Text = "Links alle Klienten, rechts ihre Angaben. " +
				"Liegt ein Zeitnachweis im Ordner eines Klienten oder steht er im Nachweis, gehört er " +
				"ohne Frage zu ihm, sonst wählst du ihn beim Einlesen. Hak die Kollektivverträge an, " +
				"die bei ihm gelten: aus ihnen wählst du für jeden seiner Mitarbeiter einen.";
			gliederung.Controls.Add(this.schriftZweck, 0, 0);

			TableLayoutPanel links = new TableLayoutPanel();
			links.Dock = DockStyle.Fill;
			links.ColumnCount = 1;
			links.RowCount = 2;
			links.Margin = new Padding(0);
			links.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			links.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			this.liste.Dock = DockStyle.Fill;
			this.liste.IntegralHeight = false;
			this.liste.BorderStyle = BorderStyle.None;
			this.liste.SelectedIndexChanged += delegate { Zeigen(); };
			links.Controls.Add(this.liste, 0, 0);
			FlowLayoutPanel felder = new FlowLayoutPanel();
			felder.AutoSize = true;
			felder.Dock = DockStyle.Fill;
			felder.Margin = new Padding(0, 6, 0, 0);
			Knopf(this.knopfNeu, "Neuer Klient");
			this.knopfNeu.Click += KnopfNeu_Click;
			Knopf(this.knopfLoeschen, "Löschen");
			this.knopfLoeschen.Click += KnopfLoeschen_Click;
			felder.Controls.Add(this.knopfNeu);
			felder.Controls.Add(this.knopfLoeschen);
			links.Controls.Add(felder, 0, 1);

			TableLayoutPanel rechts = new TableLayoutPanel();
			rechts.Dock = DockStyle.Fill;
			rechts.ColumnCount = 2;
			rechts.RowCount = 6;
			rechts.Margin = new Padding(0);
			rechts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			rechts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			// Only row 1, the contract list, stretches with the window; the other rows take their
			// content height.
			for (int i = 0; i < 6; i++)
				rechts.RowStyles.Add(i == 1
					? new RowStyle(SizeType.Percent, 100F)
					: new RowStyle(SizeType.AutoSize));

			Beschriftung(this.schriftName, "Name:");
			this.feldName.Dock = DockStyle.Fill;
			this.feldName.Margin = new Padding(3, 3, 3, 8);
			this.feldName.TextChanged += delegate { NameGeaendert(); };
			rechts.Controls.Add(this.schriftName, 0, 0);
			rechts.Controls.Add(this.feldName, 1, 0);

			Beschriftung(this.schriftKv, "Kollektivverträge:");
			this.listeKv.Dock = DockStyle.Fill;
			this.listeKv.Margin = new Padding(3, 3, 3, 8);
			this.listeKv.CheckOnClick = true;
			this.listeKv.IntegralHeight = false;
			this.listeKv.BorderStyle = BorderStyle.FixedSingle;
			this.listeKv.Height = M_Tools.LesehilfeFenster.Mass(this, 96);
			// The entries are the sorted names of speicher.Vorlagen; which are ticked is decided
			// per client in Zeigen.
			foreach (string name in speicher.Vorlagen.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
				this.listeKv.Items.Add(name);
			// ItemCheck fires before the box changes, so e.NewValue is used rather than the
			// current state. Removing every case-insensitive match first keeps one entry per name:
			// ticking "Bau" on a client holding "bau" leaves just "Bau".
			this.listeKv.ItemCheck += delegate(object s, ItemCheckEventArgs e)
			{
				Klient klient = this.liste.SelectedItem as Klient;
				if (fuelltGerade || klient == null) return;
				string name = (string)this.listeKv.Items[e.Index];
				klient.Kollektivvertraege.RemoveAll(
					k => string.Equals(k, name, StringComparison.CurrentCultureIgnoreCase));
				if (e.NewValue == CheckState.Checked)
					klient.Kollektivvertraege.Add(name);
			};
			rechts.Controls.Add(this.schriftKv, 0, 1);
			rechts.Controls.Add(this.listeKv, 1, 1);

			Beschriftung(this.schriftOrdner, "Ordner:");
			this.feldOrdner.Dock = DockStyle.Fill;
			this.feldOrdner.Margin = new Padding(3, 3, 3, 8);
			// The folder is stored trimmed as the user types.
			this.feldOrdner.TextChanged += delegate
			{
				Klient klient = this.liste.SelectedItem as Klient;
				if (!fuelltGerade && klient != null)
					klient.Ordner = this.feldOrdner.Text.Trim();
			};
			rechts.Controls.Add(this.schriftOrdner, 0, 2);
			rechts.Controls.Add(this.feldOrdner, 1, 2);

			Beschriftung(this.schriftFormat, "Leseformat:");
			this.auswahlFormat.DropDownStyle = ComboBoxStyle.DropDownList;
			this.auswahlFormat.Dock = DockStyle.Fill;
			this.auswahlFormat.Margin = new Padding(3, 3, 3, 8);
			FormateFuellen();
			// Built-in entries carry Muster = string.Empty, so choosing one also clears a pattern
			// name stored on the client.
			this.auswahlFormat.SelectedIndexChanged += delegate
			{
				Klient klient = this.liste.SelectedItem as Klient;
				Formateintrag eintrag = this.auswahlFormat.SelectedItem as Formateintrag;
				if (!fuelltGerade && klient != null && eintrag != null)
				{
					klient.Format = eintrag.Format;
					klient.Muster = eintrag.Muster;
				}
			};
			// Wahl und Verwaltung untereinander:
			TableLayoutPanel zeileFormat = new TableLayoutPanel();
			zeileFormat.Dock = DockStyle.Fill;
			zeileFormat.AutoSize = true;
			zeileFormat.ColumnCount = 1;
			zeileFormat.RowCount = 2;
			zeileFormat.Margin = new Padding(0);
			zeileFormat.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			// This margin replaces the one set above, now that the box sits in zeileFormat above
			// the pattern button.
			this.auswahlFormat.Margin = new Padding(3, 3, 3, 4);
			zeileFormat.Controls.Add(this.auswahlFormat, 0, 0);
			this.knopfMuster.AutoSize = true;
			this.knopfMuster.MinimumSize = new Size(150, 28);
			this.knopfMuster.Text = "Lesemuster …";
			this.knopfMuster.Margin = new Padding(3, 0, 3, 8);
			this.knopfMuster.Anchor = AnchorStyles.Top | AnchorStyles.Left;
			this.knopfMuster.Click += delegate { MusterVerwalten(); };
			zeileFormat.Controls.Add(this.knopfMuster, 0, 1);
			Gestaltung.Knopf(this.knopfMuster, "table", M_Tools.Knopfart.Neben);
			rechts.Controls.Add(this.schriftFormat, 0, 3);
			rechts.Controls.Add(zeileFormat, 1, 3);

			this.schriftMitarbeiter.AutoSize = true;
			this.schriftMitarbeiter.MaximumSize = new Size(420, 0);
			this.schriftMitarbeiter.Margin = new Padding(3, 6, 3, 3);
			this.schriftMitarbeiter.ForeColor = Gestaltung.TextLeise;
			rechts.Controls.Add(this.schriftMitarbeiter, 0, 4);
			rechts.SetColumnSpan(this.schriftMitarbeiter, 2);

			this.teiler.Dock = DockStyle.Fill;
			this.teiler.Orientation = Orientation.Vertical;
			this.teiler.Margin = new Padding(0);
			this.teiler.Panel1.Controls.Add(links);
			this.teiler.Panel2.Controls.Add(rechts);
			Gestaltung.Karten(this.teiler);
			gliederung.Controls.Add(this.teiler, 0, 1);

			FlowLayoutPanel knoepfe = new FlowLayoutPanel();
			knoepfe.AutoSize = true;
			knoepfe.Dock = DockStyle.Fill;
			knoepfe.FlowDirection = FlowDirection.RightToLeft;
			knoepfe.Margin = new Padding(3, 10, 3, 3);
			Knopf(this.knopfUebernehmen, "Übernehmen");
			this.knopfUebernehmen.Click += KnopfUebernehmen_Click;
			Knopf(this.knopfAbbrechen, "Abbrechen");
			this.knopfAbbrechen.DialogResult = DialogResult.Cancel;
			knoepfe.Controls.Add(this.knopfUebernehmen);
			knoepfe.Controls.Add(this.knopfAbbrechen);
			gliederung.Controls.Add(knoepfe, 0, 2);

			// Example: at a client width of 760, padding 12 on each side and a horizontal margin
			// of 6, the text wraps at 760 − 24 − 6 = 730; the width never drops below 100.
			gliederung.Resize += delegate
			{
				this.schriftZweck.MaximumSize = new Size(System.Math.Max(100,
					gliederung.ClientSize.Width - gliederung.Padding.Horizontal
					- this.schriftZweck.Margin.Horizontal), 0);
			};
			rechts.Resize += delegate
			{
				this.schriftMitarbeiter.MaximumSize = new Size(
					System.Math.Max(100, rechts.ClientSize.Width - this.schriftMitarbeiter.Margin.Horizontal), 0);
			};

			this.Controls.Add(gliederung);
			// Enter runs Übernehmen with all its checks; Esc closes through knopfAbbrechen's
			// Cancel result.
			this.AcceptButton = this.knopfUebernehmen;
			this.CancelButton = this.knopfAbbrechen;

			this.hinweise.AutoPopDelay = 30000;
			this.hinweise.SetToolTip(this.schriftZweck,
				"Wozu die Klienten da sind: Manche Zeitsysteme drucken den Firmennamen nicht auf den Nachweis.");
			this.hinweise.SetToolTip(this.liste,
				"Alle Klienten, alphabetisch. Wähl einen aus, um ihn rechts zu ändern.");
			this.hinweise.SetToolTip(this.knopfNeu, "Legt einen neuen Klienten an. Gib ihm rechts seinen Namen.");
			this.hinweise.SetToolTip(this.knopfLoeschen, "Löscht den gewählten Klienten. Das geht nur, wenn keine Mitarbeiter zu ihm gehören.");
			this.hinweise.SetToolTip(this.schriftName, "Der Name, wie er im Bericht und in der Personalverrechnung steht.");
			this.hinweise.SetToolTip(this.feldName, "Der Name, wie er im Bericht und in der Personalverrechnung steht. " +
				"Änderst du ihn, wandern alle Mitarbeiter dieses Klienten mit.");
			this.hinweise.SetToolTip(this.schriftKv, "Die Kollektivverträge, die bei diesem Klienten gelten.");
			this.hinweise.SetToolTip(this.listeKv, "Hak jeden Kollektivvertrag an, der bei diesem Klienten gilt. " +
				"Jeder seiner Mitarbeiter bekommt einen davon, beim Einlesen oder unter „Mitarbeiter …“ im Hauptfenster. " +
				"Einen Vertrag, den ein Mitarbeiter hat, kannst du nicht abhaken. " +
				"Die Verträge selbst pflegst du unter „Kollektivverträge …“.");
			this.hinweise.SetToolTip(this.schriftOrdner, "Name des Ordners, in dem die Zeitnachweise dieses Klienten liegen.");
			this.hinweise.SetToolTip(this.feldOrdner, "Name des Ordners, in dem die Zeitnachweise dieses Klienten liegen, " +
				"etwa musterbau für G:\\musterbau. Er darf irgendwo im Pfad stehen: musterbau passt auch für " +
				"G:\\musterbau\\linz. Dateien aus diesem Ordner gehören dann ohne Frage zu diesem Klienten. " +
				"Leer heißt: nicht am Ordner erkennen.");
			this.hinweise.SetToolTip(this.schriftFormat, "Wie die Zeitnachweise dieses Klienten aufgebaut sind.");
			this.hinweise.SetToolTip(this.auswahlFormat,
				"Wie die Zeitnachweise dieses Klienten aufgebaut sind. " +
				"Automatisch erkennt das Programm die zwei eingebauten Aufbauten am Inhalt und probiert sonst deine Lesemuster. " +
				"Ein eigenes Lesemuster wählst du für ein anderes Zeitsystem, auch für Excel und CSV.");
			this.hinweise.SetToolTip(this.knopfMuster, "Eigene Lesemuster anlegen, bearbeiten, importieren und exportieren, " +
				"für Zeitnachweise anderer Zeitsysteme als PDF, Excel oder CSV.");
			this.hinweise.SetToolTip(this.schriftMitarbeiter, "Wie viele gespeicherte Mitarbeiter zu diesem Klienten gehören.");
			this.hinweise.SetToolTip(this.teiler, "Zieh den grauen Spalt, um die Liste breiter zu machen. Die Lage bleibt beim nächsten Öffnen.");
			this.hinweise.SetToolTip(this.knopfUebernehmen, "Speichert alle Klienten. Umbenannte nehmen ihre Mitarbeiter mit.");
			this.hinweise.SetToolTip(this.knopfAbbrechen, "Schließt das Fenster, ohne etwas zu ändern.");
			Tooltiptext.UmbrechenFuer(this, this.hinweise);
			// Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
			Disposed += delegate { this.hinweise.Dispose(); };

			Gestaltung.Knopf(this.knopfNeu, "add", M_Tools.Knopfart.Neben);
			Gestaltung.Knopf(this.knopfLoeschen, "delete", M_Tools.Knopfart.Neben);
			Gestaltung.Knopf(this.knopfUebernehmen, "checkmark", M_Tools.Knopfart.Haupt);
			Gestaltung.Knopf(this.knopfAbbrechen, "dismiss", M_Tools.Knopfart.Neben);
			M_Tools.LesehilfeFenster.Anmelden(this);
			Ansicht.FensterMerken(this, "Klienten");

			// Runs on first display, once the form has its laid-out size; the splitter position is
			// then stored under "Klienten.ListeFelder".
			this.Shown += delegate
			{
				this.teiler.Panel1MinSize = M_Tools.LesehilfeFenster.Mass(this, 180);
				this.teiler.Panel2MinSize = M_Tools.LesehilfeFenster.Mass(this, 280);
				Ansicht.SetzeAnteil(this.teiler, 0.4);
				Ansicht.TeilerMerken(this.teiler, "Klienten.ListeFelder");
				feldName.Focus();
			};
		}

		/// <summary>
		/// Button's default AutoSizeMode only grows, so 120 × 30 acts as a minimum and longer texts
		/// widen the button.
		/// </summary>
		private static void Knopf(Button knopf, string text)
		{
			knopf.AutoSize = true;
			knopf.Size = new Size(120, 30);
			knopf.Text = text;
		}

		private static void Beschriftung(Label schrift, string text)
		{
			schrift.AutoSize = true;
			schrift.Margin = new Padding(3, 6, 8, 3);
			schrift.Text = text;
		}

		/// <summary>
		/// The flag stays set while clearing and adding, so SelectedIndexChanged does not reach
		/// Zeigen with an intermediate selection. Zeigen is then called directly: assigning null to
		/// a freshly cleared list raises no change event, yet the right side must still be reset.
		/// </summary>
		private void ListeFuellen(Klient auswaehlen)
		{
			fuelltGerade = true;
			this.liste.Items.Clear();
			foreach (Klient klient in kopien.OrderBy(k => k.Name,
				StringComparer.CurrentCultureIgnoreCase))
				this.liste.Items.Add(klient);
			fuelltGerade = false;
			this.liste.SelectedItem = auswaehlen;
			Zeigen();
		}

		/// <summary>
		/// Counts records whose Klient equals the name at opening, ignoring case; copies missing
		/// from herkunft, that is new clients, give 0. A client opened as "Bau" and renamed to
		/// "Hochbau" still counts the records saved under "Bau".
		/// </summary>
		private int MitarbeiterVon(Klient klient)
		{
			string alt;
			return herkunft.TryGetValue(klient, out alt)
				? akten.Count(a => string.Equals(a.Klient, alt, StringComparison.CurrentCultureIgnoreCase))
				: 0;
		}

		/// <summary>Zeigt den gewählten Klienten rechts an.</summary>
		private void Zeigen()
		{
			// ListeFuellen calls this again after filling.
			if (fuelltGerade) return;
			Klient klient = this.liste.SelectedItem as Klient;
			bool gewaehlt = klient != null;
			this.feldName.Enabled = gewaehlt;
			this.listeKv.Enabled = gewaehlt;
			this.feldOrdner.Enabled = gewaehlt;
			this.auswahlFormat.Enabled = gewaehlt;
			this.knopfLoeschen.Enabled = gewaehlt;
			// Without the flag, the Text assignments would raise TextChanged and SetItemChecked
			// would raise ItemCheck, writing the shown values straight back. Also, a missing
			// pattern that is displayed as the automatic entry would overwrite the client's
			// format.
			fuelltGerade = true;
			this.feldName.Text = gewaehlt ? klient.Name : string.Empty;
			this.feldOrdner.Text = gewaehlt ? klient.Ordner : string.Empty;
			FormatZeigen(klient);
			for (int i = 0; i < this.listeKv.Items.Count; i++)
				this.listeKv.SetItemChecked(i, gewaehlt
					&& klient.HatKollektivvertrag((string)this.listeKv.Items[i]));
			fuelltGerade = false;
			// The count uses the name at opening, so the message stays right while the name field
			// is being edited.
			int anzahl = gewaehlt ? MitarbeiterVon(klient) : 0;
			this.schriftMitarbeiter.Text = gewaehlt
				? anzahl == 1
					? "1 gespeicherter Mitarbeiter gehört zu diesem Klienten."
					: anzahl == 0
						? "Zu diesem Klienten sind noch keine Mitarbeiter gespeichert."
						: anzahl + " gespeicherte Mitarbeiter gehören zu diesem Klienten."
				: "Noch kein Klient angelegt. Leg mit „Neuer Klient“ den ersten an.";
		}

		// Änderungen im Namensfeld sofort in den Klienten und in die Liste schreiben.
		private void NameGeaendert()
		{
			Klient klient = this.liste.SelectedItem as Klient;
			if (fuelltGerade || klient == null) return;
			// The raw text is stored; trimming and the empty-name check wait for Übernehmen, so
			// the field may be empty while typing.
			klient.Name = this.feldName.Text;
			fuelltGerade = true;
			// Putting the item back at its own index makes the ListBox redraw that line. The flag
			// guards against the replacement raising a selection change that would reload the
			// fields mid-typing. The list is not re-sorted until the next ListeFuellen.
			this.liste.Items[this.liste.SelectedIndex] = klient;
			fuelltGerade = false;
		}

		/// <summary>Eine Zeile der Formatliste: das Format, sein Lesemuster und sein Name.</summary>
		private sealed class Formateintrag
		{
			/// <summary>
			/// For built-in formats Muster stays empty; for Leseformat.Lesemuster it holds the
			/// pattern's name.
			/// </summary>
			public Leseformat Format;
			public string Text;
			/// <summary>
			/// The ComboBox shows this text for the entry.
			/// </summary>
			public override string ToString() { return Text; }
			public string Muster = string.Empty;
		}

		/// <summary>Baut die Formatliste neu auf, auch nach Pflegen der Lesemuster.</summary>
		private void FormateFuellen()
		{
			this.auswahlFormat.Items.Clear();
			// The fixed order puts Automatisch at index 0, which FormatZeigen uses as its
			// fallback.
			foreach (Leseformat format in new[] { Leseformat.Automatisch,
				Leseformat.Zeitnachweis, Leseformat.Monatsjournal })
				this.auswahlFormat.Items.Add(new Formateintrag
				{
					Format = format,
					Text = Zeitnachweise.Text(format)
				});
			// One entry per stored pattern, sorted by name, after the three built-in formats.
			foreach (Lesemuster muster in speicher.Lesemuster.Values
				.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
				this.auswahlFormat.Items.Add(new Formateintrag {
					Format = Leseformat.Lesemuster, Muster = muster.Name,
					Text = "Lesemuster: " + muster.Name
				});
		}

		private void FormatZeigen(Klient klient)
		{
			// With no client selected the box shows nothing.
			if (klient == null) { this.auswahlFormat.SelectedIndex = -1; return; }
			// Ein Lesemuster, das es inzwischen nicht mehr gibt, stellt die Automatik dar.
			// Der Klient behält seinen Namen, falls das Muster wieder angelegt wird.
			Formateintrag eintrag = this.auswahlFormat.Items.Cast<Formateintrag>()
				.FirstOrDefault(e => e.Format == klient.Format && (e.Format != Leseformat.Lesemuster
					|| string.Equals(e.Muster, klient.Muster, StringComparison.CurrentCultureIgnoreCase)));
			// Both callers hold fuelltGerade, so selecting the fallback does not write into the
			// client through SelectedIndexChanged.
			this.auswahlFormat.SelectedItem = eintrag ?? this.auswahlFormat.Items[0];
		}

		/// <summary>Öffnet die Lesemuster-Verwaltung; ihre Änderungen gelten hier schon.</summary>
		private void MusterVerwalten()
		{
			// Any result other than OK leaves the format list and MusterGeaendert untouched.
			using (LesemusterFenster fenster = new LesemusterFenster(speicher))
				if (fenster.ShowDialog(this) != DialogResult.OK) return;
			MusterGeaendert = true;
			// The previous flag value is restored rather than reset to false, so a call made
			// during a filling pass leaves that pass protected. Holding it during the rebuild
			// stops the reselected entry from being written into the client.
			bool war = fuelltGerade;
			fuelltGerade = true;
			FormateFuellen();
			FormatZeigen(this.liste.SelectedItem as Klient);
			fuelltGerade = war;
		}

		/// <summary>Ob die Lesemuster in diesem Fenster geändert wurden.</summary>
		public bool MusterGeaendert { get; private set; }

		private void KnopfNeu_Click(object sender, EventArgs e)
		{
			// The new copy is not in herkunft: it counts 0 staff, can be deleted freely and never
			// appears in Umbenennungen. Two added without renaming collide in the duplicate check
			// of Übernehmen.
			Klient neu = new Klient { Name = "Neuer Klient" };
			kopien.Add(neu);
			ListeFuellen(neu);
			feldName.Focus();
			feldName.SelectAll();
		}

		private void KnopfLoeschen_Click(object sender, EventArgs e)
		{
			Klient klient = this.liste.SelectedItem as Klient;
			if (klient == null) return;
			// Only clients in herkunft can count more than 0, so the herkunft lookup in the
			// message cannot miss.
			int anzahl = MitarbeiterVon(klient);
			if (anzahl > 0)
			{
				MessageBox.Show(this, "Zu „" + herkunft[klient] + "“ gehören " + anzahl
					+ " gespeicherte Mitarbeiter. Ein Klient mit Mitarbeitern lässt sich nicht löschen, "
					+ "sonst wären ihre Arbeitszeitmodelle ohne Klient.", "Nicht gelöscht",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// Keeps the position: deleting index 3 of 4 leaves 3 items, so Math.Min(3, 2) selects
			// index 2, the new last entry.
			int stelle = this.liste.SelectedIndex;
			kopien.Remove(klient);
			herkunft.Remove(klient);
			// Filling with null and then setting the index raises SelectedIndexChanged, which
			// refreshes the fields through Zeigen.
			ListeFuellen(null);
			if (this.liste.Items.Count > 0)
				this.liste.SelectedIndex = System.Math.Min(stelle, this.liste.Items.Count - 1);
		}

		private void KnopfUebernehmen_Click(object sender, EventArgs e)
		{
			// A null name becomes empty; the trimmed names stay on the copies even if a check
			// below stops the save.
			foreach (Klient klient in kopien)
				klient.Name = (klient.Name ?? string.Empty).Trim();
			Klient leer = kopien.FirstOrDefault(k => k.Name.Length == 0);
			if (leer != null)
			{
				this.liste.SelectedItem = leer;
				MessageBox.Show(this, "Ein Klient hat keinen Namen. Trag ihn ein oder lösch den Klienten.",
					"Name fehlt", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				feldName.Focus();
				return;
			}
			// Names collide ignoring case, so "Bau" and "BAU" count as the same. Last() picks the
			// later copy in kopien, for example the client added most recently.
			var doppelt = kopien.GroupBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase)
				.FirstOrDefault(g => g.Count() > 1);
			if (doppelt != null)
			{
				this.liste.SelectedItem = doppelt.Last();
				MessageBox.Show(this, "„" + doppelt.Key + "“ gibt es zweimal. Jeder Klient braucht einen eigenen Namen.",
					"Name doppelt", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				feldName.Focus();
				return;
			}
			// Einen Kollektivvertrag, den Mitarbeiter dieses Klienten haben, muss der Klient behalten.
			foreach (Klient klient in kopien)
			{
				string alt;
				// New clients have no stored records, so nothing can be in use for them.
				if (!herkunft.TryGetValue(klient, out alt)) continue;
				// Looks through every Stand of the records filed under the name at opening and
				// takes the first contract name the copy no longer has ticked; Stände without a
				// contract are ignored.
				string inVerwendung = akten.Where(a => string.Equals(a.Klient, alt,
						StringComparison.CurrentCultureIgnoreCase))
					.SelectMany(a => a.Staende)
					.Where(st => st.Kollektivvertrag != null && !klient.HatKollektivvertrag(st.Kollektivvertrag.Name))
					.Select(st => st.Kollektivvertrag.Name).FirstOrDefault();
				if (inVerwendung != null)
				{
					this.liste.SelectedItem = klient;
					MessageBox.Show(this, "Mitarbeiter von „" + klient.Name + "“ haben den Kollektivvertrag „"
						+ inVerwendung + "“. Hak ihn wieder an oder gib diesen Mitarbeitern unter „Mitarbeiter …“ zuerst einen anderen.",
						"Kollektivvertrag in Verwendung", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					listeKv.Focus();
					return;
				}
			}
			// Pairs of name at opening and current name, for each remaining original client whose
			// name differs ordinally.
			Umbenennungen = herkunft.Where(h => !string.Equals(h.Key.Name, h.Value,
				StringComparison.Ordinal)).Select(h => new KeyValuePair<string, string>(h.Value, h.Key.Name)).ToList();
			// Only reached after the empty-name, duplicate and contract checks have all passed.
			speicher.KlientenErsetzen(kopien);
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
