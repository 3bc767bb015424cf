/*
 * Builds a list of German-language notes after a month has been calculated, checking the
 * calculated surcharge times against the working-time model and against the totals of the month's
 * journal. Fuer takes the month's data, the result and a lookup that returns the model in force on
 * a given day. It adds a note only where a check finds something: part-time extra work, target
 * time taken from the model, target times that disagree with the model, or journal figures more
 * than a quarter hour away from the calculation. SollAbweichung runs only when no target time came
 * from the model, and compares the time record with the model day by day. Nothing is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalraRio.Kern
{
    // Hinweise auf das Arbeitszeitmodell nach der Rechnung eines Monats.
    // Angezeigt wird nur, wofür die Prüfung spricht.
    public static class Modellhinweise
    {
        /// <summary>
        /// Tolerance in hours for the journal comparisons: a difference of exactly 0.25 passes,
        /// while 0.26 produces a note.
        /// </summary>
        private const decimal Spielraum = 0.25m;

        /// <summary>
        /// Returns an empty list, never null, when the data, the result's surcharge block or the
        /// lookup is missing. Notes come in a fixed order: part-time, target time, then the journal
        /// checks.
        /// </summary>
        public static List<string> Fuer(Monatsdaten daten, Ergebnis ergebnis, Func<DateTime, Arbeitszeitmodell> modellAm)
        {
            List<string> hinweise = new List<string>();
            Zuschlagszeiten zuschlag = ergebnis == null ? null : ergebnis.Zuschlag;
            if (daten == null || zuschlag == null || modellAm == null) return hinweise;
            CultureInfo kultur = CultureInfo.CurrentCulture;
            // Das Modell am letzten Tag des Monats
            Arbeitszeitmodell modell = modellAm(daten.LetzterTag);
            // Notes quote the template name when the model has one; otherwise they refer to the
            // employee's model.
            string benennung = modell.Vorlage == null ? "des Mitarbeiters" : "„" + modell.Vorlage.Name + "“";

            if (zuschlag.TeilzeitMehrarbeit > 0)
            {
                // Both branches report the same three figures: TeilzeitNurKandidat only decides
                // whether the hours are presented as a mere candidate or as established part-time
                // extra work.
                if (zuschlag.TeilzeitNurKandidat)
                {
                    hinweise.Add(string.Format(kultur,
                        "Teilzeit mit Gleitzeit: {0:0.00} Std. des Gleitzeitplus liegen über der vereinbarten " +
                        "Teilzeit und unter der Normalarbeitszeit des Kollektivvertrags. Das ist nur ein " +
                        "Kandidat für Teilzeit-Mehrarbeit: Bei Gleitzeit entfällt der Zuschlag, wenn die " +
                        "vereinbarte Arbeitszeit im Durchschnitt der Gleitzeitperiode nicht überschritten " +
                        "wird (§ 19d Abs 3b Z 2 AZG). Wird sie überschritten, wären davon {1:0.00} Std. " +
                        "zuschlagsfrei (Abs 3c) und {2:0.00} Std. mit 25 Prozent (Abs 3a).",
                        zuschlag.TeilzeitMehrarbeit, zuschlag.TeilzeitZuschlagsfrei, zuschlag.TeilzeitMit25));
                }
                else
                {
                    hinweise.Add(string.Format(kultur,
                        "Teilzeit-Mehrarbeit nach § 19d Abs 3 AZG: {0:0.00} Std. über der vereinbarten " +
                        "Teilzeit bis zur Normalarbeitszeit des Kollektivvertrags. Davon sind {1:0.00} Std. " +
                        "zuschlagsfrei, so viel Mehrarbeit lässt der Kollektivvertrag auch Vollzeitkräften " +
                        "ohne Zuschlag (Abs 3c), und {2:0.00} Std. mit 25 Prozent Zuschlag (Abs 3a). Der " +
                        "Zuschlag entfällt, wenn die Mehrarbeit im Kalendervierteljahr oder einem anderen " +
                        "festgelegten Zeitraum von drei Monaten im Verhältnis 1:1 durch Zeitausgleich " +
                        "ausgeglichen wird (Abs 3b Z 1).",
                        zuschlag.TeilzeitMehrarbeit, zuschlag.TeilzeitZuschlagsfrei, zuschlag.TeilzeitMit25));
                }
            }

            // Sollzeit aus dem Modell, wenn der Zeitnachweis keine Soll-Spalte trägt
            if (zuschlag.SollAusModell > 0)
            {
                hinweise.Add(string.Format(kultur,
                    "Der Zeitnachweis nennt keine Sollzeit. An {0} Tagen kommt sie aus den Stunden je Wochentag " +
                    "des Modells {1}.",
                    zuschlag.SollAusModell, benennung));
            }
            else
            {
                // The record is compared with the model only when SollAusModell is zero; a null
                // return means there is nothing to report.
                string abweichung = SollAbweichung(daten, modellAm, kultur);
                if (abweichung != null) hinweise.Add(abweichung);
            }

            // Journal gegenprüfen
            Journalsummen journal = daten.Journal;
            // The journal checks run only when the journal is marked complete.
            if (journal != null && journal.Vollstaendig)
            {
                // Each rate is compared as the sum of its two paragraph buckets. For example, 3.00
                // and 1.50 hours at 50 percent give 4.50; a journal showing 4.80 differs by 0.30,
                // which exceeds the tolerance.
                decimal ue50 = zuschlag.Absatz1Mit50 + zuschlag.Absatz2Mit50;
                decimal ue100 = zuschlag.Absatz1Mit100 + zuschlag.Absatz2Mit100;
                // A difference at either rate produces a single note that lists both pairs of
                // figures.
                if (Math.Abs(journal.Ueberstunden50 - ue50) > Spielraum || Math.Abs(journal.Ueberstunden100 - ue100) > Spielraum)
                {
                    hinweise.Add(string.Format(kultur,
                        "Gegenprobe Monatsjournal: Das Journal weist {0:0.00} Std. Überstunden mit 50 Prozent " +
                        "und {1:0.00} Std. mit 100 Prozent aus (Ü50P und Ü50F, Ü100P und Ü100F), gerechnet sind {2:0.00} und {3:0.00} Std. " +
                        "Prüf, ob das Arbeitszeitmodell {4} zur Vereinbarung passt, vor allem Gleitzeitrahmen und Tagesgrenze.",
                        journal.Ueberstunden50, journal.Ueberstunden100, ue50, ue100, benennung));
                }
                if (zuschlag.Teilzeit && Math.Abs(journal.GleitzeitTeilzeit - zuschlag.TeilzeitMehrarbeit) > Spielraum)
                {
                    // A note is only written when at least one side is positive. For example, a
                    // journal value of -1.00 against a calculated 0 passes the outer test but
                    // stays silent here.
                    if (journal.GleitzeitTeilzeit > 0 || zuschlag.TeilzeitMehrarbeit > 0)
                    {
                        hinweise.Add(string.Format(kultur,
                            "Gegenprobe Monatsjournal: In der Spalte GZTZ stehen {0:0.00} Std. Gleitzeit bis zur " +
                            "Teilzeit-Grenze, gerechnet sind {1:0.00} Std. Teilzeit-Mehrarbeit. GZTZ bucht das " +
                            "Zeitsystem je Tag, die Rechnung hier je Woche bis zur Wochennormalzeit des " +
                            "Kollektivvertrags; ein Unterschied kann daher kommen.",
                            journal.GleitzeitTeilzeit, zuschlag.TeilzeitMehrarbeit));
                    }
                }
                // The check needs both the previous and the current balance from the journal.
                if (journal.ErsatzruheVormonat.HasValue && journal.ErsatzruheAktuell.HasValue)
                {
                    decimal veraenderung = journal.ErsatzruheAktuell.Value - journal.ErsatzruheVormonat.Value;
                    // ergebnis cannot be null here, since a null result already ended the method
                    // through zuschlag. For example, a journal going from 10.00 to 12.50 changes
                    // by 2.50. A Summe of 4.00 minus 1.00 used gives 3.00, which is 0.50 apart and
                    // produces a note.
                    decimal gerechnet = ergebnis.Summe - ergebnis.ErsatzruheVerbraucht;
                    if (Math.Abs(veraenderung - gerechnet) > Spielraum)
                    {
                        hinweise.Add(string.Format(kultur,
                            "Gegenprobe Monatsjournal: Der Saldo Ersatzruhe geht im Journal von {0:0.00} auf {1:0.00} Std., " +
                            "also um {2:0.00}. Gerechnet sind {3:0.00} Std. Ersatzruhe{4}. Ist Ersatzruhe entstanden, " +
                            "fehlt sie vermutlich im Zeitsystem.",
                            journal.ErsatzruheVormonat.Value, journal.ErsatzruheAktuell.Value, veraenderung,
                            ergebnis.Summe, ergebnis.ErsatzruheVerbraucht > 0 ? string.Format(kultur, ", verbraucht wurden {0:0.00} Std.", ergebnis.ErsatzruheVerbraucht) : string.Empty));
                    }
                }
            }
            return hinweise;
        }

        // Weicht die Sollzeit im Nachweis an drei oder mehr Werktagen um mehr
        // als 0,02 Std. von den Stunden je Wochentag des Modells ab, wird auf
        // den Widerspruch hingewiesen. Der Nachweis wird dabei weiterhin für
        // die Berechnung verwendet.
        private static string SollAbweichung(Monatsdaten daten, Func<DateTime, Arbeitszeitmodell> modellAm, CultureInfo kultur)
        {
            // Holds each deviating day together with the target time from the record.
            List<KeyValuePair<DateTime, decimal>> abweichungen = new List<KeyValuePair<DateTime, decimal>>();
            // Days are grouped by calendar date and sorted, so abweichungen[0] is the earliest
            // deviating day.
            foreach (System.Linq.IGrouping<DateTime, Zeitzeile> tag in daten.Zeilen.GroupBy(z => z.Datum.Date).OrderBy(g => g.Key))
            {
                // Sonntag und Feiertag haben im Nachweis keine Sollzeit
                if (tag.Key.DayOfWeek == DayOfWeek.Sunday || Feiertage.IstFeiertag(tag.Key)) continue;
                Arbeitszeitmodell modell = modellAm(tag.Key);
                // Only days whose model has a template are collected. So modellAmErsten below, taken
                // for the same day as the first entry, always has a Vorlage.
                if (modell.Vorlage == null) continue;
                // When a day has several rows, the largest SollStunden of that day counts.
                decimal soll = tag.Max(z => z.SollStunden);
                decimal modellSoll = modell.NormalarbeitszeitAm(tag.Key);
                // For example, a record value of 8.00 against a model value of 7.70 counts as a
                // deviation, while 7.71 against 7.70 does not.
                if (Math.Abs(soll - modellSoll) > 0.02m) abweichungen.Add(new KeyValuePair<DateTime, decimal>(tag.Key, soll));
            }
            // One or two deviating days are tolerated without a note.
            if (abweichungen.Count < 3) return null;
            KeyValuePair<DateTime, decimal> erste = abweichungen[0];
            Arbeitszeitmodell modellAmErsten = modellAm(erste.Key);
            // The example day shows both values as time text, passing the decimal hours through
            // TimeSpan.FromHours.
            return string.Format(kultur,
                "An {0} Werktagen weicht die Sollzeit im Zeitnachweis von den Stunden je Wochentag " +
                "des Modells „{1}“ ab, etwa am {2:ddd dd.MM.}: Nachweis {3}, Modell {4}. " +
                "Gerechnet wird mit dem Nachweis. Prüf, ob das Modell zum Mitarbeiter passt.",
                abweichungen.Count, modellAmErsten.Vorlage.Name, erste.Key,
                StundenKonverter.Text(TimeSpan.FromHours((double)erste.Value)),
                StundenKonverter.Text(TimeSpan.FromHours((double)modellAmErsten.NormalarbeitszeitAm(erste.Key))));
        }
    }
}
