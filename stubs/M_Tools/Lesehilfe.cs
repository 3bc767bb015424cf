// Stand-in für die Lesehilfe und das Zahnradmenü des Werkzeugkastens M_Tools: die Schriftgröße der angemeldeten
// Fenster in Stufen, Tasten dafür (Strg und Plus, Minus oder 0) und der Zahnradknopf mit seinem Menü.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace M_Tools
{
    /// <summary>Die Schriftgröße der ganzen Anwendung in Prozent.</summary>
    public static class Lesehilfe
    {
        public const int Kleinste = 80;
        public const int Groesste = 200;
        public const int Stufe = 10;

        public static int Prozent { get; private set; } = 100;

        public static event EventHandler Geaendert;

        public static void Setze(int prozent)
        {
            prozent = Math.Max(Kleinste, Math.Min(Groesste, prozent));
            if (prozent == Prozent) return;
            Prozent = prozent;
            Geaendert?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>Fenster, deren Schrift der Lesehilfe folgt.</summary>
    public static class LesehilfeFenster
    {
        public static void Anmelden(Form fenster)
        {
            Font grund = fenster.Font;
            EventHandler anpassen = (s, e) => fenster.Font = new Font(grund.FontFamily, grund.Size * Lesehilfe.Prozent / 100f, grund.Style);
            if (Lesehilfe.Prozent != 100) anpassen(null, EventArgs.Empty);
            Lesehilfe.Geaendert += anpassen;
            fenster.FormClosed += (s, e) => Lesehilfe.Geaendert -= anpassen;
        }

        /// <summary>Ein Maß des Entwurfs in der aktuellen Schriftgröße.</summary>
        public static int Mass(this Control bezug, int wert)
        {
            return (int)Math.Round(wert * Lesehilfe.Prozent / 100.0);
        }
    }

    /// <summary>Strg und Plus, Minus oder 0 stellen die Schriftgröße.</summary>
    public class LesehilfeTasten : IMessageFilter
    {
        private const int TasteGedrueckt = 0x100;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != TasteGedrueckt || (Control.ModifierKeys & Keys.Control) == 0) return false;
            switch ((Keys)(m.WParam.ToInt64() & 0xFFFF))
            {
                case Keys.Oemplus: case Keys.Add: Lesehilfe.Setze(Lesehilfe.Prozent + Lesehilfe.Stufe); return true;
                case Keys.OemMinus: case Keys.Subtract: Lesehilfe.Setze(Lesehilfe.Prozent - Lesehilfe.Stufe); return true;
                case Keys.D0: case Keys.NumPad0: Lesehilfe.Setze(100); return true;
                default: return false;
            }
        }
    }

    public class Zahnradoptionen
    {
        public EventHandler Hilfe { get; set; }
        /// <summary>Die eigenen Menüpunkte des Programms, bei jedem Öffnen neu.</summary>
        public Func<ToolStripItem[]> Weitere { get; set; }
    }

    /// <summary>Der Zahnradknopf: Schriftgröße, Farbschema, die Punkte des Programms und die Hilfe.</summary>
    public static class Zahnradmenue
    {
        public static Button Knopf(Zahnradoptionen optionen, Image symbol)
        {
            var knopf = new Button { Text = symbol == null ? "\u2699" : string.Empty, Image = symbol, FlatStyle = FlatStyle.Flat, AccessibleName = "Einstellungen" };
            knopf.FlatAppearance.BorderSize = 0;
            // Das Menü des Knopfs, bei jedem Öffnen neu gefüllt; auch die rechte Maustaste öffnet es.
            var menue = new ContextMenuStrip { ShowItemToolTips = true };
            menue.Opening += (s, e) =>
            {
                menue.Items.Clear();
                var schrift = new ToolStripMenuItem("Schriftgröße (" + Lesehilfe.Prozent + " %)");
                schrift.DropDownItems.Add("Größer (Strg +)", null, (o, a) => Lesehilfe.Setze(Lesehilfe.Prozent + Lesehilfe.Stufe));
                schrift.DropDownItems.Add("Kleiner (Strg -)", null, (o, a) => Lesehilfe.Setze(Lesehilfe.Prozent - Lesehilfe.Stufe));
                schrift.DropDownItems.Add("Normal (Strg 0)", null, (o, a) => Lesehilfe.Setze(100));
                menue.Items.Add(schrift);
                menue.Items.Add(new ToolStripMenuItem("Dunkles Farbschema", null, (o, a) => Farbschema.Aktivieren(!Farbschema.Dunkel))
                {
                    Checked = Farbschema.Dunkel,
                    ToolTipText = "Gilt für danach geöffnete Fenster und ab dem nächsten Start."
                });
                if (optionen.Weitere != null)
                {
                    menue.Items.Add(new ToolStripSeparator());
                    menue.Items.AddRange(optionen.Weitere());
                }
                if (optionen.Hilfe != null)
                {
                    menue.Items.Add(new ToolStripSeparator());
                    menue.Items.Add("Hilfe (F1)", null, optionen.Hilfe);
                }
            };
            knopf.ContextMenuStrip = menue;
            // Unter dem Knopf, an seiner rechten Kante ausgerichtet, damit das Menü am rechten Fensterrand auf dem Bildschirm bleibt.
            // Mono richtet es nach der Breite vor dem Füllen aus; darum wird es danach an die Kante gerückt.
            knopf.Click += (s, e) =>
            {
                menue.Show(knopf, new Point(knopf.Width, knopf.Height), ToolStripDropDownDirection.BelowLeft);
                menue.Left = knopf.PointToScreen(new Point(knopf.Width, 0)).X - menue.Width;
            };
            knopf.Disposed += (s, e) => menue.Dispose();
            return knopf;
        }
    }
}
