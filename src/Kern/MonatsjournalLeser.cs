/*
 * Reads a monthly journal PDF into one GelesenerMonat per employee. Lies flattens each page into
 * text lines through ZeitnachweisLeser.ZeilenDerSeite and hands them to Auswerten, which walks the
 * lines once and tracks the current person and day. In that walk, a period line sets the month,
 * legend lines extend the code dictionary, a header line selects the person, and day lines and
 * follow-on block lines build day entries. Sum and saldo lines fill the person's Journalsummen.
 * Afterwards TagUebernehmen turns each day into Zeitzeile entries, and day and month totals are
 * compared with the journal's own figures, which produces warnings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace TalraRio.Kern
{
    public class MonatsjournalLeser
    {
        /// <summary>
        /// Captures day, month and year of the period start written as "von dd.MM.yyyy bis".
        /// </summary>
        private static readonly Regex Zeitraum = new Regex(
            @"von\s+(\d{2})\.(\d{2})\.(\d{4})\s+bis", RegexOptions.Compiled);
        /// <summary>
        /// Header line: a number of three to six digits, a name part free of digits, commas and
        /// colons, a comma, one further token, and the rest as the employment text.
        /// </summary>
        private static readonly Regex Kopf = new Regex(
            @"^(\d{3,6})\s+([^,\d:]+),\s*(\S+)\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Day line: weekday abbreviation, day and month, a booking code of up to five characters,
        /// an optional time range, and a trailing rest that holds the day's durations. Groups 5 and
        /// 6 are empty when the line has no times.
        /// </summary>
        private static readonly Regex Tag = new Regex(
            @"^(Mo|Di|Mi|Do|Fr|Sa|So)\.\s+(\d{1,2})\.(\d{1,2})\.?\s+([A-Za-zÄÖÜäöü0-9]{1,5})(?:\s+(\d{1,2}:\d{2})\s*-\s*(\d{1,2}:\d{2}))?\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Follow-on line carrying another code and time range for the day read last.
        /// </summary>
        private static readonly Regex Folgeblock = new Regex(
            @"^([A-Za-zÄÖÜäöü0-9]{1,5})\s+(\d{1,2}:\d{2})\s*-\s*(\d{1,2}:\d{2})\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches each "code = text" pair; the text runs lazily until the next "code =" or the end
        /// of the line, so several pairs on one line are split apart.
        /// </summary>
        private static readonly Regex Legende = new Regex(
            @"([A-Za-zÄÖÜäöü0-9]{1,5})\s*=\s*(.+?)(?=\s+[A-Za-zÄÖÜäöü0-9]{1,5}\s*=|$)", RegexOptions.Compiled);
        /// <summary>
        /// A duration token in h:mm form with an optional minus and up to three hour digits.
        /// </summary>
        private static readonly Regex Dauer = new Regex(@"^-?\d{1,3}:\d{2}$", RegexOptions.Compiled);
        /// <summary>
        /// Only the first two durations are captured, and the second is used as the month's Ist
        /// total.
        /// </summary>
        private static readonly Regex Monatssumme = new Regex(
            @"^Monatssumme:\s*(-?\d{1,3}:\d{2})\s+(-?\d{1,3}:\d{2})", RegexOptions.Compiled);
        private static readonly Regex SaldoErsatzruhe = new Regex(
            @"^\d{4}\s+Saldo Ersatzruhe\s+(-?\d{1,3}:\d{2})", RegexOptions.Compiled);

        /// <summary>
        /// Codes treated as working time; every other code becomes an absence line.
        /// </summary>
        private static readonly string[] Arbeit = { "NB", "RZ" };

        /// <summary>
        /// Absence codes that count with zero paid hours.
        /// </summary>
        private static readonly string[] Unbezahlt = { "ZA" };

        /// <summary>
        /// Built-in legend; it seeds each call's dictionary and decides, together with that
        /// dictionary, whether a code is reported as unknown.
        /// </summary>
        private static readonly Dictionary<string, string> Bekannt = new Dictionary<string, string>
        {
            { "NB", "Normalbuchung" }, { "RZ", "Reisezeit" }, { "ZA", "Zeitausgleich" },
            { "URL", "Urlaub" }, { "KRK", "Krank" }, { "FT", "Feiertag" }, { "Arz", "Arzt" }
        };

        /// <summary>
        /// Per-call state for one personnel number; SummeIst stays null until a Monatssumme line is
        /// read for that person.
        /// </summary>
        private class Person
        {
            public string Nummer;
            public Monatsdaten Daten;
            public List<Tageseintrag> Tage = new List<Tageseintrag>();
            public List<string> Warnungen = new List<string>();
            public decimal? SummeIst;
        }

        private class Tageseintrag
        {
            public DateTime Datum;
            public decimal Soll;
            public decimal Ist;
            public decimal Diff;
            public List<Block> Bloecke = new List<Block>();
        }

        private class Block
        {
            public string Art;
            public TimeSpan? Von;
            public TimeSpan? Bis;
        }

        /// <summary>
        /// The words of each text line are joined with single spaces, and the PDF is closed before
        /// the lines are evaluated.
        /// </summary>
        public List<GelesenerMonat> Lies(string datei)
        {
            var zeilen = new List<string>();
            using (var dokument = PdfDocument.Open(datei))
            {
                foreach (var seite in dokument.GetPages())
                {
                    foreach (var zeile in ZeitnachweisLeser.ZeilenDerSeite(seite))
                    {
                        zeilen.Add(string.Join(" ", zeile.Select(w => w.Text)).Trim());
                    }
                }
            }
            return Auswerten(zeilen);
        }

        /// <summary>
        /// Each line is tried against the patterns in a fixed order, and the first match consumes
        /// it through continue; the header check comes last.
        /// </summary>
        public List<GelesenerMonat> Auswerten(List<string> zeilen)
        {
            // A copy, so legend lines in one journal never change Bekannt; a later pair with the
            // same code overwrites the earlier text.
            var legende = new Dictionary<string, string>(Bekannt, StringComparer.Ordinal);
            var personen = new List<Person>();
            var monat = DateTime.MinValue;
            Person aktuell = null;
            Tageseintrag tag = null;
            bool vormonatGesehen = false;

            foreach (var zeile in zeilen)
            {
                var m = Zeitraum.Match(zeile);
                if (m.Success)
                {
                    monat = new DateTime(Zahl(m.Groups[3].Value), Zahl(m.Groups[2].Value), Zahl(m.Groups[1].Value));
                    continue;
                }

                // Any line containing "= " is handled as a legend line and never reaches day
                // parsing.
                if (zeile.Contains(" = ") || zeile.Contains("= "))
                {
                    foreach (Match e in Legende.Matches(zeile))
                    {
                        legende[e.Groups[1].Value] = e.Groups[2].Value.Trim();
                    }
                    continue;
                }

                var t = Tag.Match(zeile);
                // Day lines before the first header are skipped.
                if (t.Success && aktuell != null)
                {
                    // The year comes from the period, or from today when no period has been read
                    // yet. A month number below the period's month moves to the next year; for
                    // example, period month 12 and day month 1 give the period year plus one.
                    var jahr = monat == DateTime.MinValue ? DateTime.Today.Year : monat.Year;
                    var monatszahl = Zahl(t.Groups[3].Value);
                    if (monat != DateTime.MinValue && monatszahl < monat.Month) jahr++;
                    // The durations in the trailing text are taken in order as Soll, Ist and Diff,
                    // and missing ones default to 0.
                    var dauern = Dauern(t.Groups[7].Value);
                    tag = new Tageseintrag
                    {
                        Datum = new DateTime(jahr, monatszahl, Zahl(t.Groups[2].Value)),
                        Soll = dauern.Count > 0 ? dauern[0] : 0,
                        Ist = dauern.Count > 1 ? dauern[1] : 0,
                        Diff = dauern.Count > 2 ? dauern[2] : 0
                    };
                    tag.Bloecke.Add(new Block
                    {
                        Art = t.Groups[4].Value,
                        Von = Uhrzeit(t.Groups[5].Value),
                        Bis = Uhrzeit(t.Groups[6].Value)
                    });
                    aktuell.Tage.Add(tag);
                    continue;
                }

                var f = Folgeblock.Match(zeile);
                // Attaches to the most recent day; after a header or a Monatssumme line tag is
                // null, so such lines are dropped.
                if (f.Success && tag != null)
                {
                    tag.Bloecke.Add(new Block
                    {
                        Art = f.Groups[1].Value,
                        Von = Uhrzeit(f.Groups[2].Value),
                        Bis = Uhrzeit(f.Groups[3].Value)
                    });
                    continue;
                }

                var s = Monatssumme.Match(zeile);
                if (s.Success && aktuell != null)
                {
                    aktuell.SummeIst = DauerIn(s.Groups[2].Value);
                    // Takes every duration after the first colon, which is the one in
                    // "Monatssumme:". Values 0, 1, 3 and 4 map directly, 6+7 and 8+9 are summed,
                    // and Vollstaendig is set only when at least ten values are present; with
                    // fewer, the Journalsummen object exists but stays incomplete.
                    var ganze = Dauern(zeile.Substring(zeile.IndexOf(':') + 1));
                    aktuell.Daten.Journal = aktuell.Daten.Journal ?? new Journalsummen();
                    if (ganze.Count >= 10)
                    {
                        var j = aktuell.Daten.Journal;
                        j.Soll = ganze[0];
                        j.Ist = ganze[1];
                        j.GleitzeitTeilzeit = ganze[3];
                        j.GleitzeitVollzeit = ganze[4];
                        j.Ueberstunden50 = ganze[6] + ganze[7];
                        j.Ueberstunden100 = ganze[8] + ganze[9];
                        j.Vollstaendig = true;
                    }
                    tag = null;
                    continue;
                }

                // These headings decide which saldo field the following Saldo Ersatzruhe lines
                // fill.
                if (zeile.StartsWith("Salden Vormonat", StringComparison.Ordinal) ||
                    zeile.StartsWith("Aktuelle Salden", StringComparison.Ordinal))
                {
                    vormonatGesehen = zeile.StartsWith("Salden Vormonat", StringComparison.Ordinal);
                    continue;
                }

                var y = SaldoErsatzruhe.Match(zeile);
                if (y.Success && aktuell != null)
                {
                    aktuell.Daten.Journal = aktuell.Daten.Journal ?? new Journalsummen();
                    var std = DauerIn(y.Groups[1].Value);
                    // Before either heading has been seen the flag is false, so the value goes to
                    // ErsatzruheAktuell.
                    if (vormonatGesehen)
                    {
                        aktuell.Daten.Journal.ErsatzruheVormonat = std;
                    }
                    else
                    {
                        aktuell.Daten.Journal.ErsatzruheAktuell = std;
                    }
                    continue;
                }

                var k = Kopf.Match(zeile);
                if (k.Success)
                {
                    var nummer = k.Groups[1].Value;
                    // A repeated header, such as one on a later page, reuses the existing person;
                    // name and employment come from the first header.
                    aktuell = personen.FirstOrDefault(p => p.Nummer == nummer);
                    if (aktuell == null)
                    {
                        aktuell = new Person
                        {
                            Nummer = nummer,
                            Daten = new Monatsdaten
                            {
                                Personalnummer = nummer,
                                Mitarbeiter = (k.Groups[2].Value.Trim() + " " + k.Groups[3].Value.Trim()).Trim(),
                                Beschaeftigung = k.Groups[4].Value.Trim()
                            }
                        };
                        personen.Add(aktuell);
                    }
                    // Clears the day so follow-on lines after a header cannot attach to the
                    // previous person's day.
                    tag = null;
                }
            }

            var ergebnis = new List<GelesenerMonat>();
            foreach (var person in personen)
            {
                // Every person gets the first day of the same month; without a period line that is
                // the current month, and a warning is added.
                person.Daten.Monat = monat == DateTime.MinValue
                    ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
                    : new DateTime(monat.Year, monat.Month, 1);
                if (monat == DateTime.MinValue)
                {
                    person.Warnungen.Add("Der Monat steht nicht im Journal. Stell ihn oben selbst ein.");
                }

                foreach (var tageseintrag in person.Tage)
                {
                    TagUebernehmen(person, tageseintrag, legende);
                }
                if (person.Tage.Count == 0)
                {
                    person.Warnungen.Add("Im Journal war für " + person.Daten.Mitarbeiter + " keine Tageszeile zu finden.");
                }

                // Prüfung: die übernommenen Zeilen müssen zur Monatssumme im Journal passen
                var istZeilen = person.Tage.Sum(t => t.Ist);
                // Exact comparison in whole minutes. Each duration was rounded to two places, so
                // the rounded hours of several days can miss the total by hundredths.
                if (person.SummeIst.HasValue && Math.Round(person.SummeIst.Value * 60) != person.Tage.Sum(t => Math.Round(t.Ist * 60)))
                {
                    // The message shows the unrounded sums, although the comparison above uses
                    // whole minutes.
                    person.Warnungen.Add(string.Format(CultureInfo.CurrentCulture,
                        "Die Tage ergeben zusammen {0:0.00} Std. Ist, die Monatssumme im Journal nennt {1:0.00}. Wahrscheinlich wurde eine Zeile nicht gelesen.",
                        istZeilen, person.SummeIst.Value));
                }

                ergebnis.Add(new GelesenerMonat(person.Daten, person.Warnungen));
            }
            return ergebnis;
        }

        /// <summary>
        /// Working blocks with both times become one Zeitzeile spanning the first block's start to
        /// the last block's end, and each block is kept in Bloecke. Every other block becomes its
        /// own line, carrying its hours as absence unless its code is unpaid. Soll and Diff go on
        /// the day's first line only.
        /// </summary>
        private static void TagUebernehmen(Person person, Tageseintrag tag, Dictionary<string, string> legende)
        {
            var arbeit = tag.Bloecke.Where(b => Arbeit.Contains(b.Art) && b.Von.HasValue && b.Bis.HasValue).ToList();
            var rest = tag.Bloecke.Where(b => !Arbeit.Contains(b.Art)).ToList();
            // Marks that the day's first line, which carries Soll and Diff, has been written.
            var erste = false;
            decimal abwesend = 0;

            if (arbeit.Count > 0)
            {
                var zeile = new Zeitzeile
                {
                    Datum = tag.Datum,
                    Beschreibung = string.Join(", ", arbeit.Select(b => Art(b.Art, legende)).Distinct()),
                    Von = arbeit[0].Von,
                    Bis = arbeit[arbeit.Count - 1].Bis,
                    SollStunden = tag.Soll,
                    GleitzeitStunden = tag.Diff
                };
                erste = true;
                foreach (var b in arbeit) zeile.Bloecke.Add(new System.Collections.Generic.KeyValuePair<TimeSpan, TimeSpan>(b.Von.Value, b.Bis.Value));
                zeile.StundenLautNachweis = 1;
                // Net hours are the sum of the durations of the sections Arbeitsabschnitte returns
                // for the collected blocks.
                var netto = zeile.Arbeitsabschnitte().Sum(a => (decimal)a.Dauer.TotalHours);
                zeile.StundenLautNachweis = Math.Round(netto, 2);
                zeile.NettoAnwesenheit = Math.Round(netto, 2);
                zeile.PauseStunden = 0;
                person.Daten.Zeilen.Add(zeile);
            }

            foreach (var b in rest)
            {
                // Blocks without both times count zero hours.
                var dauer = b.Von.HasValue && b.Bis.HasValue ? Stunden(b.Von.Value, b.Bis.Value) : 0;
                var bezahlt = !Unbezahlt.Contains(b.Art);
                // An unknown code still counts as paid absence unless it is listed in Unbezahlt.
                if (!Bekannt.ContainsKey(b.Art) && !legende.ContainsKey(b.Art))
                {
                    person.Warnungen.Add(string.Format(CultureInfo.CurrentCulture,
                        "{0:dd.MM.}: Buchungsart {1} ist unbekannt und wurde als bezahlte Abwesenheit genommen.",
                        tag.Datum, b.Art));
                }
                person.Daten.Zeilen.Add(new Zeitzeile
                {
                    Datum = tag.Datum,
                    Beschreibung = Art(b.Art, legende),
                    Von = b.Von,
                    Bis = b.Bis,
                    StundenLautNachweis = 0,
                    AbwesenheitStunden = bezahlt ? dauer : 0,
                    // Soll und Diff nur einmal im Tag, sonst zählen sie doppelt
                    SollStunden = erste ? 0 : tag.Soll,
                    GleitzeitStunden = erste ? 0 : tag.Diff
                });
                erste = true;
                abwesend += bezahlt ? dauer : 0;
            }

            // Prüfung: die Blöcke des Tages müssen zur Tageszeile passen
            var blockSumme = person.Daten.Zeilen.Where(z => z.Datum == tag.Datum).Sum(z => z.NettoAnwesenheit) + abwesend;
            // Compares the NettoAnwesenheit of all of the person's lines with this date, plus paid
            // absence, to the journal's Ist, with a tolerance of 0.02 hours. For example, 8.00
            // against 8.01 passes, while 7.50 against 8.00 gives a warning.
            if (Math.Abs(blockSumme - tag.Ist) > 0.02m)
            {
                person.Warnungen.Add(string.Format(CultureInfo.CurrentCulture,
                    "{0:dd.MM.}: Die gelesenen Blöcke ergeben {1:0.00} Std., das Journal nennt {2:0.00} Std. Ist.",
                    tag.Datum, blockSumme, tag.Ist));
            }
        }

        private static string Art(string kuerzel, Dictionary<string, string> legende)
        {
            string text;
            return legende.TryGetValue(kuerzel, out text) ? text : kuerzel;
        }

        private static decimal Stunden(TimeSpan von, TimeSpan bis)
        {
            var differenz = bis - von;
            // For example, 22:00 to 06:00 gives -16 h, and adding one day makes 8.00; equal times
            // give 24.00.
            if (differenz <= TimeSpan.Zero) differenz = differenz.Add(TimeSpan.FromDays(1)); // über Mitternacht
            return Math.Round((decimal)differenz.TotalHours, 2);
        }

        /// <summary>
        /// Splits on spaces and keeps only h:mm tokens, in their original order.
        /// </summary>
        private static List<decimal> Dauern(string rest)
        {
            return rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => Dauer.IsMatch(t))
                .Select(DauerIn)
                .ToList();
        }

        private static decimal DauerIn(string text)
        {
            var negativ = text.StartsWith("-", StringComparison.Ordinal);
            var teile = text.TrimStart('-').Split(':');
            // For example, "-1:30" gives 1 + 30/60 = 1.5, and the sign makes it -1.50; "-0:30"
            // keeps its sign because the sign is read from the text.
            var wert = Zahl(teile[0]) + (decimal)Zahl(teile[1]) / 60;
            return Math.Round(negativ ? -wert : wert, 2);
        }

        private static TimeSpan? Uhrzeit(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Das Journal schreibt Mitternacht als 24:00.
            var teile = text.Split(':');
            var stunde = Zahl(teile[0]);
            // An hour of 24 or more keeps only the minutes, so "24:00" becomes midnight.
            return stunde >= 24 ? new TimeSpan(0, Zahl(teile[1]), 0) : new TimeSpan(stunde, Zahl(teile[1]), 0);
        }

        /// <summary>
        /// Parses with the invariant culture and throws on non-digit text; the regex groups passed
        /// in contain digits only.
        /// </summary>
        private static int Zahl(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }
    }
}
