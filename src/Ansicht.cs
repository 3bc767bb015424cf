/*
 * Keeps settings between sessions as key=value lines in a UTF-8 text file in the program
 * directory, sorted by key, with # lines as comments. The file is read into the werte dictionary
 * once, on the first Lies or Schreibe; every changed value then rewrites the whole file, and read
 * or write errors are swallowed. The remaining methods restore font size, hour format, window
 * placement and splitter positions from these keys at startup, and hook events so that later
 * changes are written back.
 */
using M_Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TalraRio
{
    internal static class Ansicht
    {
        // Einstellungen, die das Programm zwischen zwei Sitzungen behält – eine einzige
        // Textdatei neben dem Programm, sie darf gelöscht werden.
        private static Dictionary<string, string> werte;

        private static string Datei
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ansicht.txt"); }
        }

        /// <summary>
        /// Returns null when the key is absent, so callers' TryParse calls fail and they keep their
        /// defaults.
        /// </summary>
        public static string Lies(string schluessel)
        {
            Laden();
            string wert;
            return werte.TryGetValue(schluessel, out wert) ? wert : null;
        }

        public static void Schreibe(string schluessel, string wert)
        {
            Laden();
            string alt;
            // An unchanged value returns early and causes no disk write.
            if (werte.TryGetValue(schluessel, out alt) && alt == wert) { return; }
            werte[schluessel] = wert;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Ansicht von TalraRio: Fenster, Teiler, Schriftgröße. Darf gelöscht werden.");
                foreach (KeyValuePair<string, string> paar in werte.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    sb.Append(paar.Key).Append('=').AppendLine(paar.Value);
                }
                // Die neue Fassung wird vollständig geschrieben und erst dann an den Platz der
                // alten gelegt.
                string teil = Datei + ".neu";
                File.WriteAllText(teil, sb.ToString(), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temporary
                // file into place instead.
                if (File.Exists(Datei)) { File.Replace(teil, Datei, null); }
                else { File.Move(teil, Datei); }
            }
            catch (Exception) { }
        }

        private static void Laden()
        {
            // Once werte exists it is never reloaded, so a read that fails partway keeps the
            // entries parsed up to that point.
            if (werte != null) { return; }
            werte = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(Datei)) { return; }
                foreach (string zeile in File.ReadAllLines(Datei, Encoding.UTF8))
                {
                    int gleich = zeile.IndexOf('=');
                    // Skips comment lines and lines with no key before the first '='; a value may
                    // itself contain '='.
                    if (zeile.StartsWith("#", StringComparison.Ordinal) || gleich <= 0) { continue; }
                    // When a key appears twice, the later line wins.
                    werte[zeile.Substring(0, gleich).Trim()] = zeile.Substring(gleich + 1).Trim();
                }
            }
            catch (Exception) { }
        }

        public static void SchriftgroesseMerken()
        {
            int wert;
            // Setze runs before the handler is attached, so restoring the stored size does not go
            // through the handler.
            if (int.TryParse(Lies("Schriftgroesse"), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out wert))
            { Lesehilfe.Setze(wert); }
            Lesehilfe.Geaendert += delegate
            {
                Schreibe("Schriftgroesse", Lesehilfe.Prozent.ToString(CultureInfo.InvariantCulture));
            };
        }

        public static void StundenformatLaden()
        { TalraRio.Kern.StundenKonverter.Dezimal = Lies("Stundenformat") == "Dezimal"; }

        public static void StundenformatSetzen(bool dezimal)
        {
            TalraRio.Kern.StundenKonverter.Dezimal = dezimal;
            Schreibe("Stundenformat", dezimal ? "Dezimal" : "StundenMinuten");
        }

        public static void FensterMerken(Form fenster, string name)
        {
            FensterLage.Merken(fenster, () => Lies("Fenster." + name),
                w => Schreibe("Fenster." + name, w), true);
        }

        public static void TeilerMerken(SplitContainer teiler, string name)
        {
            string schluessel = "Teiler." + name;
            double anteil;
            // Only a ratio strictly between 0 and 1 is applied; a missing or unparsable value
            // leaves the designer position.
            if (double.TryParse(Lies(schluessel), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out anteil) && anteil > 0 && anteil < 1)
            { SetzeAnteil(teiler, anteil); }
            teiler.SplitterMoved += delegate { TeilerSpeichern(teiler, schluessel); };
            Form fenster = teiler.FindForm();
            // If the splitter is not yet on a form, only SplitterMoved saves the position.
            if (fenster != null)
            {
                fenster.FormClosing += delegate { TeilerSpeichern(teiler, schluessel); };
            }
        }

        private static int Ganz(SplitContainer teiler)
        {
            // Vertical orientation puts the panels side by side, so the ratio refers to the width.
            return teiler.Orientation == Orientation.Vertical ? teiler.Width : teiler.Height;
        }

        public static void SetzeAnteil(SplitContainer teiler, double anteil)
        {
            int ganz = Ganz(teiler);
            int unten = teiler.Panel1MinSize;
            int oben = ganz - teiler.Panel2MinSize - teiler.SplitterWidth;
            // The control is too small to satisfy both minimum sizes, so the distance is left as
            // it is.
            if (oben <= unten) { return; }
            int abstand = (int)Math.Round(ganz * anteil);
            // With width 800, minimum sizes 25 and splitter width 4, the upper bound is 771: a
            // ratio of 0.3 gives 240, and 0.99 gives 792, which is clamped to 771.
            teiler.SplitterDistance = Math.Min(Math.Max(abstand, unten), oben);
        }

        private static void TeilerSpeichern(SplitContainer teiler, string schluessel)
        {
            Form fenster = teiler.FindForm();
            int ganz = Ganz(teiler);
            // A minimized or hidden window, or one under 100 pixels, would store a misleading
            // ratio, so nothing is saved.
            if (fenster == null || fenster.WindowState == FormWindowState.Minimized || ganz < 100
                || !fenster.Visible) { return; }
            double anteil = (double)teiler.SplitterDistance / ganz;
            // A distance of 240 out of 800 is stored as "0.3000".
            Schreibe(schluessel, anteil.ToString("0.0000", CultureInfo.InvariantCulture));
        }
    }
}
