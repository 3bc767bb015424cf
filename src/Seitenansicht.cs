/*
 * Restyles the toolbar of a PrintPreviewDialog after a given control: the same font, larger
 * symbols, German labels and hints, and page-turn arrows beside the page number field. Gestalten
 * finds the dialog's ToolStrip and PrintPreviewControl, rewrites each known button through Punkt,
 * and adds two buttons built by Blaettern that move the preview's StartPage. Items are looked up
 * by their names, and any name that is not found is left as it is.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using M_Tools;
using static M_Tools.Symbole;

// Die Seitenansicht, so wie das Programm überall sonst aussieht: derselbe Schriftstil und dieselben Symbole in
// der Drucksymbolleiste.
namespace TalraRio
{
    static class Seitenansicht
    {
        /// <summary>
        /// Each call inserts another pair of arrow buttons, so this runs once per dialog. Nothing
        /// changes if the dialog has no ToolStrip or no PrintPreviewControl among its direct
        /// controls.
        /// </summary>
        public static void Gestalten(PrintPreviewDialog vorschau, Control vorbild)
        {
            ToolStrip leiste = vorschau.Controls.OfType<ToolStrip>().FirstOrDefault();
            PrintPreviewControl ansicht = vorschau.Controls.OfType<PrintPreviewControl>().FirstOrDefault();
            if (leiste == null || ansicht == null) return;
            Font schrift = vorbild.Font;
            // For a font 16 pixels high this gives Math.Round(19.2) = 19, used both as the image
            // scaling size and for every symbol drawn.
            int groesse = (int)Math.Round(schrift.Height * 1.2);    // Symbolgröße, etwas größer als die Schrift
            // Layout stays suspended while items change and resumes with ResumeLayout(true)
            // further down, so the toolbar lays out once.
            leiste.SuspendLayout();
            leiste.Font = schrift;
            leiste.ImageScalingSize = new Size(groesse, groesse);
            leiste.Padding = new Padding(LesehilfeFenster.Mass(vorbild, 6), LesehilfeFenster.Mass(vorbild, 4),
                LesehilfeFenster.Mass(vorbild, 6), LesehilfeFenster.Mass(vorbild, 4));
            leiste.GripStyle = ToolStripGripStyle.Hidden;
            leiste.BackColor = Gestaltung.Kopf;

            Punkt(leiste, "printToolStripButton", "print", "Drucken", groesse,
                "Druckt die Berichte, wie sie hier zu sehen sind.");
            Punkt(leiste, "zoomToolStripSplitButton", "zoom_in", "Zoom", groesse,
                "Vergrößert oder verkleinert die Ansicht. Automatisch passt die ganze Seite ins Fenster.");
            Punkt(leiste, "onepageToolStripButton", "document", "1 Seite", groesse,
                "Zeigt eine Seite.");
            Punkt(leiste, "twopagesToolStripButton", "document_multiple", "2 Seiten", groesse,
                "Zeigt zwei Seiten nebeneinander.");
            // A null symbol makes Punkt show these page-count buttons as text only.
            Punkt(leiste, "threepagesToolStripButton", null, "3 Seiten", groesse,
                "Zeigt drei Seiten nebeneinander.");
            Punkt(leiste, "fourpagesToolStripButton", null, "4 Seiten", groesse,
                "Zeigt vier Seiten, zwei nebeneinander in zwei Reihen.");
            Punkt(leiste, "sixpagesToolStripButton", null, "6 Seiten", groesse,
                "Zeigt sechs Seiten, drei nebeneinander in zwei Reihen.");
            Punkt(leiste, "closeToolStripButton", "dismiss", "Schließen", groesse,
                "Schließt die Seitenansicht.");

            // Seitenzahl: Feld zum Eintippen, daneben die Pfeile zum Blättern, der Text „Seite“ davor
            NumericUpDown seite = vorschau.Controls.Find("pageCounter", true).OfType<NumericUpDown>().FirstOrDefault();
            // This is searched only among the toolbar's direct items, while the page counter above
            // is searched through all nested controls.
            ToolStripItem seiteText = leiste.Items.Find("pageToolStripLabel", false).FirstOrDefault();
            if (seite != null)
            {
                seite.Font = schrift; seite.Width = LesehilfeFenster.Mass(vorbild, 70);
                seite.TextAlign = HorizontalAlignment.Center;
                // The NumericUpDown sits in the toolbar inside a ToolStripControlHost, and the
                // arrows can only be placed beside it through that host.
                ToolStripItem hoster = leiste.Items.OfType<ToolStripControlHost>().FirstOrDefault(h => h.Control == seite);
                if (hoster != null)
                {
                    // With AutoSize off, the host keeps the width set on the counter instead of
                    // resizing itself.
                    hoster.AutoSize = false;
                    hoster.Size = new Size(seite.Width, seite.PreferredHeight);
                    hoster.ToolTipText = "Die Seite, die oben links steht. Zahl eintippen oder mit den Pfeilen daneben blättern.";
                    // Inserting at the host's index puts the next-page arrow directly before the
                    // host. The host's index is then read again because it has moved up by one,
                    // and the previous-page arrow goes directly after it.
                    int stelle = leiste.Items.IndexOf(hoster);
                    ToolStripButton naechste = Blaettern(leiste, "chevron_right", "Nächste Seite", groesse,
                        () => ansicht.StartPage++);
                    ToolStripButton vorige = Blaettern(leiste, "chevron_left", "Vorige Seite", groesse,
                        () => ansicht.StartPage = Math.Max(0, ansicht.StartPage - 1));
                    leiste.Items.Insert(stelle, naechste);
                    leiste.Items.Insert(leiste.Items.IndexOf(hoster) + 1, vorige);
                }
            }
            if (seiteText != null)
            {
                seiteText.Text = "Seite";
                seiteText.Margin = new Padding(LesehilfeFenster.Mass(vorbild, 12), 0, LesehilfeFenster.Mass(vorbild, 4), 0);
            }
            leiste.AutoSize = true;
            leiste.ResumeLayout(true);
            // After layout, the height is set to the preferred height so the larger font and
            // symbols fit.
            leiste.Height = leiste.PreferredSize.Height;
            Tooltipstil.FuerMenue(leiste);
            Farbschema.Anmelden(vorschau);
        }

        /// <summary>
        /// Restyles one item found by name and skips it if it is missing. The image is replaced
        /// only when a symbol is given and Gibt accepts it; otherwise the item keeps its own image.
        /// With a null symbol, only the text is shown.
        /// </summary>
        static void Punkt(ToolStrip leiste, string name, string symbol, string text, int groesse, string hinweis)
        {
            ToolStripItem punkt = leiste.Items.Find(name, false).FirstOrDefault();
            if (punkt == null) return;
            if (symbol != null && Gibt(symbol)) punkt.Image = Bild(symbol, groesse, Gestaltung.Text);
            punkt.ImageScaling = ToolStripItemImageScaling.None;
            punkt.Text = text;
            punkt.DisplayStyle = symbol == null ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText;
            punkt.ToolTipText = hinweis;
            punkt.Padding = new Padding(4, 2, 4, 2);
        }

        /// <summary>
        /// Builds a right-aligned, image-only button that runs the given step on each click.
        /// AccessibleName repeats the hint so the button has a name even without text.
        /// </summary>
        static ToolStripButton Blaettern(ToolStrip leiste, string symbol, string hinweis, int groesse, Action schritt)
        {
            ToolStripButton knopf = new ToolStripButton
            {
                Alignment = ToolStripItemAlignment.Right,
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Bild(symbol, groesse, Gestaltung.Text),
                ImageScaling = ToolStripItemImageScaling.None,
                ToolTipText = hinweis, AccessibleName = hinweis,
                Padding = new Padding(4, 2, 4, 2)
            };
            knopf.Click += (s, e) => schritt();
            return knopf;
        }
    }
}
