/*
 * The window loads copies of all stored patterns into `muster` and works only on that list. The
 * list box is rebuilt from `muster` after every change. Creating and editing go through the
 * `MusterFenster` wizard, which checks name conflicts through the `Belegt` delegate handed to it.
 * Loading from a file replaces any pattern with the same name. Only the Übernehmen button hands
 * the whole list to `speicher.MusterErsetzen`, so deleting, editing and loading take effect only
 * then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using M_Tools;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>
    /// Die Lesemuster: anlegen und bearbeiten im Assistenten, löschen, als Datei weitergeben und
    /// aus einer Datei übernehmen. Das Fenster arbeitet mit Kopien; erst «Übernehmen» gibt sie dem
    /// Speicher, «Abbrechen» ändert nichts.
    /// </summary>
    public class LesemusterFenster : Form
    {
        /// <summary>
        /// Read from once at opening and written to once by `MusterErsetzen` on Übernehmen.
        /// </summary>
        private readonly Aktenspeicher speicher;
        /// <summary>
        /// The working list of copies. Its order does not matter, because `ListeFuellen` sorts by
        /// name for display.
        /// </summary>
        private readonly List<Lesemuster> muster;

        private readonly ListBox liste = new ListBox();
        private readonly Button knopfNeu = new Button();
        private readonly Button knopfBearbeiten = new Button();
        private readonly Button knopfLoeschen = new Button();
        private readonly Button knopfWeitergeben = new Button();
        private readonly Button knopfEinlesen = new Button();
        private readonly Button knopfUebernehmen = new Button();
        private readonly Button knopfAbbrechen = new Button();
        private readonly ToolTip hinweise = new ToolTip();

        public LesemusterFenster(Aktenspeicher speicher)
        {
            if (speicher == null) throw new ArgumentNullException("speicher");
            this.speicher = speicher;
            // Copies, so edits in this window do not reach the stored patterns before Übernehmen.
            muster = speicher.Lesemuster.Values.Select(m => m.Kopie()).ToList();
            Aufbauen();
            // null selects nothing, so the window opens without a current pattern.
            ListeFuellen(null);
        }

        private void Aufbauen()
        {
            Text = "Lesemuster";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(620, 420);
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            BackColor = Gestaltung.Grund;

            // The grid has three rows: the intro across both columns; the list with the button
            // column beside it; and the bottom bar across both columns. Only the middle row grows
            // when the window is resized.
            var wurzel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 3 };
            wurzel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wurzel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            wurzel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            wurzel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            wurzel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var schriftZweck = new Label
            {
                AutoSize = true, MaximumSize = new Size(580, 0), Margin = new Padding(3, 3, 3, 10), ForeColor = Gestaltung.TextLeise,
                Text = "Ein Lesemuster beschreibt, wie die Zeitnachweise eines anderen Zeitsystems aufgebaut sind, als PDF, " +
                    "Excel oder CSV. Du legst es an einer Beispieldatei an; unter „Klienten …“ ordnest du es einem Klienten zu."
            };
            wurzel.Controls.Add(schriftZweck, 0, 0); wurzel.SetColumnSpan(schriftZweck, 2);

            liste.Dock = DockStyle.Fill;
            liste.IntegralHeight = false;
            // A double-click acts like the Bearbeiten button. With nothing selected, `Bearbeiten`
            // returns at once.
            liste.DoubleClick += (s, e) => Bearbeiten();
            wurzel.Controls.Add(liste, 0, 1);

            var seite = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(8, 0, 0, 0) };
            foreach (var knopf in new[] { knopfNeu, knopfBearbeiten, knopfLoeschen, knopfWeitergeben, knopfEinlesen })
            {
                knopf.AutoSize = true;
                knopf.Size = new Size(150, 30);
                seite.Controls.Add(knopf);
            }
            knopfNeu.Text = "Neu …";
            knopfNeu.Click += (s, e) => Anlegen();
            knopfBearbeiten.Text = "Bearbeiten …";
            knopfBearbeiten.Click += (s, e) => Bearbeiten();
            knopfLoeschen.Text = "Löschen";
            knopfLoeschen.Click += (s, e) => Loeschen();
            knopfWeitergeben.Text = "Weitergeben …";
            knopfWeitergeben.Click += (s, e) => Weitergeben();
            knopfEinlesen.Text = "Aus Datei …";
            // `Einlesen` runs only if the file dialog ends with OK. The filter shows only files
            // ending in `Lesemuster.Endung`.
            knopfEinlesen.Click += (s, e) =>
            {
                using (var dialog = new OpenFileDialog { Title = "Lesemuster übernehmen", Filter = "Lesemuster (*" + Lesemuster.Endung + ")|*" + Lesemuster.Endung })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) Einlesen(dialog.FileName);
                }
            };
            wurzel.Controls.Add(seite, 1, 1);

            var unten = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            foreach (var knopf in new[] { knopfAbbrechen, knopfUebernehmen })
            {
                knopf.AutoSize = true;
                knopf.Size = new Size(120, 30);
                unten.Controls.Add(knopf);
            }
            knopfUebernehmen.Text = "Übernehmen";
            knopfUebernehmen.Click += (s, e) =>
            {
                // The whole working list replaces the stored patterns before the window closes
                // with OK.
                speicher.MusterErsetzen(muster);
                DialogResult = DialogResult.OK;
                Close();
            };
            knopfAbbrechen.Text = "Abbrechen";
            // Abbrechen only closes the window; the working list is dropped with it.
            knopfAbbrechen.DialogResult = DialogResult.Cancel;
            wurzel.Controls.Add(unten, 0, 2); wurzel.SetColumnSpan(unten, 2);

            Controls.Add(wurzel);
            // Enter commits like the Übernehmen button; Esc acts like Abbrechen.
            AcceptButton = knopfUebernehmen;
            CancelButton = knopfAbbrechen;

            hinweise.AutoPopDelay = 30000;
            hinweise.SetToolTip(liste, "Alle Lesemuster, alphabetisch. Doppelklick öffnet das gewählte im Assistenten.");
            hinweise.SetToolTip(knopfNeu, "Legt ein neues Lesemuster an einer Beispieldatei an.");
            hinweise.SetToolTip(knopfBearbeiten, "Öffnet das gewählte Lesemuster im Assistenten.");
            hinweise.SetToolTip(knopfLoeschen, "Löscht das gewählte Lesemuster. Klienten, die es nutzen, lesen danach wieder automatisch.");
            hinweise.SetToolTip(knopfWeitergeben, "Speichert das gewählte Lesemuster als Datei, etwa für einen Kollegen.");
            hinweise.SetToolTip(knopfEinlesen, "Übernimmt ein Lesemuster aus einer Datei. Ein gleichnamiges wird dabei ersetzt.");
            hinweise.SetToolTip(knopfUebernehmen, "Speichert die Lesemuster und schließt das Fenster.");
            hinweise.SetToolTip(knopfAbbrechen, "Schließt das Fenster, ohne etwas zu ändern.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            Gestaltung.Knopf(knopfNeu, "add", Knopfart.Neben);
            Gestaltung.Knopf(knopfBearbeiten, "edit", Knopfart.Neben);
            Gestaltung.Knopf(knopfLoeschen, "delete", Knopfart.Neben);
            Gestaltung.Knopf(knopfWeitergeben, "share", Knopfart.Neben);
            Gestaltung.Knopf(knopfEinlesen, "folder_open", Knopfart.Neben);
            Gestaltung.Knopf(knopfUebernehmen, "checkmark", Knopfart.Haupt);
            Gestaltung.Knopf(knopfAbbrechen, "dismiss", Knopfart.Neben);

            LesehilfeFenster.Anmelden(this);
            Ansicht.FensterMerken(this, "Lesemuster");
        }

        /// <summary>
        /// Rebuilds the list box from `muster` in name order and then selects `auswaehlen`. The
        /// object passed must be one that is in `muster`, which is why callers pass the object they
        /// just added or put in. null leaves nothing selected.
        /// </summary>
        private void ListeFuellen(Lesemuster auswaehlen)
        {
            liste.Items.Clear();
            foreach (var m in muster.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)) liste.Items.Add(m);
            liste.SelectedItem = auswaehlen;
        }

        /// <summary>Trägt schon ein anderes Muster als <paramref name="ausser"/> diesen Namen?</summary>
        private bool Belegt(Lesemuster ausser, string name)
        {
            // Names are compared trimmed and case-insensitively in the current culture, and a null
            // name counts as "". `ausser` is skipped, so a pattern may keep its own name. For
            // example, with "Lohn A" present, " lohn a " counts as taken.
            return muster.Any(m => m != ausser && string.Equals(m.Name.Trim(), (name ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        private void Anlegen()
        {
            // `ausser` is null here, so every existing name counts as taken.
            using (var assistent = new MusterFenster(new Lesemuster(), name => Belegt(null, name), true))
            {
                if (assistent.ShowDialog(this) != DialogResult.OK) return;
                // The wizard's `Muster` is read before `using` disposes the wizard. It goes into
                // the working list only after OK.
                muster.Add(assistent.Muster);
                ListeFuellen(assistent.Muster);
            }
        }

        private void Bearbeiten()
        {
            var gewaehlt = liste.SelectedItem as Lesemuster;
            if (gewaehlt == null) return;
            // The wizard edits a copy, so Abbrechen in the wizard leaves the pattern as it was.
            using (var assistent = new MusterFenster(gewaehlt.Kopie(), name => Belegt(gewaehlt, name), false))
            {
                if (assistent.ShowDialog(this) != DialogResult.OK) return;
                // The edited pattern takes the old one's place, and the old object leaves the
                // working list.
                muster[muster.IndexOf(gewaehlt)] = assistent.Muster;
                ListeFuellen(assistent.Muster);
            }
        }

        private void Loeschen()
        {
            var gewaehlt = liste.SelectedItem as Lesemuster;
            if (gewaehlt == null) return;
            // Only Yes deletes. Even then the pattern leaves only the working list, not the store,
            // until Übernehmen.
            if (MessageBox.Show(this, "Das Lesemuster „" + gewaehlt.Name + "“ löschen?", "Lesemuster", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            muster.Remove(gewaehlt);
            ListeFuellen(null);
        }

        private void Weitergeben()
        {
            var gewaehlt = liste.SelectedItem as Lesemuster;
            if (gewaehlt == null) return;
            // The suggested file name is the pattern name plus `Lesemuster.Endung`.
            using (var dialog = new SaveFileDialog { Title = "Lesemuster weitergeben", Filter = "Lesemuster (*" + Lesemuster.Endung + ")|*" + Lesemuster.Endung, FileName = gewaehlt.Name + Lesemuster.Endung })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF-8 is written without a byte order mark. `Einlesen` reads with
                    // `Encoding.UTF8`, which also accepts files that have one.
                    File.WriteAllText(dialog.FileName, gewaehlt.ZuJson(), new UTF8Encoding(false));
                }
                catch (Exception e)
                {
                    // Any write error is only reported, and the window stays open unchanged.
                    MessageBox.Show(this, "Nicht gespeichert: " + e.Message, "Lesemuster", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>Übernimmt das Lesemuster einer Datei; ein gleichnamiges wird ersetzt.</summary>
        private void Einlesen(string datei)
        {
            Lesemuster neu;
            try
            {
                // Any failure in reading or in `AusJson` is caught and reported, and nothing
                // changes.
                neu = Lesemuster.AusJson(File.ReadAllText(datei, Encoding.UTF8));
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Die Datei ließ sich nicht lesen: " + e.Message, "Lesemuster", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A file without a pattern, or with a blank name, is rejected before anything is
            // removed from the list.
            if (neu == null || neu.Name.Trim().Length == 0)
            {
                MessageBox.Show(this, "Die Datei enthält kein Lesemuster.", "Lesemuster", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Uses the same name rule as `Belegt`, so for example a loaded "Monat " replaces a
            // present "monat". Because `Belegt` keeps names unique, at most one pattern normally
            // matches.
            muster.RemoveAll(m => string.Equals(m.Name.Trim(), neu.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
            muster.Add(neu);
            // Selects the loaded pattern so the user sees what was taken over.
            ListeFuellen(neu);
        }
    }
}
