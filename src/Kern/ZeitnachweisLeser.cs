/*
 * Reads a time-record PDF by grouping positioned words into visual rows, turning rows that start
 * with a day number and weekday into day entries, and reading the header for month, staff number,
 * client and employee. Lies fixes the order: rows from every page first, then the header from the
 * joined text, then DatumNachtragen, which needs the month to turn day-only dates into real dates
 * and finally merges split days. Warnungen is shared state, cleared at the start of each Lies call
 * and filled by the header, dating and merge steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace TalraRio.Kern;

/// <summary>
/// Liest Zeitnachweise.
///
/// Gelesen wird nicht der Text, sondern die Wörter mit ihrer Lage auf der Seite.
/// Die Tabelle hat feste Spalten; die Wörter werden nach ihrer Höhe zu Zeilen
/// zusammengefasst und von links nach rechts gelesen.
/// </summary>
public class ZeitnachweisLeser
{
    /// <summary>
    /// Accepts times with colon or dot, e.g. 7:30 or 07.30.
    /// </summary>
    private static readonly Regex Uhrzeit = new Regex(@"^\d{1,2}[:.]\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Hour figures with exactly two decimals, up to three integer digits and an optional minus,
    /// e.g. -1,50 or 123.45.
    /// </summary>
    private static readonly Regex Kommazahl = new Regex(@"^-?\d{1,3}[,.]\d{2}$", RegexOptions.Compiled);
    private static readonly Regex Tagesnummer = new Regex(@"^\d{1,2}$", RegexOptions.Compiled);
    /// <summary>
    /// Two dd.MM.yyyy dates at most 20 characters apart; only the first one is used for the month.
    /// </summary>
    private static readonly Regex Zeitraum = new Regex(@"(\d{2}\.\d{2}\.\d{4}).{0,20}?(\d{2}\.\d{2}\.\d{4})", RegexOptions.Compiled);
    /// <summary>
    /// Singleline lets the up to 80 non-digit characters span the newlines of the joined header
    /// text.
    /// </summary>
    private static readonly Regex Personalnummer = new Regex(@"Personalnummer\D{0,80}?(\d{5,10})", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly string[] Wochentage = { "MO", "DI", "MI", "DO", "FR", "SA", "SO" };
    /// <summary>
    /// A description containing any of these words marks a block as absence when PassendeBloecke
    /// ranks combinations.
    /// </summary>
    private static readonly string[] KeineArbeit = { "Homeoffice", "Urlaub", "Arzt", "Krank", "Zeitausgleich", "Gleitzeitausgleich", "Pflege", "Feiertag", "Ersatzruhe" };

    /// <summary>Warnungen für Stellen, an denen nicht abgelesen werden konnte.</summary>
    public List<string> Warnungen { get; private set; }

    public ZeitnachweisLeser()
    {
        Warnungen = new List<string>();
    }

    /// <summary>
    /// Liest ein PDF mit einem Zeitnachweis.
    /// </summary>
    public Monatsdaten Lies(string dateiname)
    {
        // Clearing here keeps warnings from an earlier file out of this one when the same reader
        // is reused.
        Warnungen.Clear();
        var daten = new Monatsdaten();
        // Every visual row, table or not, is kept as text so the header can be searched after all
        // pages are read.
        List<string> textzeilen = new List<string>();

        using (PdfDocument dokument = PdfDocument.Open(dateiname))
        {
            foreach (Page seite in dokument.GetPages())
            {
                foreach (List<Word> zeile in ZeilenDerSeite(seite))
                {
                    string text = string.Join(" ", zeile.Select(w => w.Text));
                    textzeilen.Add(text);

                    Zeitzeile zz = ZeileLesen(zeile);
                    if (zz != null) daten.Zeilen.Add(zz);
                }
            }
        }

        // The header must be read before DatumNachtragen, which relies on daten.Monat being set.
        KopfLesen(daten, textzeilen);
        DatumNachtragen(daten);
        return daten;
    }

    /// <summary>
    /// Sammelt die Wörter einer Seite in Zeilen. Zwei Wörter gehören in dieselbe
    /// Zeile, wenn ihre Unterkanten höchstens 3 Punkte auseinanderliegen.
    /// </summary>
    internal static IEnumerable<List<Word>> ZeilenDerSeite(Page seite)
    {
        var woerter = seite.GetWords().ToList();
        var zeilen = new List<List<Word>>();

        // PDF y values grow upward, so descending Bottom walks the page from top to bottom, with
        // Left breaking ties.
        foreach (Word w in woerter.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
        {
            var letzte = zeilen.LastOrDefault();
            // Compares with the first word of the current row, so the tolerance does not drift as
            // words are added; Bottom 500 and 497.5 join, 500 and 496 do not.
            if (letzte != null && Math.Abs(letzte[0].BoundingBox.Bottom - w.BoundingBox.Bottom) <= 3)
                letzte.Add(w);
            else
                zeilen.Add(new List<Word> { w });
        }

        // Words are re-sorted by Left because the grouping order is left-to-right only among words
        // with equal Bottom.
        foreach (var z in zeilen)
            yield return z.OrderBy(w => w.BoundingBox.Left).ToList();
    }

    /// <summary>Liest eine Tabellenzeile. null, wenn es keine ist.</summary>
    private Zeitzeile ZeileLesen(List<Word> zeile)
    {
        // Whitespace-only words are dropped so index 0 and 1 hold the day number and the weekday.
        List<string> text = zeile.Select(w => w.Text.Trim()).Where(s => s.Length > 0).ToList();
        if (text.Count < 3) return null;

        if (!Tagesnummer.IsMatch(text[0])) return null;
        string tagDerWoche = text[1].ToUpperInvariant();
        if (!Wochentage.Contains(tagDerWoche)) return null;

        // Gibt es keine Zeit und keine Zahl in der Zeile, ist es keine Tageszeile.
        int start = text.FindIndex(2, s => Uhrzeit.IsMatch(s) || Kommazahl.IsMatch(s));
        if (start < 0) return null;

        var t = new Zeitzeile
        {
            Datum = new DateTime(1, 1, int.Parse(text[0], System.Globalization.CultureInfo.InvariantCulture)),
            Beschreibung = string.Join(" ", text.Skip(2).Take(start - 2)),
        };

        List<string> rest = text.Skip(start).ToList();
        // Times are the leading run of time-like words; figures are all comma numbers after that
        // run, so their positions skip any other words in between.
        List<string> zeiten = rest.TakeWhile(w => Uhrzeit.IsMatch(w)).ToList();
        List<string> zahlen = rest.Skip(zeiten.Count).Where(w => Kommazahl.IsMatch(w)).ToList();

        // With fewer than two times Von and Bis stay unset.
        if (zeiten.Count >= 2) { t.Von = ZeitLesen(zeiten[0]); t.Bis = ZeitLesen(zeiten[1]); }
        if (zahlen.Count >= 1) t.StundenLautNachweis = ZahlLesen(zahlen[0]);
        if (zahlen.Count >= 2) t.PauseStunden = ZahlLesen(zahlen[1]);
        // The later columns are read only when at least seven figures exist; zahlen[5] is not
        // used.
        if (zahlen.Count >= 7)
        {
            t.NettoAnwesenheit = ZahlLesen(zahlen[2]);
            t.SollStunden = ZahlLesen(zahlen[3]);
            t.AbwesenheitStunden = ZahlLesen(zahlen[4]);
            t.GleitzeitStunden = ZahlLesen(zahlen[6]);
        }
        return t;
    }

    private static TimeSpan? ZeitLesen(string text)
    {
        TimeSpan ts;
        // Dots become colons so 07.30 parses like 07:30; unparsable text yields null instead of
        // throwing.
        return TimeSpan.TryParse(text.Replace('.', ':'), System.Globalization.CultureInfo.InvariantCulture, out ts) ? (TimeSpan?)ts : null;
    }

    private static decimal ZahlLesen(string text)
    {
        decimal d;
        // Dots become commas so either separator parses as the de-AT decimal comma; unparsable
        // text yields 0.
        return decimal.TryParse(text.Replace('.', ','),
            System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("de-AT"), out d) ? d : 0;
    }

    /// <summary>Liest Monat, Mitarbeiter, Klient und Personalnummer aus dem Kopf.</summary>
    private void KopfLesen(Monatsdaten daten, List<string> textzeilen)
    {
        // Rows are joined with newlines so the header regexes can span rows.
        string ganzerText = string.Join("\n", textzeilen);

        daten.Monat = MonatLesen(ganzerText);

        // MonatLesen reports failure as DateTime.MinValue; the current month is used instead so
        // dating still has a month.
        if (daten.Monat == DateTime.MinValue)
        {
            Warnungen.Add("Der Monat steht nicht im Zeitnachweis. Stell ihn oben selbst ein.");
            daten.Monat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        }

        daten.Personalnummer = PersonalnummerLesen(textzeilen, ganzerText);

        // The client row is the first containing "GmbH" or " AG" in any case, or "KG" in exact
        // case.
        int klientZeile = textzeilen.FindIndex(z => z.IndexOf("GmbH", StringComparison.OrdinalIgnoreCase) >= 0
            || z.IndexOf(" AG", StringComparison.OrdinalIgnoreCase) >= 0 || z.IndexOf("KG", StringComparison.Ordinal) >= 0);
        if (klientZeile >= 0)
        {
            // Only the part before the first comma is kept as the client name.
            daten.Klient = textzeilen[klientZeile].Split(',')[0].Trim();

            // The employee is the first name-like row after the client row; without a client row
            // none is searched for.
            string mitarbeiter = textzeilen.Skip(klientZeile + 1).FirstOrDefault(z => IstNamenszeile(z));
            if (mitarbeiter != null)
                daten.Mitarbeiter = mitarbeiter.Trim();
        }

        if (string.IsNullOrEmpty(daten.Mitarbeiter))
            Warnungen.Add("Der Name des Mitarbeiters war nicht zu erkennen. Trag ihn oben selbst ein.");
        if (string.IsNullOrEmpty(daten.Klient))
            Warnungen.Add("Der Name des Klienten war nicht zu erkennen. Trag ihn oben selbst ein.");
    }

    private static string PersonalnummerLesen(List<string> textzeilen, string ganzerText)
    {
        // Steht „Personalnummer“ allein, folgt die Zahl in einer der nächsten Zeilen.
        int z = textzeilen.FindIndex(t => t.IndexOf("Personalnummer", StringComparison.OrdinalIgnoreCase) >= 0);
        // Checks up to four rows after the first row naming the label for a row starting with 5 to
        // 10 digits, then falls back to the regex over the whole text, and returns an empty string
        // if both fail.
        if (z >= 0)
            foreach (string zeile in textzeilen.Skip(z + 1).Take(4))
            {
                Match m = Regex.Match(zeile.Trim(), @"^(\d{5,10})\b");
                if (m.Success) return m.Groups[1].Value;
            }
        Match am = Personalnummer.Match(ganzerText);
        return am.Success ? am.Groups[1].Value : string.Empty;
    }

    /// <summary>Trifft auf Zeilen zu, die wie ein Name aussehen: mindestens zwei Wörter, keine Ziffern.</summary>
    private static bool IstNamenszeile(string zeile)
    {
        string s = zeile.Trim();
        // Rows shorter than 4 or longer than 60 characters are rejected; two or more
        // space-separated parts are needed after that.
        if (s.Length < 4 || s.Length > 60) return false;
        if (s.Any(char.IsDigit)) return false;
        return s.Split(' ').Length >= 2;
    }

    /// <summary>
    /// Der Monat kommt aus „Monat   April  - 2026“, sonst aus dem ersten Datum eines
    /// Zeitraums.
    /// </summary>
    private static DateTime MonatLesen(string text)
    {
        var de = new System.Globalization.CultureInfo("de-AT");
        // Tries the month names of both de-AT and de-DE, which differ for January (Jänner and
        // Januar), in calendar order; the first match wins.
        for (int m = 1; m <= 12; m++)
            foreach (string name in new[] { de.DateTimeFormat.GetMonthName(m),
                                            new System.Globalization.CultureInfo("de-DE").DateTimeFormat.GetMonthName(m) })
            {
                // Allows up to three characters plus spaces after "Monat" and an optional dash
                // before the year, so "Monat   April  - 2026" gives April 2026.
                var r = new Regex(@"Monat.{0,3}\s*" + Regex.Escape(name) + @"\s*-?\s*(\d{4})",
                    RegexOptions.IgnoreCase);
                Match hit = r.Match(text);
                if (hit.Success)
                    return new DateTime(int.Parse(hit.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), m, 1);
            }

        // Fallback: the first date of a period, e.g. 01.04.2026 to 30.04.2026 gives 1 April 2026.
        Match zeitraum = Zeitraum.Match(text);
        if (zeitraum.Success && DateTime.TryParseExact(zeitraum.Groups[1].Value, "dd.MM.yyyy",
            de, System.Globalization.DateTimeStyles.None, out DateTime von))
            return new DateTime(von.Year, von.Month, 1);

        // MinValue tells KopfLesen that no month was found.
        return default(DateTime);
    }

    /// <summary>
    /// Ergänzt das Datum der Tageszeilen aus Tag und Monat. In der Datei steht der
    /// Tag nur als Zahl am Zeilenanfang.
    /// </summary>
    private void DatumNachtragen(Monatsdaten daten)
    {
        int tageImMonat = DateTime.DaysInMonth(daten.Monat.Year, daten.Monat.Month);
        // Iterates over a copy because rows are removed inside the loop.
        foreach (Zeitzeile zz in daten.Zeilen.ToList())
        {
            int tag = zz.Datum.Day;
            // Day numbers outside the month, e.g. 31 in April, are dropped with a warning.
            if (tag < 1 || tag > tageImMonat)
            {
                daten.Zeilen.Remove(zz);
                Warnungen.Add("Eine Zeile mit dem Tag " + tag + " passt nicht in den Monat und wurde weggelassen.");
                continue;
            }
            zz.Datum = new DateTime(daten.Monat.Year, daten.Monat.Month, tag);
        }

        if (daten.Zeilen.Count == 0)
            Warnungen.Add("In diesem PDF war keine Tabelle mit Tageszeilen zu finden.");

        // Merging runs after dating because it groups rows by their full date.
        TageZusammenfuehren(daten);
    }

    /// <summary>
    /// Fasst geteilte Tage zusammen. Hat ein Tag genau eine Zeile mit Stunden laut
    /// Nachweis und mehrere Zeilen mit Arbeitszeit, kommen die Blöcke, die zusammen
    /// diese Stunden ergeben, in die Zeile mit den Stunden; die übrigen fallen weg.
    /// </summary>
    private void TageZusammenfuehren(Monatsdaten daten)
    {
        // ToList fixes the groups before rows are removed from daten.Zeilen in the loop.
        foreach (var gruppe in daten.Zeilen.GroupBy(z => z.Datum.Date).ToList())
        {
            var alle = gruppe.ToList();
            // A head row has positive hours per record and a block row has working times, so one
            // row can be both.
            var kopfzeilen = alle.Where(z => z.StundenLautNachweis > 0).ToList();
            var blockzeilen = alle.Where(z => z.HatArbeitszeit).ToList();

            // Merges only with exactly one head row and 2 to 10 blocks; the cap keeps the subset
            // search at most 2^10 − 1 = 1023 combinations.
            if (kopfzeilen.Count == 1 && blockzeilen.Count >= 2 && blockzeilen.Count <= 10)
            {
                Zeitzeile kopf = kopfzeilen[0];
                var passende = PassendeBloecke(blockzeilen, kopf.StundenLautNachweis);
                // With no matching combination the day is left as it is and only a warning is
                // added.
                if (passende == null)
                {
                    Warnungen.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "{0:dd.MM.}: Die Zeilen dieses Tages ergeben nicht die {1:0.00} Std. laut Nachweis. Gerechnet wird nur mit der ersten Zeile ({2:hh\\:mm} bis {3:hh\\:mm}); prüf die Zeiten.",
                        gruppe.Key, kopf.StundenLautNachweis, kopf.Von, kopf.Bis));
                    continue;
                }
                // Nothing changes when the single matching block is the head row itself.
                if (passende.Count != 1 || passende[0] != kopf)
                {
                    kopf.Bloecke.Clear();
                    // Blocks are copied in row order; Von comes from the first block and Bis from
                    // the last.
                    foreach (var b in passende) kopf.Bloecke.Add(new System.Collections.Generic.KeyValuePair<TimeSpan, TimeSpan>(b.Von.Value, b.Bis.Value));
                    kopf.Von = passende[0].Von;
                    kopf.Bis = passende[passende.Count - 1].Bis;
                    // Descriptions are trimmed, empty ones and "-" dropped and case-insensitive
                    // duplicates removed, e.g. "Büro", "-", "büro" become "Büro".
                    kopf.Beschreibung = string.Join(", ",
                        passende.Select(z => z.Beschreibung.Trim()).Where(s => s.Length > 0 && s != "-").Distinct(System.StringComparer.CurrentCultureIgnoreCase));
                    // Only matched blocks other than the head row are removed from daten.Zeilen.
                    foreach (var z in passende.Where(z => z != kopf)) daten.Zeilen.Remove(z);
                }
            }
        }
    }

    /// <summary>
    /// Sucht die Zeilen, deren Stunden zusammen den Tag ergeben; bevorzugt wird die
    /// Auswahl mit den wenigsten Zeilen, die auf Abwesenheit hinweisen. null, wenn
    /// keine Kombination passt.
    /// </summary>
    private static List<Zeitzeile> PassendeBloecke(List<Zeitzeile> kandidaten, decimal stunden)
    {
        List<Zeitzeile> beste = null; int besteAbwesenheit = int.MaxValue;
        // Each bit of maske selects one candidate, so every non-empty subset is tried, e.g. 3
        // candidates give masks 1 to 7.
        for (int maske = 1; maske < (1 << kandidaten.Count); maske++)
        {
            var auswahl = new List<Zeitzeile>();
            for (int i = 0; i < kandidaten.Count; i++) if ((maske & (1 << i)) != 0) auswahl.Add(kandidaten[i]);
            // Subsets whose total duration differs from the target by more than 0.03 hours, under
            // two minutes, are skipped.
            if (Math.Abs(auswahl.Sum(z => Dauer(z)) - stunden) > 0.03m) continue;
            int abwesenheit = auswahl.Count(z => KeineArbeit.Any(k => z.Beschreibung.IndexOf(k, StringComparison.CurrentCultureIgnoreCase) >= 0));
            // Fewer absence rows win; on a tie the subset with more rows replaces the best, and
            // with equal row counts the earlier subset stays.
            if (abwesenheit < besteAbwesenheit || (abwesenheit == besteAbwesenheit && beste != null && auswahl.Count > beste.Count)) { beste = auswahl; besteAbwesenheit = abwesenheit; }
        }
        return beste;
    }

    private static decimal Dauer(Zeitzeile zeile)
    {
        TimeSpan span = zeile.Bis.Value - zeile.Von.Value;
        // A block ending at or before its start is taken to cross midnight, e.g. 22:00 to 06:00
        // gives 8 hours; equal times give 24 hours.
        if (span <= TimeSpan.Zero) span += TimeSpan.FromDays(1);
        return (decimal)span.TotalHours;
    }
}
