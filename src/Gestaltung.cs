using System;
using System.Drawing;
using System.Windows.Forms;
using M_Tools;

namespace TalraRio {
    /// <summary>
    /// GALDAVO-Eingabe mit einheitlicher Gestaltung für alle Fenster und Rastenansichten.
    /// </summary>
internal static class Gestaltung {
        public static Color Grund => Farbschema.Farbe(Color.FromArgb(243, 245, 248));
        public static Color Flaeche => Farbschema.Farbe(Color.White);
        public static Color Linie => Farbschema.Farbe(Color.FromArgb(226, 230, 235));
        public static Color Kopf => Farbschema.Farbe(Color.FromArgb(247, 248, 250));
        public static Color Text => Farbschema.Farbe(Color.FromArgb(27, 31, 35));
        public static Color TextLeise => Farbschema.Farbe(Color.FromArgb(90, 96, 102));
        public static Color Auswahl => Farbschema.Farbe(Color.FromArgb(204, 228, 247));

        /// <summary>
        /// Setzt einen Knopf mit Symbol und einheitlichem Stil und verbreitert ihn, bis die Beschriftung hineinpasst.
        /// </summary>
        public static void Knopf(Button knopf, string symbol, Knopfart art = Knopfart.Neben) {
            Knopfstil.Anwenden(knopf, symbol, art, null);
            // The width only ever grows, never shrinks below the designer value.
            knopf.Width = Math.Max(knopf.Width, Knopfstil.NoetigeBreite(knopf));
        }

        /// <summary>Überschrift in der Hausfarbe über einer Ansicht.</summary>
        public static void Ueberschrift(Label schrift) {
            schrift.Font = new Font("Segoe UI Semibold", schrift.Font.Size);
            schrift.ForeColor = Text;
        }

        /// <summary>
        /// Gestaltet ein Gitter als freistehende Übersicht mit eigenem Flächenton, weicher Trennlinie und gut lesbarem Kopf.
        /// </summary>
        public static void Tabelle(DataGridView gitter) {
            gitter.BackgroundColor = Flaeche;
            gitter.BorderStyle = BorderStyle.None;
            gitter.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            gitter.GridColor = Linie;
            // Without this, the header BackColor and ForeColor set below are ignored in favour of
            // the system header style.
            gitter.EnableHeadersVisualStyles = false;
            gitter.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gitter.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            DataGridViewCellStyle kopf = gitter.ColumnHeadersDefaultCellStyle;
            kopf.BackColor = Kopf;
            kopf.ForeColor = TextLeise;
            // Header selection colours equal the normal ones, so headers don't light up when cells
            // are selected.
            kopf.SelectionBackColor = Kopf;
            kopf.SelectionForeColor = TextLeise;
            kopf.Padding = new Padding(4, 6, 4, 6);
            DataGridViewCellStyle zelle = gitter.DefaultCellStyle;
            zelle.BackColor = Flaeche;
            zelle.ForeColor = Text;
            zelle.SelectionBackColor = Auswahl;
            zelle.SelectionForeColor = Text;
            zelle.Padding = new Padding(4, 0, 4, 0);
            Schriften(gitter);
        }

        /// <summary>
        /// Bindet die Schriftgröße der Zellen am Gitterfont ein und macht die vertikale Zeilendichte daran fest.
        /// Wer die Schrift vergrößert oder verkleinert, muss den Gitterfont anpassen – die Zellenschrift folgt automatisch.
        /// </summary>
        public static void Schriften(DataGridView gitter) {
            gitter.DefaultCellStyle.Font = gitter.Font;
            gitter.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", gitter.Font.Size);
            // Row height is the font height plus 80 % of it, rounded. Example: font height 15
            // gives 15 + 12 = 27.
            int zeilenhoehe = gitter.Font.Height + (int)Math.Round(gitter.Font.Height * 0.8);
            gitter.RowTemplate.Height = zeilenhoehe;
            // RowTemplate affects only rows added later, so existing rows are resized here.
            foreach (DataGridViewRow zeile in gitter.Rows) {
                zeile.Height = zeilenhoehe;
            }
        }

