using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalraRio.Kern
{
    // Alles, was zu einem Mitarbeiter gehört, über mehrere Monate hinweg.
    public class Mitarbeiterakte
    {
        public string Klient { get; set; }
        public string Mitarbeiter { get; set; }
        public string Sozialversicherungsnummer { get; set; }
        public string Personalnummer { get; set; }
        public List<Arbeitszeitmodell> Staende { get; private set; }
        // Ausbezahltes Gleitzeitplus in Stunden, je Monat
        public Dictionary<DateTime, decimal> Auszahlungen { get; private set; }
        public DateTime? GleitzeitAnfangAm { get; set; }
        // Saldo zu Beginn des Tages, ab dem der Arbeitgeber seine Gleitzeit führt
        public decimal GleitzeitAnfang { get; set; }

        public decimal AusbezahltIm(DateTime monat)
        {
            decimal stunden;
            // The key is the first of the month, so any day of a month reads and writes the same
            // entry.
            return Auszahlungen.TryGetValue(new DateTime(monat.Year, monat.Month, 1), out stunden) ? stunden : 0;
        }
        public void SetzeAuszahlung(DateTime monat, decimal stunden)
        {
            DateTime schluessel = new DateTime(monat.Year, monat.Month, 1);
            // Zero removes the entry rather than storing it, so the dictionary never holds zero
            // hours; AusbezahltIm returns 0 for such a month either way.
            if (stunden == 0) { Auszahlungen.Remove(schluessel); return; }
            Auszahlungen[schluessel] = stunden;
        }

        public Mitarbeiterakte()
        {
            Klient = string.Empty;
            Mitarbeiter = string.Empty;
            Sozialversicherungsnummer = string.Empty;
            Personalnummer = string.Empty;
            // The list starts with one model. Modell (Last) and ModellAm (First) throw on an empty
            // list, and the setter also always leaves exactly one entry.
            Staende = new List<Arbeitszeitmodell> { new Arbeitszeitmodell() };
            Auszahlungen = new Dictionary<DateTime, decimal>();
        }

        // Das jüngste Modell: was der Mitarbeiter angibt, und die Vorgabe für
        // einen neuen Monat
        public Arbeitszeitmodell Modell
        {
            get { return Staende.OrderBy(s => s.GueltigAb).Last(); }
            // Setting replaces the whole history with a single model, and all earlier start dates
            // are lost.
            set { Staende.Clear(); Staende.Add(value ?? new Arbeitszeitmodell()); }
        }
        // Das Modell, das an einem Tag galt: der Stand mit dem jüngsten Beginn,
        // der nicht später beginnt.
        public Arbeitszeitmodell ModellAm(DateTime tag)
        {
            List<Arbeitszeitmodell> nachBeginn = Staende.OrderBy(s => s.GueltigAb).ToList();
            // A day before the earliest start falls back to the earliest model instead of null.
            // With equal start dates the stable sort makes the one added later win.
            return nachBeginn.LastOrDefault(s => s.GueltigAb <= tag.Date) ?? nachBeginn.First();
        }
        // Die Anzeige nennt, was fehlt, statt nur zu sagen, dass das Modell fehlt.
        public string FehlendeZuordnung
        {
            get
            {
                bool vertragFehlt = Staende.Any(s => s.Kollektivvertrag == null);
                bool vorlageFehlt = Staende.Any(s => s.Vorlage == null);
                if (vertragFehlt && vorlageFehlt) return "Kollektivvertrag und Arbeitszeitmodell";
                if (vorlageFehlt) return "Arbeitszeitmodell";
                // Null means nothing is missing.
                return vertragFehlt ? "Kollektivvertrag" : null;
            }
        }

        // Die eigentliche Identität der Akte.
        public string Schluessel
        {
            get { return SchluesselAus(Klient, Mitarbeiter); }
        }
        public static string SchluesselAus(string klient, string mitarbeiter)
        {
            return Vereinfacht(klient) + "|" + Vereinfacht(mitarbeiter);
        }
        // Vereinheitlicht einen Namen für den Vergleich: Großschreibung und
        // mehrfache Leerzeichen gelten nicht als ein anderer Mensch.
        private static string Vereinfacht(string text)
        {
            // Null and empty give the same empty part, so both empty names yield the key "|".
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return Regex.Replace(text.Trim().ToUpperInvariant(), @"\s+", " ");
        }
        // Prüfziffer der Sozialversicherungsnummer: die 4. Stelle, aus den
        // anderen neun mit den Faktoren 3,7,9,0,5,8,4,2,1,6, Summe mod 11.
        public static bool NummerStimmt(string nummer)
        {
            if (string.IsNullOrEmpty(nummer)) return false;
            string ziffern = Regex.Replace(nummer, @"\D", string.Empty);
            if (ziffern.Length != 10) return false;
            int[] faktoren = { 3, 7, 9, 0, 5, 8, 4, 2, 1, 6 };
            int summe = 0;
            // Example: "1235 567890" has digits 1,2,3,(5),5,6,7,8,9,0. The sum is
            // 3+14+27+25+48+28+16+9+0 = 170, and 170 mod 11 = 5, matching the fourth digit.
            for (int i = 0; i < 10; i++) { if (i != 3) summe += (ziffern[i] - '0') * faktoren[i]; }
            int rest = summe % 11;
            // A remainder of 10 cannot be written as one digit, so such a number never passes.
            if (rest == 10) return false;
            return rest == ziffern[3] - '0';
        }

        // Sozialversicherungsnummer in zwei Gruppen: vier Stellen, dann die
        // übrigen sechs. Eingabe darf beides in einem Block tragen.
        public string NummerText
        {
            get
            {
                string ziffern = Regex.Replace(Sozialversicherungsnummer ?? string.Empty, @"\D", string.Empty);
                // Anything that is not exactly ten digits is shown as entered.
                if (ziffern.Length != 10) return Sozialversicherungsnummer ?? string.Empty;
                return ziffern.Substring(0, 4) + " " + ziffern.Substring(4);
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}, {1}", Mitarbeiter, Klient);
        }
    }
}
