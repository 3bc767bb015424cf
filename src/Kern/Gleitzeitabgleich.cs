/*
 * Checks booked flextime against the flextime account. GleitzeitAbgleich.Rechne compares, day by
 * day, the flextime hours booked in the time record with the account movement taken from the
 * surcharge calculation. It splits the difference into overtime, extra work, holiday work, used
 * compensatory rest and an unexplained remainder, each with a text reason.
 * GleitzeitUeberhang.Verteilen carries the flextime balance forward across All-In months and
 * removes the excess over the carry-over limit at each period end. Verteilen writes its results
 * straight into the AllInDeckung objects passed in and returns only messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>Abgleich des Gleitzeitsaldos gegen den Zeitnachweis: die im Zeitnachweis gebuchten Gleitzeitstunden werden je Tag mit
    /// der aus den Zeiten gerechneten Bewegung des Gleitzeitkontos verglichen, damit eine Abweichung mit ihrem Grund sichtbar wird.</summary>
    public class GleitzeitAbgleich
    {
        /// <summary>
        /// Holds only the days where the booked hours and the account movement differ, in date
        /// order.
        /// </summary>
        public List<Tag> Tage { get; private set; }

        /// <summary>
        /// Each total adds up the rounded daily values of every day in the record, not only the
        /// days listed in Tage.
        /// </summary>
        public decimal LautNachweis { get; set; }
        public decimal Konto { get; set; }
        public decimal Ueberstunden { get; set; }
        public decimal Mehrarbeit { get; set; }
        public decimal FeiertagBisSoll { get; set; }

        /// <summary>Die Überstunden an Feiertagen.</summary>
        public decimal FeiertagUeberstunden { get; set; }

        /// <summary>Die Stunden mit 50 Prozent Zuschlag an Feiertagen.</summary>
        public decimal FeiertagMit50 { get; set; }

        /// <summary>Die Stunden mit 100 Prozent Zuschlag an Feiertagen.</summary>
        public decimal FeiertagMit100 { get; set; }
        public decimal ErsatzruheVerbrauch { get; set; }
        public decimal Sonstiges { get; set; }

        /// <summary>Die Stunden mit 50 und mit 100 Prozent Zuschlag.</summary>
        public decimal Mit50 { get; set; }
        public decimal Mit100 { get; set; }

        public GleitzeitAbgleich()
        {
            Tage = new List<Tag>();
        }

        public class Tag
        {
            public DateTime Datum { get; set; }
            public decimal LautNachweis { get; set; }
            public decimal Konto { get; set; }
            public decimal Ueberstunden { get; set; }
            public decimal Mehrarbeit { get; set; }
            public decimal FeiertagBisSoll { get; set; }
            public decimal ErsatzruheVerbrauch { get; set; }
            public decimal Mit50 { get; set; }
            public decimal Mit100 { get; set; }
            public decimal Sonstiges { get; set; }
            public string Grund { get; set; }
        }

        /// <summary>Rechnet je Nachweistag die Bewegung des Gleitzeitkontos aus den Zuschlagszeiten und stellt sie den gebuchten
        /// Stunden gegenüber. Das Arbeitszeitmodell eines Tages liefert <paramref name="modellAm"/>. In <see cref="Tage"/> kommen nur
        /// die Tage mit einer Abweichung.</summary>
        public static GleitzeitAbgleich Rechne(Monatsdaten daten, Zuschlagszeiten zeiten, Func<DateTime, Arbeitszeitmodell> modellAm)
        {
            var ergebnis = new GleitzeitAbgleich();
            CultureInfo kultur = CultureInfo.CurrentCulture;
            // Grouping by Date merges several record lines on the same calendar day into one
            // comparison. Sorting by date keeps Tage in chronological order.
            foreach (IGrouping<DateTime, Zeitzeile> gruppe in daten.Zeilen.GroupBy(z => z.Datum.Date).OrderBy(g => g.Key))
            {
                DateTime datum = gruppe.Key;
                // modellAm is called once per day, and its result is dereferenced without a null
                // check.
                Arbeitszeitmodell modell = modellAm(datum);
                // Without a matching surcharge day, account movement, overtime and extra work are
                // zero, so the whole booking except time off and compensatory rest ends up in
                // Sonstiges.
                Zuschlagstag tag = zeiten.Tage.FirstOrDefault(t => t.Datum.Date == datum);

                decimal lautNachweis = gruppe.Sum(z => z.GleitzeitStunden);
                // Under a flextime model, negative flextime bookings on non-working days that are
                // not compensatory rest count as account movement. For example, a day off booked
                // as -7.7 gives konto -7.7, which equals the booked value, so no difference is
                // shown.
                decimal frei = modell.MitGleitzeit
                    ? gruppe.Where(z => !z.IstArbeitstag && !z.IstErsatzruheVerbrauch && z.GleitzeitStunden < 0).Sum(z => z.GleitzeitStunden)
                    : 0m;
                decimal konto = (tag == null ? 0m : tag.Gleitzeit) + frei;

                // Compensatory-rest bookings are not part of konto; they are reported as their own
                // component.
                decimal ersatzruhe = gruppe.Where(z => z.IstErsatzruheVerbrauch).Sum(z => z.GleitzeitStunden);
                decimal ueberstunden = tag == null ? 0m : tag.Ueberstunden;
                decimal mehrarbeit = tag == null ? 0m : tag.Mehrarbeit;

                // An einem Feiertag zählt die Arbeit, die weder Gleitzeit noch Überstunde noch Mehrarbeit ist, bis zur Sollzeit
                // als Feiertagsarbeit.
                decimal feiertagBisSoll = 0m;
                if (tag != null && Feiertage.IstFeiertag(datum))
                {
                    // For example, 10 hours worked with 0 flextime, 2 overtime and 0 extra work
                    // leave 8 holiday hours up to the target time. Max keeps the value from going
                    // negative.
                    feiertagBisSoll = Math.Max(0m, tag.Gearbeitet - tag.Gleitzeit - ueberstunden - mehrarbeit);
                }

                var eintrag = new Tag
                {
                    Datum = datum,
                    LautNachweis = Runde(lautNachweis),
                    Konto = Runde(konto),
                    Ueberstunden = Runde(ueberstunden),
                    Mehrarbeit = Runde(mehrarbeit),
                    FeiertagBisSoll = Runde(feiertagBisSoll),
                    ErsatzruheVerbrauch = Runde(ersatzruhe),
                    Mit50 = tag == null ? 0m : Runde(tag.Absatz1Mit50 + tag.Absatz2Mit50),
                    Mit100 = tag == null ? 0m : Runde(tag.Absatz1Mit100 + tag.Absatz2Mit100)
                };
                // The remainder is computed from the already rounded components. This makes the
                // components plus Sonstiges add up exactly to LautNachweis. For example, booked 3,
                // konto 1 and overtime 1 leave Sonstiges 1.
                eintrag.Sonstiges = Runde(eintrag.LautNachweis - eintrag.Konto - eintrag.Ueberstunden - eintrag.Mehrarbeit
                    - eintrag.FeiertagBisSoll - eintrag.ErsatzruheVerbrauch);
                eintrag.Grund = Grund(eintrag, tag, modell, kultur);

                ergebnis.LautNachweis += eintrag.LautNachweis;
                ergebnis.Konto += eintrag.Konto;
                ergebnis.Ueberstunden += eintrag.Ueberstunden;
                ergebnis.Mehrarbeit += eintrag.Mehrarbeit;
                ergebnis.FeiertagBisSoll += eintrag.FeiertagBisSoll;
                ergebnis.Sonstiges += eintrag.Sonstiges;
                ergebnis.ErsatzruheVerbrauch += eintrag.ErsatzruheVerbrauch;
                ergebnis.Mit50 += eintrag.Mit50;
                ergebnis.Mit100 += eintrag.Mit100;
                // The holiday check does not depend on a surcharge day. On a holiday without one,
                // the holiday totals gain zeros.
                if (Feiertage.IstFeiertag(datum))
                {
                    ergebnis.FeiertagUeberstunden += eintrag.Ueberstunden;
                    ergebnis.FeiertagMit50 += eintrag.Mit50;
                    ergebnis.FeiertagMit100 += eintrag.Mit100;
                }

                // A day counts as different only when the rounded booked value and the rounded
                // account movement are unequal. Days that match still count toward the totals.
                if (eintrag.LautNachweis != eintrag.Konto)
                {
                    ergebnis.Tage.Add(eintrag);
                }
            }

            return ergebnis;
        }

        /// <summary>
        /// The else-if chain picks at most one main reason, in priority order. The checks after it
        /// can each add a further reason. Reasons are joined with line breaks, and the result is an
        /// empty string when none apply.
        /// </summary>
        private static string Grund(Tag eintrag, Zuschlagstag tag, Arbeitszeitmodell modell, CultureInfo kultur)
        {
            var gruende = new List<string>();
            DateTime datum = eintrag.Datum;

            if (eintrag.FeiertagBisSoll > 0m)
            {
                string name = tag != null && !string.IsNullOrEmpty(tag.Feiertagsname) ? tag.Feiertagsname : "Feiertag";
                gruende.Add(string.Format(kultur, "{0}: bis zur Sollzeit Feiertagsarbeitsentgelt, darüber Überstunde", name));
            }
            else if (tag != null && tag.FeiertagWieSonntag && eintrag.Ueberstunden > 0m)
            {
                string name = !string.IsNullOrEmpty(tag.Feiertagsname) ? tag.Feiertagsname : "Feiertag";
                gruende.Add(string.Format(kultur, "{0}: wie ein Sonntag, jede Stunde ist Überstunde", name));
            }
            else if (!modell.MitGleitzeit && (eintrag.Ueberstunden > 0m || eintrag.Mehrarbeit > 0m))
            {
                // This branch is reached only when no holiday rule applied, and it covers both
                // overtime and extra work when there is no flextime model.
                gruende.Add("keine Gleitzeitvereinbarung: Zeit über der Normalarbeitszeit");
            }
            else if (datum.DayOfWeek == DayOfWeek.Sunday && eintrag.Ueberstunden > 0m)
            {
                gruende.Add("Sonntag: nie im Gleitzeitrahmen, jede Stunde ist Überstunde");
            }
            else if (datum.DayOfWeek == DayOfWeek.Saturday && eintrag.Ueberstunden > 0m && tag != null && tag.AusserhalbRahmen > 0m)
            {
                // The wording depends on whether Saturday lies within the model's flextime frame
                // at all or only up to SamstagBis.
                gruende.Add(modell.SamstagImRahmen
                    ? string.Format(kultur, "Samstag: Arbeit nach {0:hh\\:mm} Uhr liegt außerhalb des Gleitzeitrahmens", modell.SamstagBis)
                    : "Samstag: liegt nicht im Gleitzeitrahmen");
            }
            else if (eintrag.Ueberstunden > 0m && tag != null && tag.UeberDerGrenze > 0m)
            {
                gruende.Add(string.Format(kultur, "über der Tagesgrenze von {0:0.00} Std.", tag.Grenze));
            }
            else if (eintrag.Ueberstunden > 0m)
            {
                gruende.Add("außerhalb des Gleitzeitrahmens");
            }

            // Extra work gets its own reason only under flextime; without flextime it is already
            // covered by the main reason above.
            if (eintrag.Mehrarbeit > 0m && modell.MitGleitzeit)
            {
                gruende.Add("Mehrarbeit nach dem Kollektivvertrag");
            }
            if (eintrag.ErsatzruheVerbrauch != 0m)
            {
                gruende.Add("Ersatzruhe verbraucht: mindert das Ersatzruhe-Guthaben");
            }
            if (eintrag.Sonstiges != 0m)
            {
                // Any remainder not explained by the named components is flagged for a manual
                // check.
                gruende.Add("im Zeitnachweis anders gebucht, bitte prüfen");
            }

            return string.Join("\n", gruende);
        }

        private static decimal Runde(decimal wert)
        {
            return Math.Round(wert, 2);
        }
    }

    /// <summary>Schreibt den Gleitzeitstand über die All-In-Monate fort und weist am Ende einer Gleitzeitperiode den Überhang über
    /// der Übertragungsgrenze aus.</summary>
    public static class GleitzeitUeberhang
    {
        /// <summary>Ob der Monat das Ende einer Gleitzeitperiode ist.</summary>
        public static bool IstPeriodenende(DateTime monat, Gleitzeitperiode periode)
        {
            // Monat ends a period every month, and Quartal ends one in months 3, 6, 9 and 12.
            // Every other value ends a period only in December; for example, March with Quartal
            // gives 3 % 3 == 0, so true.
            switch (periode)
            {
                case Gleitzeitperiode.Monat:
                    return true;
                case Gleitzeitperiode.Quartal:
                    return monat.Month % 3 == 0;
                default:
                    return monat.Month == 12;
            }
        }

        /// <summary>Verteilt den Gleitzeitüberhang einer Akte auf die All-In-Monate, ausgehend vom Anfangsstand der Akte
        /// (<see cref="Mitarbeiterakte.GleitzeitAnfang"/>). Ohne Anfangsstand bleibt der Überhang offen und wird gemeldet; fehlt
        /// der Nachweis eines Monats, endet die Fortschreibung dort.</summary>
        public static List<string> Verteilen(Mitarbeiterakte akte, IList<AllInDeckung> monate)
        {
            var meldungen = new List<string>();
            CultureInfo kultur = CultureInfo.CurrentCulture;

            // Null entries are dropped and months sorted. The dictionary built later throws on
            // duplicate months, and lookups only match Monat values that fall on the first of a
            // month at midnight.
            var angemeldet = monate.Where(m => m != null).OrderBy(m => m.Monat).ToList();
            foreach (AllInDeckung monat in angemeldet)
            {
                // Results are cleared before any early return, so values from an earlier run never
                // remain.
                monat.StundenGleitzeitUeberhang = 0m;
                monat.GleitzeitStand = null;
            }

            // When no month has a flextime model with a positive carry-over limit, there is
            // nothing to compute and no message.
            if (angemeldet.Where(m => m.Modell != null && m.Modell.MitGleitzeit && m.Modell.Uebertragungsgrenze > 0m).ToList().Count == 0)
            {
                return meldungen;
            }

            if (akte == null || !akte.GleitzeitAnfangAm.HasValue)
            {
                meldungen.Add("All-In mit Gleitzeit: Der Gleitzeit-Anfangsstand fehlt. Trag ihn unter „Monatsangaben …“ ein, dann rechnet das Programm den Überhang über der Übertragungsgrenze am Ende der Gleitzeitperiode.");
                return meldungen;
            }

            // The start is moved to the first of its month so it matches the keys of the month
            // loop. The count check above guarantees that Last() has an element.
            var anfang = new DateTime(akte.GleitzeitAnfangAm.Value.Year, akte.GleitzeitAnfangAm.Value.Month, 1);
            var je = angemeldet.ToDictionary(m => m.Monat);
            decimal stand = akte.GleitzeitAnfang;
            DateTime ende = angemeldet.Last().Monat;
            bool lueckenlos = true;
            for (DateTime monat = anfang; monat <= ende; monat = monat.AddMonths(1))
            {
                AllInDeckung datensatz;
                if (!je.TryGetValue(monat, out datensatz))
                {
                    // A gap is reported only once, for the first missing month, and only if later
                    // months exist. Every month after it is skipped and keeps GleitzeitStand null.
                    if (lueckenlos && angemeldet.Any(x => x.Monat > monat))
                    {
                        meldungen.Add(string.Format(kultur,
                            "All-In mit Gleitzeit: Der Zeitnachweis für {0:MMMM yyyy} fehlt. Ab da ist der Gleitzeitstand unbekannt, ein Überhang wird nicht gerechnet.", monat));
                    }

                    lueckenlos = false;
                    continue;
                }

                if (!lueckenlos)
                {
                    continue;
                }

                // The balance carries over from month to month. For example, a start of 10 plus a
                // movement of 30 with a limit of 20 at a period end gives a balance of 40 and an
                // excess of 20, and 20 carries on. A balance of 15 gives an excess of 0.
                stand += datensatz.GleitzeitBewegung;
                datensatz.GleitzeitStand = Math.Round(stand, 2);
                Arbeitszeitmodell modell = datensatz.Modell;
                if (modell != null && modell.MitGleitzeit && modell.Uebertragungsgrenze > 0m && IstPeriodenende(monat, modell.Gleitzeitperiode))
                {
                    decimal ueber = Math.Max(0m, stand - modell.Uebertragungsgrenze);
                    datensatz.StundenGleitzeitUeberhang = Math.Round(ueber, 2);
                    // The unrounded excess is subtracted, so the carried balance equals the limit
                    // exactly.
                    stand -= ueber;
                }
            }

            // Months before the start balance are never visited and keep a null balance; this
            // message explains why.
            if (angemeldet.First().Monat < anfang)
            {
                meldungen.Add(string.Format(kultur,
                    "All-In mit Gleitzeit: Der Gleitzeit-Anfangsstand gilt ab {0:dd.MM.yyyy}. Für frühere Monate wird kein Überhang gerechnet.", anfang));
            }

            return meldungen;
        }
    }
}