        /// <summary>
        /// Übernimmt die tatsächlich benötigte Größe des Inhalts als Mindestgröße und passt die Größe des
        /// Fensters an (begrenzt auf den sichtbaren Schirmbereich, am übergeordneten Fenster zentriert).
        /// </summary>
        public static void Einpassen(Form fenster, Control inhalt) {
            // Runs on every Load of the form, once the content exists and can report its preferred
            // size.
            fenster.Load += (s, e) => {
                Size noetig = inhalt.GetPreferredSize(Size.Empty);
                inhalt.MinimumSize = noetig;
                Rectangle schirm = Screen.FromControl(fenster).WorkingArea;
                // The frame sizes are subtracted so that the whole window, not just its client
                // area, fits the screen.
                int randBreite = fenster.Width - fenster.ClientSize.Width;
                int randHoehe = fenster.Height - fenster.ClientSize.Height;
                // Width and height are each at least the current client size and at least what the
                // content needs, but no larger than the working area minus the frame. Example:
                // needed 900, frame 16, working area 800 gives a client width of 784.
                fenster.ClientSize = new Size(Math.Min(Math.Max(fenster.ClientSize.Width, noetig.Width), schirm.Width - randBreite), Math.Min(Math.Max(fenster.ClientSize.Height, noetig.Height), schirm.Height - randHoehe));
                if (fenster.Owner != null && fenster.StartPosition == FormStartPosition.CenterParent) {
                    Rectangle eigentuemer = fenster.Owner.Bounds;
                    // Centres on the owner but clamps only the left and top to the working area,
                    // so the title bar never lands above or left of the screen.
                    fenster.Location = new Point(Math.Max(schirm.Left, eigentuemer.Left + (eigentuemer.Width - fenster.Width) / 2), Math.Max(schirm.Top, eigentuemer.Top + (eigentuemer.Height - fenster.Height) / 2));
                }
            };
        }

        /// <summary>
        /// Setzt die Mindestbreite jeder Spalte nach dem breitesten Wort ihres Kopfes und dem breitesten Zelleninhalt,
        /// begrenzt auf die Breite von elf "M" in der Gitterschrift, zuzüglich Polster und mindestens 20 Punkte.
        /// </summary>
        public static void Spaltenbreiten(DataGridView gitter) {
            DataGridViewCellStyle kopf = gitter.ColumnHeadersDefaultCellStyle;
            Font kopfschrift = kopf.Font ?? gitter.Font;
            int seitenpolster = kopf.Padding.Horizontal + 12;
            foreach (DataGridViewColumn spalte in gitter.Columns) {
                int breite = 0;
                // The heading is measured word by word, so a multi-word heading is sized by its
                // longest word rather than the whole phrase.
                foreach (String abschnitt in (spalte.HeaderText ?? String.Empty).Split(' ')) {
                    breite = Math.Max(breite, TextRenderer.MeasureText(abschnitt, kopfschrift).Width);
                }
                foreach (DataGridViewRow zeile in gitter.Rows) {
                    Object wert = zeile.Cells[spalte.Index].Value;
                    if (wert != null) {
                        Font zellenschrift = zeile.DefaultCellStyle.Font ?? gitter.DefaultCellStyle.Font ?? gitter.Font;
                        breite = Math.Max(breite, TextRenderer.MeasureText(wert.ToString(), zellenschrift).Width);
                    }
                }
                int obergrenze = TextRenderer.MeasureText(new String('M', 11), gitter.Font).Width;
                // Example: widest text 150, cap 100, padding 8 + 12 = 20 gives 120. An empty
                // column gets max(20, 0 + 20) = 20.
                spalte.MinimumWidth = Math.Max(20, Math.Min(breite, obergrenze) + seitenpolster);
            }
        }

        /// <summary>
        /// Stellt die beiden Hauptansichten wie Arbeitskarten dar: heller Grundton in der Ritze, weiße Flächen darauf.
        /// </summary>
        public static void Karten(SplitContainer teiler) {
            teiler.BackColor = Grund;
            teiler.SplitterWidth = 8;
            foreach (SplitterPanel bereich in new SplitterPanel[]{ teiler.Panel1, teiler.Panel2 }) {
                // A panel holding only a nested SplitContainer keeps its colour and gets no
                // padding, so the nested container fills it.
                if (bereich.Controls.Count == 1 && bereich.Controls[0] is SplitContainer) {
                    continue;
                }
                bereich.BackColor = Flaeche;
                bereich.Padding = new Padding(10, 8, 10, 10);
            }
        }
    }
}
