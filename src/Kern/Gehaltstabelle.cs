using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>Eine Entgelttabelle eines Kollektivvertrags: je Beschäftigtengruppe und Gehaltsstufe ein Wert und der Tag, ab dem
    /// er gilt. Der Wert ist Monatsgehalt oder Stundenlohn, je nach <see cref="Entgeltart"/>.</summary>
    public class Gehaltstabelle
    {
        /// <summary>
        /// Only Kopie replaces the list; everyone else changes it in place.
        /// </summary>
        public List<Gehaltszeile> Zeilen { get; private set; }

        /// <summary>Art des Entgelts der Tabelle. Die Vorlage setzt sie; von Hand eingegebene Tabellen sind Gehälter.</summary>
        public Entgeltart Art { get; set; }

        /// <summary>Wochen je Monat, um Stundenlöhne auf den Monat zu rechnen.</summary>
        public const decimal StandardMonatsfaktor = 4.33m;

        public decimal Monatsfaktor { get; set; }

        /// <summary>Quelle der eingebetteten Tabelle (Titel, URL, Abrufdatum), nur zur Anzeige. Bei einer von Hand eingegebenen
        /// Tabelle leer.</summary>
        public string Quelle { get; set; }

        public Gehaltstabelle()
        {
            Zeilen = new List<Gehaltszeile>();
            Art = Entgeltart.Monatsgehalt;
            Monatsfaktor = StandardMonatsfaktor;
            Quelle = string.Empty;
        }

        public bool Leer => Zeilen.Count == 0;

        /// <summary>Die in der Tabelle vorkommenden Beschäftigtengruppen, in der Reihenfolge der Tabelle.</summary>
        public IEnumerable<string> Gruppen()
        {
            // Empty group names are skipped. Duplicates that differ only in case collapse to their
            // first spelling.
            return Zeilen.Select(z => z.Gruppe).Where(g => g.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>Die Gehaltsstufen einer Beschäftigtengruppe, in der Reihenfolge der Tabelle.</summary>
        public IEnumerable<string> Stufen(string gruppe)
        {
            return Zeilen.Where(z => Gleich(z.Gruppe, gruppe)).Select(z => z.Stufe).Distinct(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>Die gültige Zeile einer Gruppe und Stufe am Stichtag: die mit dem jüngsten Gültigkeitsdatum am oder vor dem Stichtag.
        /// Gibt es keine, null.</summary>
        public Gehaltszeile Zeile(string gruppe, string stufe, DateTime stichtag)
        {
            // Group and grade are compared trimmed and case-insensitively, with null treated as
            // empty. If two rows share the same date, the one earlier in the list wins, because
            // OrderByDescending is stable.
            return Zeilen.Where(z => Gleich(z.Gruppe, gruppe) && Gleich(z.Stufe, stufe) && z.GueltigAb <= stichtag)
                .OrderByDescending(z => z.GueltigAb).FirstOrDefault();
        }

        /// <summary>Der vertragliche Monatswert einer Gruppe und Stufe am Stichtag: ein Monatsgehalt ist der Tabellenwert,
        /// ein Stundenlohn wird mit Wochenstunden und Monatsfaktor gerechnet. Null, wenn die Tabelle die Stufe nicht hat.</summary>
        public decimal? Monatswert(string gruppe, string stufe, DateTime stichtag, decimal wochenstunden)
        {
            Gehaltszeile zeile = Zeile(gruppe, stufe, stichtag);
            if (zeile == null)
            {
                return null;
            }

            // Hourly example: 12.50 × 38.5 hours × 4.33 = 2083.8125, which rounds to 2083.81;
            // Math.Round takes midpoints to even. A monthly salary ignores wochenstunden.
            return Art == Entgeltart.Stundenlohn
                ? Math.Round(zeile.Betrag * wochenstunden * Monatsfaktor, 2)
                : zeile.Betrag;
        }

        /// <summary>Übernimmt die Zeilen des jüngsten Gültigkeitsdatums mit dem neuen Datum, wenn dieses später liegt.</summary>
        public void ZeilenFuerNeuesDatum(DateTime ab)
        {
            if (Leer)
            {
                return;
            }

            DateTime juengstes = Zeilen.Max(z => z.GueltigAb);
            // Only a strictly later date copies rows. An equal or earlier date changes nothing, so
            // repeating the call adds no duplicates.
            if (juengstes >= ab)
            {
                return;
            }

            // ToList takes a snapshot first, because adding to Zeilen while enumerating it would
            // throw.
            foreach (Gehaltszeile zeile in Zeilen.Where(z => z.GueltigAb == juengstes).ToList())
            {
                var neu = zeile.Kopie();
                neu.GueltigAb = ab;
                Zeilen.Add(neu);
            }
        }

        /// <summary>Eine Kopie der Tabelle, deren Zeilen am Original nicht hängen.</summary>
        public Gehaltstabelle Kopie()
        {
            // MemberwiseClone carries over Art, Monatsfaktor and Quelle. The rows are copied one
            // by one, so editing the copy leaves the original untouched.
            var k = (Gehaltstabelle)MemberwiseClone();
            k.Zeilen = Zeilen.Select(z => z.Kopie()).ToList();
            return k;
        }

        private static bool Gleich(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        public override string ToString()
        {
            if (Leer)
            {
                return "keine Tabelle";
            }

            return string.Format(CultureInfo.CurrentCulture, "{0} Zeilen, jüngste gültig ab {1:dd.MM.yyyy}",
                Zeilen.Count, Zeilen.Max(z => z.GueltigAb));
        }
    }
}
