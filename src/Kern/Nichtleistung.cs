using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>
    /// Eine zusammenhängende Nichtleistung im Zeitnachweis, also etwa Urlaub, Krankheit,
    /// Gleitzeitausgleich oder ein Feiertag.
    /// Aufeinanderfolgende Tage derselben Art werden zu einem Zeitraum zusammengefasst.
    /// </summary>
    public class Nichtleistung
    {
        /// <summary>
        /// Die Art, zum Beispiel "Urlaub" oder "Krankenstand", so wie sie im Zeitnachweis steht.
        /// </summary>
        public string Art { get; set; }

        /// <summary>
        /// Der Name des Feiertages, sonst leer.
        /// </summary>
        public string Zusatz { get; set; }

        /// <summary>
        /// Was gedruckt wird: die Art, bei einem Feiertag samt Name.
        /// </summary>
        public string Bezeichnung
        {
            get { return string.IsNullOrEmpty(Zusatz) ? Art : Art + ", " + Zusatz; }
        }

        public DateTime Von { get; set; }

        public DateTime Bis { get; set; }

        public int Tage { get; set; }

        public decimal Stunden { get; set; }

        public Nichtleistung()
        {
            Art = string.Empty;
        }

        /// <summary>
        /// Returns an empty list for null data. Absence rows are merged per type first, then public
        /// holidays are added, and the whole list is sorted by start.
        /// </summary>
        public static List<Nichtleistung> Ermittle(Monatsdaten daten)
        {
            List<Nichtleistung> ergebnis = new List<Nichtleistung>();
            if (daten == null)
            {
                return ergebnis;
            }

            // Sorting by date and then description keeps rows of one day together, so consecutive
            // days of the same type can be merged in one pass.
            IEnumerable<Zeitzeile> nichtleistungen =
                from z in daten.Zeilen
                where IstNichtleistung(z)
                orderby z.Datum, z.Beschreibung
                select z;

            foreach (Zeitzeile zeile in nichtleistungen)
            {
                string art = zeile.Beschreibung.Trim();
                // Absence hours count when they are given; otherwise the target hours of the day
                // are used.
                decimal stunden = zeile.AbwesenheitStunden > 0 ? zeile.AbwesenheitStunden : zeile.SollStunden;
                DateTime datum = zeile.Datum.Date;

                Nichtleistung letzte = ergebnis.LastOrDefault(n => string.Equals(n.Art, art, StringComparison.CurrentCultureIgnoreCase));
                // A period is extended only if it is the most recently added entry. Another type
                // in between starts a new period. Example: Urlaub Mon, Krankenstand Tue, Urlaub
                // Wed gives three entries.
                if (letzte != null && (letzte.Bis == datum || letzte.Bis.AddDays(1) == datum) && letzte == ergebnis.Last())
                {
                    // A second row for the same day adds its hours but not another day. Example:
                    // two Urlaub rows on Monday give Tage 1 with both rows' hours.
                    if (letzte.Bis != datum)
                    {
                        letzte.Tage++;
                    }
                    letzte.Bis = datum;
                    letzte.Stunden += stunden;
                }
                else
                {
                    ergebnis.Add(new Nichtleistung()
                    {
                        Art = art,
                        Von = datum,
                        Bis = datum,
                        Tage = 1,
                        Stunden = stunden
                    });
                }
            }

            // Holiday periods are appended at the end, so the final sort puts them back in date
            // order.
            FeiertageErgaenzen(daten, ergebnis);

            return ergebnis.OrderBy(n => n.Von).ThenBy(n => n.Art).ToList();
        }

        /// <summary>
        /// Ergänzt die Feiertage des Monats, an denen keine Abwesenheit mit Stunden
        /// eingetragen ist und für die eine Sollzeit besteht.
        /// Aufeinanderfolgende Feiertage werden zusammengefasst.
        /// </summary>
        private static void FeiertageErgaenzen(Monatsdaten daten, List<Nichtleistung> liste)
        {
            Nichtleistung letzte = null;

            // Several rows can share a date, so rows are grouped per day.
            foreach (var gruppe in daten.Zeilen.GroupBy(z => z.Datum.Date)
                                               .Where(g => Feiertage.IstFeiertag(g.Key))
                                               .OrderBy(g => g.Key))
            {
                // A day off with absence hours was already counted by IstNichtleistung. Skipping
                // it here avoids counting the day twice.
                if (gruppe.Any(z => !z.IstArbeitstag && z.AbwesenheitStunden > 0))
                {
                    continue;
                }

                // The maximum rather than the sum, so duplicate rows for one day do not multiply
                // the hours.
                decimal stunden = gruppe.Max(z => z.SollStunden);
                if (stunden <= 0)
                {
                    continue;
                }

                string name = Feiertage.NameOderNull(gruppe.Key);

                // Only directly adjacent holidays merge. Their names are joined with ", ".
                if (letzte != null && letzte.Bis.AddDays(1) == gruppe.Key)
                {
                    letzte.Bis = gruppe.Key;
                    letzte.Tage++;
                    letzte.Stunden += stunden;
                    letzte.Zusatz = letzte.Zusatz + ", " + name;
                    continue;
                }

                letzte = new Nichtleistung()
                {
                    Art = "Feiertag",
                    Zusatz = name,
                    Von = gruppe.Key,
                    Bis = gruppe.Key,
                    Tage = 1,
                    Stunden = stunden
                };
                liste.Add(letzte);
            }
        }

        /// <summary>
        /// Eine Nichtleistung ist ein Tag ohne Arbeit mit einer Bezeichnung und mit
        /// Abwesenheits- oder Sollstunden. Ein Feiertag ohne Abwesenheitsstunden zählt
        /// hier nicht, er wird über die Feiertage ergänzt.
        /// </summary>
        private static bool IstNichtleistung(Zeitzeile zeile)
        {
            if (zeile.IstArbeitstag)
            {
                return false;
            }

            string art = (zeile.Beschreibung ?? string.Empty).Trim();
            // A lone "-" counts as an empty description.
            if (art.Length == 0 || art == "-")
            {
                return false;
            }

            // Holidays without absence hours are left to FeiertageErgaenzen, which adds them with
            // their name.
            if (Feiertage.IstFeiertag(zeile.Datum) && zeile.AbwesenheitStunden <= 0)
            {
                return false;
            }

            return zeile.AbwesenheitStunden > 0 || zeile.SollStunden > 0;
        }
    }
}
