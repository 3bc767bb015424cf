// Stand-in für die Gestaltungsteile des Werkzeugkastens M_Tools: Knopfstil, Symbole, Farbschema, Tooltipstil und
// FensterLage, je in der schlichtesten Form, die die Aufrufer des Programms brauchen. Die Symbole sind einfache
// Platzhalter: ein Rahmen mit dem Anfangsbuchstaben des Namens.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace M_Tools
{
    public enum Knopfart { Haupt, Neben }

    public static class Knopfstil
    {
        private static readonly Color Hausfarbe = Color.FromArgb(0, 103, 192);
        private static Color Schrift => Farbschema.Farbe(Color.FromArgb(27, 31, 35));

        /// <summary>Gibt dem Knopf sein Symbol und den Stil seiner Art; ein eigenes Bild geht dem Symbol vor.</summary>
        public static void Anwenden(Button knopf, string symbol, Knopfart art, Image eigenesBild)
        {
            bool haupt = art == Knopfart.Haupt;
            knopf.FlatStyle = FlatStyle.Flat;
            knopf.FlatAppearance.BorderColor = haupt ? Hausfarbe : Farbschema.Farbe(Color.FromArgb(200, 204, 209));
            knopf.BackColor = haupt ? Hausfarbe : Farbschema.Farbe(Color.White);
            knopf.ForeColor = haupt ? Color.White : Schrift;
            knopf.Image = eigenesBild ?? (Symbole.Gibt(symbol) ? Symbole.Bild(symbol, 16, knopf.ForeColor) : null);
            knopf.ImageAlign = ContentAlignment.MiddleLeft;
            knopf.TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        /// <summary>Die Breite, die Beschriftung, Symbol und Ränder brauchen.</summary>
        public static int NoetigeBreite(Button knopf)
        {
            int bild = knopf.Image == null ? 0 : knopf.Image.Width + 6;
            return TextRenderer.MeasureText(knopf.Text ?? string.Empty, knopf.Font).Width + bild + knopf.Padding.Horizontal + 24;
        }

        public static ToolStripMenuItem Menuepunkt(string text, string symbol, string hinweis, EventHandler klick)
        {
            return new ToolStripMenuItem(text, Symbole.Gibt(symbol) ? Symbole.Bild(symbol, 16, Schrift) : null, klick)
            {
                ToolTipText = hinweis
            };
        }
    }

    /// <summary>Symbole nach Namen, hier als Platzhalter gezeichnet.</summary>
    public static class Symbole
    {
        public static bool Gibt(string symbol)
        {
            return !string.IsNullOrWhiteSpace(symbol);
        }

        public static Image Bild(string symbol, int groesse, Color farbe)
        {
            var bild = new Bitmap(groesse, groesse);
            using (Graphics zeichnen = Graphics.FromImage(bild))
            using (var stift = new Pen(farbe))
            using (var pinsel = new SolidBrush(farbe))
            using (var schrift = new Font(FontFamily.GenericSansSerif, Math.Max(1f, groesse * 0.5f), GraphicsUnit.Pixel))
            {
                zeichnen.DrawRectangle(stift, 1, 1, groesse - 3, groesse - 3);
                var mitte = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                zeichnen.DrawString(symbol.Substring(0, 1).ToUpperInvariant(), schrift, pinsel, new RectangleF(0, 0, groesse, groesse), mitte);
            }
            return bild;
        }
    }

    /// <summary>Helles oder dunkles Farbschema.</summary>
    public static class Farbschema
    {
        public static bool Dunkel { get; private set; }

        public static event EventHandler Geaendert;

        public static void Aktivieren(bool dunkel)
        {
            if (Dunkel == dunkel) return;
            Dunkel = dunkel;
            Geaendert?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Die Farbe des hellen Schemas im aktuellen Schema: dunkel wird die Helligkeit umgekehrt.</summary>
        public static Color Farbe(Color hell)
        {
            return Dunkel ? Color.FromArgb(hell.A, 255 - hell.R, 255 - hell.G, 255 - hell.B) : hell;
        }

        /// <summary>Das Fenster folgt dem Farbschema, auch wenn es wechselt.</summary>
        public static void Anmelden(Form fenster)
        {
            EventHandler faerben = (s, e) =>
            {
                fenster.BackColor = Farbe(SystemColors.Control);
                fenster.ForeColor = Farbe(SystemColors.ControlText);
            };
            faerben(null, EventArgs.Empty);
            Geaendert += faerben;
            fenster.FormClosed += (s, e) => Geaendert -= faerben;
        }
    }

    /// <summary>Einheitliche Hinweise: lange genug sichtbar, mit der Beschriftung als erster Zeile.</summary>
    public static class Tooltipstil
    {
        public static void FuerFenster(Control wurzel, ToolTip hinweise)
        {
            hinweise.AutoPopDelay = 30000;
            hinweise.InitialDelay = 500;
            hinweise.ReshowDelay = 100;
        }

        public static void FuerMenue(ToolStrip leiste)
        {
            if (leiste != null) leiste.ShowItemToolTips = true;
        }

        public static string Formatieren(string text, string titel)
        {
            return string.IsNullOrEmpty(titel) ? text : titel + Environment.NewLine + text;
        }
    }

    /// <summary>Merkt Lage und Größe eines Fensters als Text "x;y;Breite;Höhe;maximiert".</summary>
    public static class FensterLage
    {
        public static void Merken(Form fenster, Func<string> lesen, Action<string> schreiben, bool mitGroesse)
        {
            fenster.Load += (s, e) =>
            {
                int[] werte = (lesen() ?? string.Empty).Split(';')
                    .Select(t => { int w; return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out w) ? w : -1; }).ToArray();
                if (werte.Length != 5 || werte.Take(4).Any(w => w < 0)) return;
                var lage = new Rectangle(werte[0], werte[1], mitGroesse ? werte[2] : fenster.Width, mitGroesse ? werte[3] : fenster.Height);
                // Nur auf einem vorhandenen Bildschirm.
                if (!Screen.AllScreens.Any(b => b.WorkingArea.IntersectsWith(lage))) return;
                fenster.StartPosition = FormStartPosition.Manual;
                fenster.Bounds = lage;
                if (werte[4] == 1) fenster.WindowState = FormWindowState.Maximized;
            };
            fenster.FormClosing += (s, e) =>
            {
                if (fenster.WindowState == FormWindowState.Minimized) return;
                Rectangle lage = fenster.WindowState == FormWindowState.Normal ? fenster.Bounds : fenster.RestoreBounds;
                schreiben(string.Join(";", new[] { lage.X, lage.Y, lage.Width, lage.Height,
                    fenster.WindowState == FormWindowState.Maximized ? 1 : 0 }.Select(w => w.ToString(CultureInfo.InvariantCulture))));
            };
        }
    }
}
