/*
 * Collects the ErsatzruheTag entries computed for one employee and month, together with notes,
 * explanations and related results. Fuege appends one entry per matched section, and
 * SortiereUndFasseZusammen then merges duplicates and orders by date. Summe, SummeVorlaeufig,
 * HatVorlaeufige and ErsatzruheVeraenderung are recomputed from Tage on every read, so they always
 * reflect the list as it currently stands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalraRio.Kern
{
    public class Ergebnis
    {
        public string Klient { get; set; }
        public string Mitarbeiter { get; set; }
        public string Personalnummer { get; set; }
        public DateTime Monat { get; set; }
        /// <summary>
        /// The private setter fixes the list instance; callers change only its contents.
        /// </summary>
        public List<ErsatzruheTag> Tage { get; private set; }
        public List<string> Hinweise { get; private set; }
        public List<Erklaerung> Erklaerungen { get; private set; }
        public List<Tagesruhe> Tagesruhen { get; private set; }
        public Zuschlagszeiten Zuschlag { get; set; }
        public List<Nichtleistung> Nichtleistungen { get; set; }
        public Arbeitszeitmodell Modell { get; set; }
        public AllInDeckung AllIn { get; set; }
        public Gegenprobe Gegenprobe { get; set; }
        public GleitzeitAbgleich GleitzeitAbgleich { get; set; }
        public decimal ErsatzruheVerbraucht { get; set; }

        public decimal SummeVorlaeufig => Tage.Where(t => t.Vorlaeufig).Sum(t => t.Stunden);

        /// <summary>
        /// Summe minus ErsatzruheVerbraucht, rounded to two places; for example Summe 7.50 and
        /// ErsatzruheVerbraucht 10 give -2.50.
        /// </summary>
        public decimal ErsatzruheVeraenderung => Math.Round(Summe - ErsatzruheVerbraucht, 2);

        /// <summary>
        /// The strings start empty and the lists and Zuschlag start as empty objects. Modell,
        /// AllIn, Gegenprobe and GleitzeitAbgleich stay null, and Monat keeps its default value
        /// until set.
        /// </summary>
        public Ergebnis()
        {
            Klient = string.Empty;
            Mitarbeiter = string.Empty;
            Personalnummer = string.Empty;
            Tage = new List<ErsatzruheTag>();
            Hinweise = new List<string>();
            Erklaerungen = new List<Erklaerung>();
            Tagesruhen = new List<Tagesruhe>();
            Zuschlag = new Zuschlagszeiten();
            Nichtleistungen = new List<Nichtleistung>();
        }

        public decimal Summe => Tage.Sum(t => t.Stunden);
        public bool HatVorlaeufige => Tage.Any(t => t.Vorlaeufig);
        /// <summary>
        /// The month name depends on the current culture of the calling thread.
        /// </summary>
        public string MonatText { get { return Monat.ToString("MMMM yyyy", CultureInfo.CurrentCulture); } }

        /// <summary>
        /// zeile.Von and zeile.Bis must both be set, because .Value throws otherwise. Hours come
        /// from the matched section, rounded to two places; the date is the line's, also for a
        /// section after midnight.
        /// </summary>
        internal void Fuege(Zeitzeile zeile, Zeitabschnitt treffer, Montagsbeginn montag)
        {
            // FensterBeginn lies Fensterlaenge before the week start, and Vorlaeufig copies
            // whether that week start was only assumed.
            var neu = new ErsatzruheTag
            {
                Datum = zeile.Datum.Date,
                Stunden = Math.Round((decimal)treffer.Dauer.TotalHours, 2),
                FensterBeginn = montag.Beginn - ErsatzruheRechner.Fensterlaenge,
                Wochenbeginn = montag.Beginn,
                Vorlaeufig = montag.Angenommen,
                Beschreibung = zeile.Beschreibung,
                GearbeitetVon = zeile.Von.Value,
                GearbeitetBis = zeile.Bis.Value
            };
            Tage.Add(neu);
        }

        internal void SortiereUndFasseZusammen()
        {
            // Entries with the same date, description and worked times collapse into the first
            // one, whose Stunden is overwritten with the group's rounded sum; for example 1.25 and
            // 0.75 become a single entry with 2.00. Groups summing to zero or less are dropped,
            // and OrderBy is stable, so entries on the same date keep their insertion order.
            var zusammengefasst = Tage
                .GroupBy(t => new { t.Datum, t.Beschreibung, t.GearbeitetVon, t.GearbeitetBis })
                .Select(g =>
                {
                    var erster = g.First();
                    erster.Stunden = Math.Round(g.Sum(t => t.Stunden), 2);
                    return erster;
                })
                .Where(t => t.Stunden > 0)
                .OrderBy(t => t.Datum)
                .ToList();
            // Refilling the existing list instead of assigning a new one keeps any reference to
            // Tage held elsewhere pointing at the merged entries.
            Tage.Clear();
            Tage.AddRange(zusammengefasst);
        }
    }
}
