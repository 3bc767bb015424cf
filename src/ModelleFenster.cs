/*
 * Lets the user edit the working-time models held by an Aktenspeicher without touching the stored
 * models until they apply. On opening, each stored model is copied into kopien, and herkunft
 * records which original each copy came from. The list, the property grid and the New, Copy and
 * Delete buttons act only on those copies and set the pending flag. Applying checks the names,
 * hands the copies and the origin map to ModelleErsetzen, runs the optional callback and then
 * rebuilds the copies from the store. Closing with pending changes asks whether to apply, discard
 * or stay open, and the dialog result reports whether anything was applied while the window was
 * open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using M_Tools;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>
    /// Pflege der Arbeitszeitmodelle: links die Sammlung, rechts ein Raster
    /// mit den Regeln des gewählten Modells.
    ///
    /// Das Fenster arbeitet mit einer Kopie der Sammlung: Ändern, Neu, Kopie
    /// und Löschen wirken erst auf der Kopie, und «Übernehmen» macht sie für
    /// die Mitarbeiter gültig. «Schließen» fragt, bevor wartende Änderungen
    /// verloren gehen.
    /// </summary>
    public class ModelleFenster : Form
    {
        private readonly Aktenspeicher speicher;
        /// <summary>
        /// Optional callback run after every successful apply. When it is null, the status text
        /// says "Übernommen." instead of "Gespeichert und neu gerechnet."
        /// </summary>
        private readonly Action anwenden;
        /// <summary>
        /// Working copies shown in the list. Copies made by New or Copy are added here but not to
        /// herkunft.
        /// </summary>
        private readonly List<Modellvorlage> kopien = new List<Modellvorlage>();
        /// <summary>
        /// Maps each copy made from the store to its stored original. Copies created in this window
        /// have no entry, so Zeigen reports them as unused and Delete never blocks them.
        /// </summary>
        private readonly Dictionary<Modellvorlage, Modellvorlage> herkunft = new Dictionary<Modellvorlage, Modellvorlage>();
        /// <summary>
        /// True while copies differ from what was last applied. Schliessen reads it to decide
        /// whether to ask before closing.
        /// </summary>
        private bool geaendert;
        /// <summary>
        /// Set by the first successful apply and never reset, so the dialog returns OK even if
        /// later changes are discarded.
        /// </summary>
        private bool uebernommen;

        private readonly ListBox liste = new ListBox();
        private readonly PropertyGrid raster = new PropertyGrid();
        private readonly Button knopfNeu = new Button();
        private readonly Button knopfKopie = new Button();
        private readonly Button knopfLoeschen = new Button();
        private readonly Button knopfUebernehmen = new Button();
        private readonly Button knopfAbbrechen = new Button();
        private readonly Label schriftZweck = new Label();
        private readonly Label schriftNutzung = new Label();
        private readonly SplitContainer teiler = new SplitContainer();
        private readonly ToolTip hinweise = new ToolTip();
        private readonly Label schriftStatus = new Label();

        /// <summary>
        /// Opens the window without a callback to run after applying.
        /// </summary>
        public ModelleFenster(Aktenspeicher speicher, string auswaehlen) : this(speicher, auswaehlen, null)
        {
        }

        public ModelleFenster(Aktenspeicher speicher, string auswaehlen, Action anwenden)
        {
            if (speicher == null) throw new ArgumentNullException("speicher");
            this.speicher = speicher;
            this.anwenden = anwenden;

            // The copies must exist before the list is filled, and Aufbauen must run before
            // ListeFuellen, which needs the controls.
            KopienAnlegen();
            Aufbauen();

            // Selects the model whose name matches auswaehlen, ignoring case. Otherwise it takes
            // the alphabetically first model, or null for an empty collection, which leaves
            // nothing selected.
            var gewaehlt = kopien.FirstOrDefault(m => string.Equals(m.Name, auswaehlen, StringComparison.CurrentCultureIgnoreCase))
                ?? kopien.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
            ListeFuellen(gewaehlt);
            StatusSetzen(null);
        }

        private void KopienAnlegen()
        {
            // Clearing both collections lets Uebernehmen call this again after saving, so herkunft
            // then maps to the newly stored originals.
            kopien.Clear();
            herkunft.Clear();
            foreach (var original in speicher.Modelle.Values)
            {
                var kopie = original.Kopie();
                kopien.Add(kopie);
                herkunft[kopie] = original;
            }
        }

        /// <summary>
        /// Every edit path (grid, New, Copy, Delete) goes through here, so the status text always
        /// follows the pending flag.
        /// </summary>
        private void Geaendert()
        {
            geaendert = true;
            StatusSetzen(null);
        }

        private void StatusSetzen(string text)
        {
            // A null text picks the standard message from the pending flag. The colour follows the
            // flag even when a custom text is given.
            schriftStatus.Text = text ?? (geaendert ? "Änderungen warten auf „Übernehmen“." : "Alles gespeichert.");
            schriftStatus.ForeColor = geaendert ? Color.FromArgb(160, 90, 0) : Gestaltung.TextLeise;
        }

        public bool VorlagenGeaendert { get { return false; } }

        private void Aufbauen()
        {
            Text = "Arbeitszeitmodelle";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(900, 620);
            MinimumSize = new Size(720, 480);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            BackColor = Gestaltung.Grund;

            var wurzel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
            wurzel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wurzel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            wurzel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            wurzel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            schriftZweck.AutoSize = true;
            schriftZweck.MaximumSize = new Size(860, 0);
            schriftZweck.Margin = new Padding(3, 3, 3, 10);
            schriftZweck.ForeColor = Gestaltung.TextLeise;
            schriftZweck.Text =
                "Links alle Arbeitszeitmodelle, rechts ihre Regeln. Ein Modell ordnest du beliebig vielen " +
                "Mitarbeitern zu; änderst du es hier, rechnen alle mit den neuen Werten. Für einen " +
                "Sonderfall legst du eine Kopie an und wandelst sie ab. Die Sollstunden je Tag kommen aus " +
                "dem Zeitnachweis.";
            wurzel.Controls.Add(schriftZweck, 0, 0);

            var links = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0) };
            links.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            links.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            links.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            liste.Dock = DockStyle.Fill;
            liste.IntegralHeight = false;
            liste.BorderStyle = BorderStyle.None;
            // Every selection change, including the one ListeFuellen causes, refreshes the grid,
            // the buttons and the usage text.
            liste.SelectedIndexChanged += (s, e) => Zeigen();
            links.Controls.Add(liste, 0, 0);

            schriftNutzung.AutoSize = true;
            schriftNutzung.MaximumSize = new Size(260, 0);
            schriftNutzung.Margin = new Padding(0, 6, 0, 0);
            schriftNutzung.ForeColor = Gestaltung.TextLeise;
            links.Controls.Add(schriftNutzung, 0, 1);

            var leiste = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            foreach (var knopf in new[] { knopfNeu, knopfKopie, knopfLoeschen })
            {
                knopf.AutoSize = true;
                knopf.Size = new Size(110, 30);
                leiste.Controls.Add(knopf);
            }
            knopfNeu.Text = "Neu";
            // New and Copy both go through Anlegen, which makes the name unique among the copies.
            knopfNeu.Click += (s, e) => Anlegen(new Modellvorlage(), "Neues Modell");
            knopfKopie.Text = "Kopie";
            knopfKopie.Click += (s, e) =>
            {
                var gewaehlt = liste.SelectedItem as Modellvorlage;
                if (gewaehlt != null) Anlegen(gewaehlt.Kopie(), gewaehlt.Name + " (Kopie)");
            };
            knopfLoeschen.Text = "Löschen";
            knopfLoeschen.Click += KnopfLoeschen_Click;
            links.Controls.Add(leiste, 0, 2);

            raster.Dock = DockStyle.Fill;
            raster.ToolbarVisible = false;
            raster.HelpVisible = true;
            raster.PropertySort = PropertySort.Categorized;
            raster.PropertyValueChanged += (s, e) =>
            {
                // Assigning the selected entry back to its own slot makes the ListBox redraw that
                // entry, so edits in the grid show in the list at once.
                if (liste.SelectedIndex >= 0) liste.Items[liste.SelectedIndex] = liste.SelectedItem;
                Geaendert();
            };

            teiler.Dock = DockStyle.Fill;
            teiler.Orientation = Orientation.Vertical;
            teiler.Margin = new Padding(0);
            teiler.Panel1.Controls.Add(links);
            teiler.Panel2.Controls.Add(raster);
            Gestaltung.Karten(teiler);
            wurzel.Controls.Add(teiler, 0, 1);

            var unten = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 10, 0, 0) };
            unten.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            unten.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            schriftStatus.AutoSize = true;
            schriftStatus.Margin = new Padding(3, 9, 3, 3);

            var rechts = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0) };
            foreach (var knopf in new[] { knopfAbbrechen, knopfUebernehmen })
            {
                knopf.AutoSize = true;
                knopf.Size = new Size(120, 30);
                rechts.Controls.Add(knopf);
            }
            knopfUebernehmen.Text = "Übernehmen";
            knopfUebernehmen.Click += KnopfUebernehmen_Click;
            knopfAbbrechen.Text = "Schließen";
            // Close raises FormClosing, so Schliessen can still ask about pending changes or
            // cancel the close.
            knopfAbbrechen.Click += (s, e) => Close();

            unten.Controls.Add(schriftStatus, 0, 0);
            unten.Controls.Add(rechts, 1, 0);
            wurzel.Controls.Add(unten, 0, 2);

            Controls.Add(wurzel);
            // Escape triggers the same close path.
            CancelButton = knopfAbbrechen;
            FormClosing += Schliessen;

            hinweise.SetToolTip(schriftStatus, "Ob noch Änderungen auf „Übernehmen“ warten.");
            hinweise.AutoPopDelay = 30000;
            hinweise.SetToolTip(schriftZweck, "Wozu die Sammlung da ist: dieselben Regeln für viele Mitarbeiter, an einer Stelle gepflegt.");
            hinweise.SetToolTip(liste, "Alle Arbeitszeitmodelle, alphabetisch. Wähl eines aus, um rechts seine Regeln zu sehen und zu ändern.");
            hinweise.SetToolTip(schriftNutzung, "Wie viele gespeicherte Mitarbeiter und Klienten dieses Modell nutzen.");
            hinweise.SetToolTip(knopfNeu, "Legt ein neues Modell mit den Grundwerten an (Metallgewerbe, Gleitzeit bis 10 Std.).");
            hinweise.SetToolTip(knopfKopie, "Legt eine Kopie des gewählten Modells an. Gib ihr rechts einen eigenen Namen und wandle sie ab.");
            hinweise.SetToolTip(knopfLoeschen, "Löscht das gewählte Modell. Das geht nur, wenn kein Mitarbeiter und kein Klient es nutzt.");
            hinweise.SetToolTip(raster, "Die Regeln des gewählten Modells. Unten steht zu jedem Wert, was er bedeutet.");
            hinweise.SetToolTip(knopfUebernehmen, "Speichert alle Modelle und rechnet neu. Mitarbeiter mit einem geänderten Modell rechnen danach mit den neuen Werten. Das Fenster bleibt offen.");
            hinweise.SetToolTip(knopfAbbrechen, "Schließt das Fenster. Warten noch Änderungen, fragt es vorher.");
            hinweise.SetToolTip(teiler, "Zieh den grauen Spalt, um die Liste oder die Regeln breiter zu machen. Die Lage bleibt beim nächsten Öffnen.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            Gestaltung.Knopf(knopfNeu, "add", Knopfart.Neben);
            Gestaltung.Knopf(knopfKopie, "copy", Knopfart.Neben);
            Gestaltung.Knopf(knopfLoeschen, "delete", Knopfart.Neben);
            Gestaltung.Knopf(knopfUebernehmen, "checkmark", Knopfart.Haupt);
            Gestaltung.Knopf(knopfAbbrechen, "dismiss", Knopfart.Neben);

            LesehilfeFenster.Anmelden(this);
            Ansicht.FensterMerken(this, "Modelle");
            // Splitter minimum sizes, its share and the help area are set only once the window is
            // shown and has its real size. The minimums use LesehilfeFenster.Mass with the base
            // values 200 and 320, and the default share is 0.32.
            Shown += (s, e) =>
            {
                teiler.Panel1MinSize = LesehilfeFenster.Mass(this, 200);
                teiler.Panel2MinSize = LesehilfeFenster.Mass(this, 320);
                Ansicht.SetzeAnteil(teiler, 0.32);
                Ansicht.TeilerMerken(teiler, "Modelle.ListeWerte");
                HilfeflaecheAnpassen();
            };
        }

        /// <summary>
        /// Die Hilfe unter dem Raster hat eine feste Höhe, die für den Text
        /// oft nicht reicht. Hier bekommt sie Platz für einen fetten Titel und
        /// drei Zeilen und wird als vom Benutzer eingestellt markiert, damit
        /// das Raster die Höhe nicht wieder zurücksetzt.
        /// </summary>
        private void HilfeflaecheAnpassen()
        {
            foreach (Control blatt in raster.Controls)
            {
                // The help area is found by the name of its runtime type, because the grid does
                // not expose it. Any other child is skipped.
                if (blatt.GetType().Name != "DocComment") continue;
                foreach (Control innen in blatt.Controls)
                {
                    // Bold children are given a bold version of the panel's own font, so the title
                    // keeps in step with the panel's font.
                    if (innen.Font.Bold) innen.Font = new Font(blatt.Font, FontStyle.Bold);
                }
                // Example: a grid font height of 15 gives round(21) + 45 + 12 = 78 pixels.
                blatt.Height = (int)Math.Round(raster.Font.Height * 1.4) + raster.Font.Height * 3 + 12;
                // If the private field is not found, only the height is set, and the grid may
                // reset it later.
                var feld = blatt.GetType().GetField("userSized", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (feld != null) feld.SetValue(blatt, true);
                raster.PerformLayout();
            }
        }

        private void ListeFuellen(Modellvorlage auswaehlen)
        {
            // The list is rebuilt from kopien in alphabetical order each time, so new or renamed
            // entries land in sorted position.
            liste.Items.Clear();
            foreach (var modell in kopien.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase))
                liste.Items.Add(modell);
            // With null, nothing is selected after Clear, and Zeigen then empties the grid and
            // disables Copy and Delete.
            if (auswaehlen != null) liste.SelectedItem = auswaehlen;
            Zeigen();
        }

        private void Zeigen()
        {
            var modell = liste.SelectedItem as Modellvorlage;
            raster.SelectedObject = modell;
            knopfKopie.Enabled = modell != null;
            // Delete is disabled on the last remaining model, so at least one model always stays.
            // KnopfLoeschen_Click repeats this check.
            knopfLoeschen.Enabled = modell != null && kopien.Count > 1;

            Modellvorlage original;
            schriftNutzung.Text = modell == null
                ? string.Empty
                : herkunft.TryGetValue(modell, out original) && speicher.ModellWirdVerwendet(original)
                    ? "Wird von Mitarbeitern oder als Standard eines Klienten genutzt."
                    : "Noch keinem Mitarbeiter und keinem Klienten zugeordnet.";
        }

        private void Anlegen(Modellvorlage neu, string grundname)
        {
            var name = grundname;
            var nummer = 2;
            // Adds a counter starting at 2 until no copy has that name, ignoring case. Example: if
            // "Neues Modell" and "Neues Modell 2" both exist, the new model gets "Neues Modell 3".
            while (kopien.Any(m => string.Equals(m.Name, name, StringComparison.CurrentCultureIgnoreCase)))
                name = grundname + " " + (nummer++);
            neu.Name = name;

            kopien.Add(neu);
            Geaendert();
            ListeFuellen(neu);
            // Moves focus to the grid so the new model can be renamed there straight away.
            raster.Focus();
        }

        private void KnopfLoeschen_Click(object sender, EventArgs e)
        {
            var modell = liste.SelectedItem as Modellvorlage;
            if (modell == null || kopien.Count <= 1) return;

            Modellvorlage original;
            // A model still assigned in the store cannot be deleted. The message tells the user to
            // reassign it first, and the copies stay unchanged.
            if (herkunft.TryGetValue(modell, out original) && speicher.ModellWirdVerwendet(original))
            {
                MessageBox.Show(this,
                    "„" + modell.Name + "“ ist noch Mitarbeitern oder als Standard eines Klienten zugeordnet. " +
                    "Ordne dort zuerst ein anderes Modell zu.",
                    "Modell wird genutzt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            kopien.Remove(modell);
            Geaendert();
            // After removal, the alphabetically first remaining model is selected.
            ListeFuellen(kopien.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault());
        }

        private void KnopfUebernehmen_Click(object sender, EventArgs e)
        {
            Uebernehmen();
        }

        private bool Uebernehmen()
        {
            raster.Refresh();

            // Validation runs before the pending check, so names are checked even when nothing
            // changed. Failing returns false, which keeps the window open when Schliessen applies.
            if (kopien.Any(m => string.IsNullOrWhiteSpace(m.Name)))
            {
                MessageBox.Show(this, "Jedes Modell braucht einen Namen.", "Modelle prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Names are compared trimmed and case-insensitively. For example, "Früh" and " früh "
            // count as the same name.
            var doppelt = kopien.GroupBy(m => m.Name.Trim(), StringComparer.CurrentCultureIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (doppelt != null)
            {
                MessageBox.Show(this, "„" + doppelt.Key + "“ gibt es zweimal. Gib jedem Modell einen eigenen Namen.", "Modelle prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!geaendert)
            {
                StatusSetzen("Nichts zu übernehmen, alles war schon gespeichert.");
                return true;
            }

            // The name is taken before saving, because KopienAnlegen replaces every copy object
            // and the selection can only be restored by name.
            var gewaehlt = liste.SelectedItem is Modellvorlage ? ((Modellvorlage)liste.SelectedItem).Name.Trim() : null;

            // The pending flag is cleared before the callback runs, and the copies are rebuilt
            // after it, so the list shows the state that was just saved.
            speicher.ModelleErsetzen(kopien, herkunft);
            uebernommen = true;
            geaendert = false;
            if (anwenden != null) anwenden();
            KopienAnlegen();
            var neu = kopien.FirstOrDefault(m => string.Equals(m.Name, gewaehlt, StringComparison.CurrentCultureIgnoreCase))
                ?? kopien.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();
            ListeFuellen(neu);
            StatusSetzen(anwenden == null ? "Übernommen." : "Gespeichert und neu gerechnet.");
            return true;
        }

        private void Schliessen(object sender, FormClosingEventArgs e)
        {
            if (geaendert)
            {
                var antwort = MessageBox.Show(this,
                    "Es warten noch Änderungen an den Modellen. Vor dem Schließen übernehmen?",
                    "Änderungen übernehmen", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel, or Yes with a failed apply, keeps the window open. No closes it and
                // drops the pending copies.
                if (antwort == DialogResult.Cancel || (antwort == DialogResult.Yes && !Uebernehmen()))
                {
                    e.Cancel = true;
                    return;
                }
            }
            // OK means at least one apply happened while the window was open, whatever was
            // discarded at closing.
            DialogResult = uebernommen ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}
