/*
 * Computes, for one month of time records, the replacement rest owed for work in the weekly rest
 * period, and gathers further monthly evaluations into one Ergebnis. Rechne first lists the start
 * of each working week (Montage). It then clips every work section of every working line to the 36
 * hours before each week start and records the overlaps. From those recorded hours it builds the
 * weekend explanations, and it hands the same data and per-day model lookup to the rest, overtime,
 * cross-check, flexitime, absence and hint calculators. The two shorter overloads only wrap a
 * fixed model into a per-day lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>
    /// Errechnet die Ersatzruhe nach § 6 Abs 1 ARG. Nur Arbeit in der wöchentlichen Ruhezeit,
    /// die in den 36 Stunden vor dem Beginn der folgenden Arbeitswoche liegt, ergibt Ersatzruhe.
    /// </summary>
    public class ErsatzruheRechner
    {
        /// <summary>
        /// Die 36 Stunden vor dem Beginn der Arbeitswoche.
        /// </summary>
        public static readonly TimeSpan Fensterlaenge = TimeSpan.FromHours(36);

        /// <summary>
        /// Uses one default Arbeitszeitmodell for every day of the month.
        /// </summary>
        public Ergebnis Rechne(Monatsdaten daten)
        {
            return Rechne(daten, new Arbeitszeitmodell());
        }

        public Ergebnis Rechne(Monatsdaten daten, Arbeitszeitmodell modell)
        {
            // A null model falls back to a default one; the lookup returns this same instance for
            // every day.
            var feste = modell ?? new Arbeitszeitmodell();
            return Rechne(daten, tag => feste);
        }

        public Ergebnis Rechne(Monatsdaten daten, Func<DateTime, Arbeitszeitmodell> modellAm)
        {
            if (daten == null)
                throw new ArgumentNullException("daten");
            // A null lookup is replaced by one that returns a single default model, so the rest of
            // the method can call modellAm without checks.
            if (modellAm == null)
            {
                var vorgabe = new Arbeitszeitmodell();
                modellAm = tag => vorgabe;
            }

            // Runs before any other step reads daten, with the same per-day lookup, so every later
            // calculation works on the data as it leaves this call.
            Handeingabe.SollErgaenzen(daten, modellAm);
            // The first day's model drives the explanations and is stored as ergebnis.Modell; the
            // All-In check below uses the last day's model instead.
            var modell = modellAm(daten.ErsterTag);

            var ergebnis = new Ergebnis();
            ergebnis.Mitarbeiter = daten.Mitarbeiter;
            ergebnis.Personalnummer = daten.Personalnummer;
            ergebnis.Klient = daten.Klient;
            ergebnis.Monat = daten.Monat;

            // Materialised once because it is walked here and passed again to Erklaerungen;
            // Montage returns it ordered by start time.
            var wochenbeginne = Montage(daten).ToList();

            foreach (var montag in wochenbeginne)
            {
                // Example: a week starting Monday 07:00 gives a window from Saturday 19:00 to
                // Monday 07:00.
                var fenster = new Zeitabschnitt(montag.Beginn - Fensterlaenge, montag.Beginn);

                foreach (var zeile in daten.Zeilen.Where(z => z.IstArbeitstag))
                    foreach (var abschnitt in zeile.Arbeitsabschnitte())
                    {
                        // Only the part of the section inside the window is added; a null result
                        // is skipped.
                        var anteil = abschnitt.Schnitt(fenster);
                        if (anteil != null)
                            ergebnis.Fuege(zeile, anteil, montag);
                    }
            }

            // Runs before the explanations, which sum the hours in ergebnis.Tage per line.
            ergebnis.SortiereUndFasseZusammen();

            // Feiertagsarbeit wird als Hinweis ausgewiesen; sie ist nach § 9 ARG zu entgelten.
            ergebnis.Hinweise.AddRange(Feiertagshinweise(daten));

            // Gets the same week starts and the recorded Tage, so each explanation's figures match
            // the overlaps computed above.
            ergebnis.Erklaerungen.AddRange(Erklaerungen(daten, ergebnis, wochenbeginne, modell));

            ergebnis.Tagesruhen.AddRange(new TagesruheRechner().Pruefe(daten, modellAm));

            // The surcharge result is computed once here and reused by the All-In, cross-check and
            // flexitime steps below, so it must be set before them.
            ergebnis.Zuschlag = new ZuschlagsRechner().Rechne(daten, modellAm);
            ergebnis.Modell = modell;
            ergebnis.AllIn = AllInDeckung.Pruefe(
                modellAm(daten.LetzterTag), ergebnis.Zuschlag, daten.ErsterTag);
            ergebnis.Gegenprobe = Gegenprobe.Rechne(daten, ergebnis.Zuschlag);
            ergebnis.GleitzeitAbgleich = GleitzeitAbgleich.Rechne(daten, ergebnis.Zuschlag, modellAm);
            ergebnis.Nichtleistungen = Nichtleistung.Ermittle(daten);
            // Consumed replacement rest is the sum of hours of each non-performance entry whose
            // Art contains "Ersatzruhe" in any letter case, rounded to two decimals; for example,
            // 3.5 and 4 hours give 7.50.
            ergebnis.ErsatzruheVerbraucht = Math.Round(
                ergebnis.Nichtleistungen
                    .Where(n => n.Art.IndexOf("Ersatzruhe", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    .Sum(n => n.Stunden), 2);

            // Added last because these hints receive the fully filled result.
            ergebnis.Hinweise.AddRange(Modellhinweise.Fuer(daten, ergebnis, modellAm));

            return ergebnis;
        }

        /// <summary>
        /// Beschreibt für jeden Tag, an dem am Wochenende gearbeitet wurde, was die Regel im konkreten
        /// Fall bedeutet. Fehlt der Folgemonat noch, wird mit dem üblichen Arbeitsbeginn gerechnet
        /// und das offen gelegt.
        /// </summary>
        private static IEnumerable<Erklaerung> Erklaerungen(
            Monatsdaten daten, Ergebnis ergebnis, List<Montagsbeginn> wochenbeginne, Arbeitszeitmodell modell)
        {
            var kultur = System.Globalization.CultureInfo.CurrentCulture;

            // Only working lines dated Saturday or Sunday, in date order and by start time within
            // a day, so the printed texts follow the calendar.
            foreach (var zeile in daten.Zeilen
                .Where(z => z.IstArbeitstag && IstWochenende(z.Datum))
                .OrderBy(z => z.Datum)
                .ThenBy(z => z.Von))
            {
                var abschnitte = zeile.Arbeitsabschnitte();
                // A line without work sections yields no explanation.
                if (abschnitte.Count == 0)
                    continue;

                var arbeitsbeginn = abschnitte.First().Beginn;
                var arbeitsende = abschnitte.Last().Ende;

                // The work belongs to the earliest week start at or after the end of the work; if
                // there is none, the line is skipped.
                var wochenbeginn = wochenbeginne
                    .Where(m => m.Beginn >= arbeitsende)
                    .OrderBy(m => m.Beginn)
                    .FirstOrDefault();
                if (wochenbeginn == null)
                    continue;

                var gearbeitet = Math.Round((decimal)abschnitte.Sum(a => a.Dauer.TotalHours), 2);
                // Recognised hours are not recomputed but summed from the overlaps already
                // recorded in ergebnis.Tage for this date and these exact from/to times, so text
                // and totals agree.
                var anerkannt = Math.Round(ergebnis.Tage
                    .Where(t => t.Datum == zeile.Datum.Date && t.GearbeitetVon == zeile.Von.Value
                             && t.GearbeitetBis == zeile.Bis.Value)
                    .Sum(t => t.Stunden), 2);
                var fensterBeginn = wochenbeginn.Beginn - Fensterlaenge;

                var erklaerung = new Erklaerung
                {
                    Datum = zeile.Datum.Date,
                    Beschreibung = zeile.Beschreibung,
                    Gearbeitet = gearbeitet,
                    Anerkannt = anerkannt,
                    FensterBeginn = fensterBeginn,
                    Wochenbeginn = wochenbeginn.Beginn,
                    Vorlaeufig = wochenbeginn.Angenommen
                };

                var absatz1 = string.Format(kultur,
                    "{0:dddd, dd.MM.yyyy}, {1}, {2:0.00} Std. Arbeit in der wöchentlichen Ruhezeit. ",
                    zeile.Datum, Beschreibungstext(zeile), gearbeitet);
                var absatz2 = string.Format(kultur,
                    "Die nächste Arbeitswoche beginnt am {0:dddd, dd.MM.yyyy} um {0:HH:mm}. "
                    + "Ersatzruhe gebührt nur für Arbeit in den 36 Stunden davor, also ab {1:dddd, dd.MM.yyyy} {1:HH:mm}. ",
                    wochenbeginn.Beginn, fensterBeginn);

                string absatz3;
                // The case depends on the recognised hours, assuming a Monday 07:00 start.
                // Saturday 08:00–16:00 gives 0, because the window opens Saturday 19:00, so the
                // first text applies. Saturday 17:00–21:00 gives 2.00 of 4.00, so the second text
                // applies and names 17:00 to 19:00 as outside. Sunday 10:00–14:00 gives 4.00 of
                // 4.00, so the third text applies.
                if (anerkannt <= 0)
                    absatz3 = string.Format(kultur,
                        "Die Arbeit endete am {0:dd.MM.yyyy} um {0:HH:mm} und liegt zur Gänze davor. "
                        + "Dafür entsteht nach § 6 Abs 1 letzter Satz ARG kein Anspruch auf Ersatzruhe.",
                        arbeitsende);
                else if (anerkannt < gearbeitet)
                    absatz3 = string.Format(kultur,
                        "Davon liegen {0:0.00} Std. in diesen 36 Stunden und ergeben Ersatzruhe. "
                        + "Die Arbeit von {1:HH:mm} bis {2:HH:mm} liegt davor und bleibt nach § 6 Abs 1 letzter Satz ARG außer Betracht.",
                        anerkannt, arbeitsbeginn, fensterBeginn);
                else
                    absatz3 = string.Format(kultur,
                        "Die Arbeit liegt zur Gänze in diesen 36 Stunden und ergibt {0:0.00} Std. Ersatzruhe.",
                        anerkannt);

                // Starts with a space because the third paragraph has no trailing one; it marks
                // the value as provisional when the week start was assumed.
                var absatz4 = wochenbeginn.Angenommen
                    ? " Der Zeitnachweis des Folgemonats liegt noch nicht vor. Gerechnet wurde mit dem üblichen Arbeitsbeginn; "
                      + "sobald der nächste Monat da ist, wird der Wert genau."
                    : string.Empty;

                erklaerung.Text = absatz1 + absatz2 + absatz3 + absatz4;
                yield return erklaerung;
            }
        }

        private static string Beschreibungstext(Zeitzeile zeile)
        {
            // Null, empty or a lone dash is printed as the generic word Arbeit.
            return string.IsNullOrEmpty(zeile.Beschreibung) || zeile.Beschreibung == "-"
                ? "Arbeit"
                : zeile.Beschreibung;
        }

        private static bool IstWochenende(DateTime tag)
        {
            // Only Saturday and Sunday count.
            return tag.DayOfWeek == DayOfWeek.Saturday || tag.DayOfWeek == DayOfWeek.Sunday;
        }

        /// <summary>
        /// Beginn jeder Arbeitswoche des Monats: jeder Montag mit Beginnzeit.
        /// Fehlt der Montag nach dem letzten Tag des Monats, wird der übliche Montagsbeginn des Monats
        /// angenommen – so schließt auch die letzte Woche des Monats ab.
        /// </summary>
        private IEnumerable<Montagsbeginn> Montage(Monatsdaten daten)
        {
            var beginne = new List<Montagsbeginn>();

            // Je Montag zählt eine Arbeitszeile vor anderen Zeilen mit Beginnzeit.
            foreach (var zeile in daten.Zeilen
                .Where(z => z.Datum.DayOfWeek == DayOfWeek.Monday && z.Von.HasValue)
                .GroupBy(z => z.Datum.Date)
                .Select(g => g.OrderByDescending(z => z.IstArbeitstag).First()))
            {
                // One start per Monday date: ordering by IstArbeitstag descending puts a working
                // line first, so a Monday with an absence line from 08:00 and a work line from
                // 06:00 starts at 06:00.
                beginne.Add(new Montagsbeginn(zeile.Datum.Date + zeile.Von.Value, false));
            }

            // A month ending on Friday the 31st gives the Monday three days later; a month ending
            // on a Monday gives the Monday seven days on, because the search starts the day after.
            var naechsterMontag = NaechsterMontagNach(daten.LetzterTag);
            // A start is assumed only when the record does not already contain that Monday, and it
            // is marked so the explanations can flag it.
            if (!beginne.Any(m => m.Beginn.Date == naechsterMontag))
            {
                var ueblicherBeginn = UeblicherMontagsbeginn(daten);
                beginne.Add(new Montagsbeginn(naechsterMontag + ueblicherBeginn, true));
            }

            return beginne.OrderBy(m => m.Beginn);
        }

        private static DateTime NaechsterMontagNach(DateTime tag)
        {
            var kandidat = tag.Date.AddDays(1);
            while (kandidat.DayOfWeek != DayOfWeek.Monday)
                kandidat = kandidat.AddDays(1);
            return kandidat;
        }

        public static TimeSpan UeblicherMontagsbeginn(Monatsdaten daten)
        {
            var beginne = daten.Zeilen
                .Where(z => z.Datum.DayOfWeek == DayOfWeek.Monday && z.Von.HasValue && z.Von.Value != TimeSpan.Zero)
                .Select(z => z.Von.Value)
                .ToList();

            // The most frequent non-zero Monday start wins, and ties go to the earliest time, so
            // 07:00 twice and 08:00 twice give 07:00.
            if (beginne.Count > 0)
                return beginne
                    .GroupBy(t => t)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key)
                    .First().Key;

            // Without a Monday start, the earliest start of any working line is used, or 08:00
            // when there are no working lines; unlike above, a start of 00:00 is not excluded
            // here.
            var beliebig = daten.Zeilen.Where(z => z.IstArbeitstag).Select(z => z.Von.Value).ToList();
            return beliebig.Count > 0 ? beliebig.OrderBy(t => t).First() : TimeSpan.FromHours(8);
        }

        private IEnumerable<string> Feiertagshinweise(Monatsdaten daten)
        {
            // One hint per working line on a holiday, in date order, so two lines on the same
            // holiday give two hints.
            foreach (var zeile in daten.Zeilen.Where(z => z.IstArbeitstag).OrderBy(z => z.Datum))
            {
                var name = Feiertage.NameOderNull(zeile.Datum);
                if (name == null)
                    continue;

                // Hours are the recorded hours minus the break; for example, 8.5 recorded with a
                // 0.5 break shows 8.00.
                yield return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "{0:dd.MM.yyyy} ({1}): {2:0.00} Std. Feiertagsarbeit. "
                    + "Dafür gibt es keine Ersatzruhe, sondern Entgelt nach § 9 ARG.",
                    zeile.Datum, name, zeile.StundenLautNachweis - zeile.PauseStunden);
            }
        }
    }
}
