using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>
    /// Stimmt das Monat aus den Tagen? Das Soll wird mit Arbeit bis zum Soll, Abwesenheit,
    /// freien Feiertagen und Gleitzeitabbau abgeglichen, die Arbeit mit Normalarbeit, Gleitzeit,
    /// Mehrarbeit und Überstunden.
    /// </summary>
    public class Gegenprobe
    {
        public decimal SollMonat { get; set; }
        public decimal ArbeitBisSoll { get; set; }
        public decimal Abwesenheit { get; set; }
        public decimal FeiertageFrei { get; set; }

        /// <summary>
        /// Abbau von Gleitzeitguthaben ist Soll und keine Arbeit.
        /// </summary>
        public decimal AusGleitzeit { get; set; }

        public decimal SollOffen
        {
            // This is the target not covered by work, absence, free holidays or flexitime
            // withdrawal. Example: Soll 160, work 140, absence 16, holidays 4 gives 0.
            get { return Math.Round(SollMonat - ArbeitBisSoll - Abwesenheit - FeiertageFrei - AusGleitzeit, 2); }
        }

        /// <summary>
        /// Tage mit Soll, aber ohne Arbeit, ohne Abwesenheit und ohne Feiertag.
        /// Meist ist dann der Nachweis lückenhaft.
        /// </summary>
        public List<DateTime> TageOhneBuchung { get; private set; }

        public List<DateTime> TageUnterSoll { get; private set; }

        public decimal Gearbeitet { get; set; }
        public decimal GearbeitetLautNachweis { get; set; }
        public decimal Gleitzeit { get; set; }
        public decimal Mehrarbeit { get; set; }
        public decimal Ueberstunden { get; set; }

        public decimal ArbeitOffen
        {
            // This is the work not explained by target work, flexitime credit, Mehrarbeit or
            // Überstunden, and it is zero when everything balances.
            get { return Math.Round(Gearbeitet - ArbeitBisSoll - Gleitzeit - Mehrarbeit - Ueberstunden, 2); }
        }

        public decimal AbweichungNachweis
        {
            // Compares the calculator's work hours with the hours taken from the record.
            get { return Math.Round(Gearbeitet - GearbeitetLautNachweis, 2); }
        }

        public Gegenprobe()
        {
            TageOhneBuchung = new List<DateTime>();
            TageUnterSoll = new List<DateTime>();
        }

        public static Gegenprobe Rechne(Monatsdaten daten, Zuschlagszeiten zeiten)
        {
            var ergebnis = new Gegenprobe();
            // Null input yields an empty result, with all sums at zero.
            if (daten == null || zeiten == null)
                return ergebnis;

            // ToDictionary throws on duplicate dates, so zeiten.Tage may hold at most one entry
            // per date.
            var zuschlaege = zeiten.Tage.ToDictionary(t => t.Datum.Date);

            foreach (var tag in daten.Zeilen.GroupBy(z => z.Datum.Date).OrderBy(g => g.Key))
            {
                // With several lines on one date, the target counts once at its largest value.
                // Absence hours from non-work lines add up.
                var soll = tag.Max(z => z.SollStunden);
                var abwesend = tag.Where(z => !z.IstArbeitstag).Sum(z => z.AbwesenheitStunden);
                ergebnis.SollMonat += soll;
                ergebnis.Abwesenheit += abwesend;

                Zuschlagstag zuschlag;
                if (zuschlaege.TryGetValue(tag.Key, out zuschlag))
                {
                    // A holiday treated like Sunday puts the target not covered by absence into
                    // FeiertageFrei. Its work does not count toward ArbeitBisSoll, and the day is
                    // never flagged as under target.
                    if (zuschlag.FeiertagWieSonntag)
                    {
                        ergebnis.FeiertageFrei += Math.Max(0m, soll - abwesend);
                        continue;
                    }

                    // Work counts toward the target only up to the target. Negative Gleitzeit is a
                    // withdrawal from the balance and also covers the target.
                    var normal = Math.Min(soll, zuschlag.Gearbeitet);
                    var gleitzeitAbbau = zuschlag.Gleitzeit < 0 ? -zuschlag.Gleitzeit : 0m;
                    ergebnis.ArbeitBisSoll += normal;
                    ergebnis.AusGleitzeit += gleitzeitAbbau;

                    // Example: Soll 8, worked 5, no absence, Gleitzeit -2 gives 7, which is below
                    // 8, so the day is flagged.
                    if (normal + abwesend + gleitzeitAbbau < soll)
                    {
                        ergebnis.TageUnterSoll.Add(tag.Key);
                    }
                }
                else if (soll > 0 && abwesend <= 0)
                {
                    // Kein Tag im Zuschlagsrechner. Einen leer gemeldeten Feiertag als freien Feiertag zählen.
                    if (Feiertage.IstFeiertag(tag.Key))
                    {
                        ergebnis.FeiertageFrei += soll;
                    }
                    else
                    {
                        ergebnis.TageOhneBuchung.Add(tag.Key);
                    }
                }
            }

            ergebnis.Gearbeitet = zeiten.Tage.Sum(t => t.Gearbeitet);
            // For each work line, net presence is used if positive; otherwise the reported hours
            // minus the break.
            ergebnis.GearbeitetLautNachweis = daten.Zeilen.Where(z => z.IstArbeitstag).Sum(z =>
                z.NettoAnwesenheit > 0 ? z.NettoAnwesenheit : z.StundenLautNachweis - z.PauseStunden);
            ergebnis.Gleitzeit = zeiten.Tage.Where(t => t.Gleitzeit > 0).Sum(t => t.Gleitzeit);
            // Part-time extra hours join Mehrarbeit only when they are not flagged
            // TeilzeitAusGleitzeit.
            ergebnis.Mehrarbeit = zeiten.Mehrarbeit
                + zeiten.Tage.Where(t => !t.TeilzeitAusGleitzeit).Sum(t => t.TeilzeitMehrarbeit);
            ergebnis.Ueberstunden = zeiten.Ueberstunden;

            // Target-side sums are rounded once at the end, not per day. Work-side sums are
            // rounded in the derived properties.
            ergebnis.SollMonat = Math.Round(ergebnis.SollMonat, 2);
            ergebnis.ArbeitBisSoll = Math.Round(ergebnis.ArbeitBisSoll, 2);
            ergebnis.Abwesenheit = Math.Round(ergebnis.Abwesenheit, 2);
            ergebnis.FeiertageFrei = Math.Round(ergebnis.FeiertageFrei, 2);
            ergebnis.AusGleitzeit = Math.Round(ergebnis.AusGleitzeit, 2);
            return ergebnis;
        }
    }
}
