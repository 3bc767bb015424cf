// Stand-in für die Lizenzprüfung des Werkzeugkastens M_Tools (Lizenzdatei je Produkt, Freischaltung über den
// Lizenzserver des Herstellers). Weder der Server noch sein Prüfschlüssel sind hier zu haben: die Freischaltung wird
// immer abgelehnt, und ein Lizenzcode lässt sich ohne den Prüfschlüssel nicht bestätigen. So bleibt die Prüfung in
// Kraft: ohne gültige Lizenz gibt Pruefe null zurück, und das Programm endet ohne Hauptfenster.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace M_Tools
{
    /// <summary>Angaben zum Produkt für den Lizenzstart.</summary>
    public class Portabeloptionen
    {
        public string Produkt { get; set; }
        public string Programmname { get; set; }
        public string Produktseite { get; set; }
    }

    /// <summary>Die Daten einer gültigen Lizenz.</summary>
    public class PortabelLizenzDaten
    {
        public PortabelLizenzDaten(string name, string email, string kennung, byte[] datenschluessel)
        {
            Name = name;
            Email = email;
            Kennung = kennung;
            Datenschluessel = datenschluessel;
        }

        public string Name { get; }
        public string Email { get; }
        /// <summary>Die Windows-Anmeldung, an die die Lizenz gebunden ist.</summary>
        public string Kennung { get; }
        /// <summary>Der Schlüssel, mit dem der Datentresor die Daten des Programms verschlüsselt.</summary>
        public byte[] Datenschluessel { get; }
    }

    /// <summary>Die Antwort des Lizenzservers auf eine Freischaltung.</summary>
    public class PortabelAntwort
    {
        public string Status { get; set; }
        public string Lizenz { get; set; }
    }

    public enum PortabelLizenzStatus { Ok, Fehlt, Ungueltig }

    public enum PortabelStatus { Gueltig, Fehlt, Ungueltig }

    /// <summary>Lizenzdatei und Server, ohne Oberfläche.</summary>
    public static class PortabelLizenz
    {
        public static string Dateipfad(string produkt)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "M_Tools", produkt + ".lizenz");
        }

        public static PortabelLizenzStatus Pruefe(string produkt, out PortabelLizenzDaten daten)
        {
            daten = null;
            string datei = Dateipfad(produkt);
            if (!File.Exists(datei)) return PortabelLizenzStatus.Fehlt;
            return PruefeCode(File.ReadAllText(datei).Trim(), produkt, out daten);
        }

        /// <summary>
        /// Ein Lizenzcode ist vom Server des Herstellers unterschrieben; ohne dessen Prüfschlüssel ist keiner gültig.
        /// </summary>
        public static PortabelLizenzStatus PruefeCode(string lizenz, string produkt, out PortabelLizenzDaten daten)
        {
            daten = null;
            return string.IsNullOrEmpty(lizenz) ? PortabelLizenzStatus.Fehlt : PortabelLizenzStatus.Ungueltig;
        }

        /// <summary>Der Lizenzserver ist hier nicht zu haben und lehnt deshalb jede Freischaltung ab.</summary>
        public static Task<PortabelAntwort> FreischaltenAsync(string produkt, string name, string email)
        {
            return Task.FromResult(new PortabelAntwort { Status = "abgelehnt" });
        }

        public static void Speichere(string produkt, string lizenz)
        {
            string datei = Dateipfad(produkt);
            Directory.CreateDirectory(Path.GetDirectoryName(datei));
            File.WriteAllText(datei, lizenz);
        }
    }

    /// <summary>Der Lizenzstart des Programms.</summary>
    public static class PortabelLizenzstart
    {
        /// <summary>Die Lizenz beim Start; null, wenn keine gültige da ist.</summary>
        public static PortabelLizenzDaten Pruefe(Portabeloptionen optionen)
        {
            PortabelLizenzDaten daten;
            if (PortabelLizenz.Pruefe(optionen.Produkt, out daten) == PortabelLizenzStatus.Ok) return daten;
            Console.Error.WriteLine(optionen.Programmname + ": keine gültige Lizenz. Freischalten: " + optionen.Produktseite);
            return null;
        }

        /// <summary>Neu freischalten aus dem Programm; null, wenn es nicht gelingt.</summary>
        public static PortabelLizenzDaten Freischalten(Portabeloptionen optionen, PortabelStatus status, PortabelLizenzDaten bisher)
        {
            PortabelAntwort antwort = PortabelLizenz.FreischaltenAsync(optionen.Produkt, bisher.Name, bisher.Email).GetAwaiter().GetResult();
            PortabelLizenzDaten daten;
            if (antwort.Status == "ok" && PortabelLizenz.PruefeCode(antwort.Lizenz, optionen.Produkt, out daten) == PortabelLizenzStatus.Ok)
            {
                PortabelLizenz.Speichere(optionen.Produkt, antwort.Lizenz);
                return daten;
            }
            MessageBox.Show("Der Lizenzserver hat die Freischaltung abgelehnt.", optionen.Programmname, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }
}
