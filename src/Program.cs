using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using M_Tools;

// Programmstart: deutsche Zahlen und Daten, Anzeige-Einstellungen, dann die Lizenzprüfung, dann das Hauptfenster.
namespace TalraRio
{
    static class Program
    {
        public static readonly Portabeloptionen Lizenzoptionen = new Portabeloptionen
        {
            Produkt       = "TalraRio",
            Programmname  = "TalraRio",
            Produktseite  = Produktseite
        };

        public const string Produktseite = "https://werkzeuge.example/produkte/talrario/";

        [STAThread]
        static void Main()
        {
            // Set before any window opens or any file is read, so numbers and dates are parsed and
            // shown with Austrian German conventions (decimal comma).
            CultureInfo kultur = new CultureInfo("de-AT");
            Thread.CurrentThread.CurrentCulture = kultur;
            Thread.CurrentThread.CurrentUICulture = kultur;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Ansicht.SchriftgroesseMerken();
            Ansicht.StundenformatLaden();
            // Only the stored value "dunkel" turns on the dark scheme; a missing or any other
            // value means light.
            Farbschema.Aktivieren(Ansicht.Lies("Design") == "dunkel");
            Farbschema.Geaendert += (s, e) => Ansicht.Schreibe("Design", Farbschema.Dunkel ? "dunkel" : "hell");
            Application.AddMessageFilter(new LesehilfeTasten());
            // Runs before the licence check, so a licence carried over here is already found on
            // this same start.
            AlteLizenzUmstellen();
            PortabelLizenzDaten daten = PortabelLizenzstart.Pruefe(Lizenzoptionen);
            // With no valid licence the program ends without a main window.
            if (daten == null) return;
            string[] start = Environment.GetCommandLineArgs().Skip(1).ToArray();
            Application.Run(new HauptFenster(daten, start));
        }

        // Die Lizenz lag früher in der gemeinsamen Lizenz „Ersatzruhe“. Gibt es noch keine eigene Lizenz für dieses
        // Produkt, wird sie einmal mit Name und E-Mail der alten freigeschaltet und gespeichert; die alte Datei wird dann
        // als Sicherung umbenannt. Klappt das nicht, bleibt alles, wie es ist, und es wird beim nächsten Start wieder versucht.
        static void AlteLizenzUmstellen()
        {
            try
            {
                // Once this product has its own licence file, nothing is carried over again.
                if (System.IO.File.Exists(PortabelLizenz.Dateipfad(Lizenzoptionen.Produkt))) return;
                PortabelLizenzDaten alt;
                // Without a valid old licence that has an e-mail address there is nothing to
                // activate with.
                if (PortabelLizenz.Pruefe("Ersatzruhe", out alt) != PortabelLizenzStatus.Ok || string.IsNullOrEmpty(alt.Email)) return;
                // Blocks at startup until the server answers. Any failure, such as being offline,
                // lands in the empty catch and is retried on the next start.
                PortabelAntwort antwort = PortabelLizenz.FreischaltenAsync(Lizenzoptionen.Produkt, alt.Name, alt.Email).GetAwaiter().GetResult();
                PortabelLizenzDaten und;
                if (antwort.Status != "ok" || PortabelLizenz.PruefeCode(antwort.Lizenz, Lizenzoptionen.Produkt, out und) != PortabelLizenzStatus.Ok) return;
                // The new licence is saved only after its code has been checked for this product.
                PortabelLizenz.Speichere(Lizenzoptionen.Produkt, antwort.Lizenz);
                string datei = PortabelLizenz.Dateipfad("Ersatzruhe");
                // Copy then delete; an earlier backup is overwritten. If the delete fails, the
                // saved licence still stops the next attempt.
                System.IO.File.Copy(datei, datei + ".alt", true);
                System.IO.File.Delete(datei);
            }
            catch { }
        }
    }
}
