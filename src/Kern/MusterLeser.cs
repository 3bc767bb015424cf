/*
 * Turns the raw lines of a work-time sheet into monthly records per person, guided by a pattern
 * (Lesemuster) that names header marks and column headings. Lies first runs Abschnitte, which
 * walks the lines once, splitting them into per-person sections. It reads header values through
 * KopfLesen and learns column positions whenever Ueberschriften recognizes a heading line. Each
 * later row is mapped to those columns by Zuordnen and parsed by EintragAus. Monate then supplies
 * months for rows that carry only a day number, groups rows by month and day, and has TagBauen
 * build the Zeitzeile rows. GuteTage is instance state: Lies resets it and Monate adds to it, so
 * one reader should not serve overlapping calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalraRio.Kern
{
    /// <summary>
    /// Liest ein im Assistenten beschriebenes Arbeitszeitformular.  Das Muster bezeichnet alle
    /// Feldmarken.  Fehlt die Soll-Spalte, kommt das Soll spaeter aus dem Modell.
    /// </summary>
    public class MusterLeser
    {
        /// <summary>
        /// Day.month.year anywhere in the text; the year may have two to four digits, and Datum
        /// rejects three-digit years through its range check.
        /// </summary>
        private static readonly Regex VollesDatum = new Regex(@"(\d{1,2})\.(\d{1,2})\.(\d{2,4})", RegexOptions.Compiled);
        private static readonly Regex IsoDatum = new Regex(@"(\d{4})-(\d{1,2})-(\d{1,2})", RegexOptions.Compiled);
        /// <summary>
        /// Day and month ending in a dot with no year; the lookarounds stop it from matching inside
        /// a full date such as 03.05.2026, because a digit follows the second dot there.
        /// </summary>
        private static readonly Regex TagMonat = new Regex(@"(?<!\d)(\d{1,2})\.(\d{1,2})\.(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// The whole cell must be at most four non-digits followed by a one- or two-digit day and
        /// an optional dot. "Mo 3." gives 3, while a longer weekday prefix such as "Montag 3"
        /// fails.
        /// </summary>
        private static readonly Regex Tagesnummer = new Regex(@"^\D{0,4}?(\d{1,2})\.?$", RegexOptions.Compiled);
        /// <summary>
        /// Hour and two-digit minute split by a colon or a dot; the lookarounds keep it from
        /// matching inside longer digit runs.
        /// </summary>
        private static readonly Regex Uhrzeit = new Regex(@"(?<!\d)(\d{1,2})[:.](\d{2})(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// Month and four-digit year, as in "7/2026" or "07.2026".
        /// </summary>
        private static readonly Regex MonatJahr = new Regex(@"(?<!\d)(\d{1,2})[./](\d{4})(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// Index plus one is the month number; MonatAus rewrites "januar" to "jänner" before
        /// searching, so both spellings find January.
        /// </summary>
        private static readonly string[] Monatsnamen = { "jänner", "februar", "märz", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "dezember" };

        /// <summary>
        /// One parsed table row. Datum is set when the cell holds a full date; otherwise only Tag
        /// is set, and Monate fills in Datum from the section month.
        /// </summary>
        private class Eintrag
        {
            public DateTime? Datum;
            public int Tag;
            public TimeSpan? Beginn, Ende;
            public decimal? Pause, Stunden, Soll;
            public string Beschreibung = string.Empty;
            public string Zeile = string.Empty;
        }

        /// <summary>
        /// One person's block: header values plus the rows collected for it. A Monat read from the
        /// header takes precedence over the months of the rows.
        /// </summary>
        private class Abschnitt
        {
            public DateTime? Monat;
            public string Name = string.Empty;
            public string Personalnummer = string.Empty;
            public string Klient = string.Empty;
            public readonly List<Eintrag> Eintraege = new List<Eintrag>();
            public readonly List<string> Warnungen = new List<string>();
        }

        /// <summary>Gelesene Tage des letzten Laufs.</summary>
        public int GuteTage { get; private set; }

        /// <summary>
        /// Loads the raw lines of the file through Rohdaten and reads them with the pattern.
        /// </summary>
        public List<GelesenerMonat> Lies(Lesemuster muster, string datei)
        {
            return Lies(muster, Rohdaten.Lies(datei));
        }

        public List<GelesenerMonat> Lies(Lesemuster muster, List<Rohzeile> zeilen)
        {
            if (muster == null) throw new ArgumentNullException("muster");
            List<Abschnitt> abschnitte = Abschnitte(muster, zeilen);
            List<GelesenerMonat> monate = new List<GelesenerMonat>();
            // Reset before the sections are turned into months. AddRange enumerates the lazy
            // Monate iterator in full, so GuteTage is final when Lies returns.
            GuteTage = 0;
            foreach (Abschnitt abschnitt in abschnitte)
            {
                monate.AddRange(Monate(muster, abschnitt));
            }
            return monate;
        }

        /// <summary>
        /// Gelesene Tage aus Rohzeilen und Muster, die der Assistent live bewertet.  Fehler ergeben 0.
        /// </summary>
        public static int Bewerten(Lesemuster muster, List<Rohzeile> zeilen)
        {
            try
            {
                // A fresh reader each time, so the score never mixes with another run's GuteTage.
                // Any exception, including a missing pattern, yields 0 through the catch.
                MusterLeser leser = new MusterLeser();
                leser.Lies(muster, zeilen);
                return leser.GuteTage;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Single pass over the lines. Outside the JeBuchung layout, rows go to the current
        /// section, which a section mark can close. In JeBuchung, rows are grouped by a key taken
        /// from their own columns.
        /// </summary>
        private List<Abschnitt> Abschnitte(Lesemuster muster, List<Rohzeile> zeilen)
        {
            List<Abschnitt> abschnitte = new List<Abschnitt>();
            // Only used in the JeBuchung layout: maps the personnel number, or the name, to its
            // section, ignoring case.
            Dictionary<string, Abschnitt> nachDatei = new Dictionary<string, Abschnitt>(StringComparer.CurrentCultureIgnoreCase);
            Abschnitt aktuell = null;
            Dictionary<Musterfeld, double> spalten = null;
            // A blank NeuerAbschnitt falls back to the label of the Name field, so in a file
            // holding every person, each name header starts a new person.
            string marke = muster.NeuerAbschnitt.Trim().Length > 0
                ? muster.NeuerAbschnitt.Trim()
                : muster.Beschriftung(Musterfeld.Name);
            bool tabelle = muster.Quelle == Musterquelle.Tabelle;
            int seite = -1;
            int zeileAufSeite = 0;
            foreach (Rohzeile rohzeile in zeilen)
            {
                string text = rohzeile.Text;
                // Line counter within the page, starting at 1 and restarting when the page
                // changes; pages 1, 1, 2 give 1, 2, 1. KopfLesen matches "#n" labels against it.
                zeileAufSeite = rohzeile.Seite == seite ? zeileAufSeite + 1 : 1;
                seite = rohzeile.Seite;

                // Alle in einer Datei: jede vorkommende Marke beginnt einen neuen Abschnitt,
                // sofern der bisherige schon Inhalt hat.
                if (muster.Aufbau == Musteraufbau.AlleInEinerDatei && marke.Length > 0 && Enthaelt(text, marke) && aktuell != null)
                {
                    // A section with neither rows nor a name stays open, so a mark repeated before
                    // any content does not create empty sections.
                    if (aktuell.Eintraege.Count > 0 || aktuell.Name.Length > 0)
                    {
                        aktuell = null;
                    }
                }
                // Je Buchung kommen die Kopfwerte aus den Spalten, sonst aus dem Kopf.
                if (aktuell == null && muster.Aufbau != Musteraufbau.JeBuchung)
                {
                    // Opens a section on the first line and after each closing mark. In JeBuchung,
                    // aktuell stays null and sections come from the rows.
                    aktuell = new Abschnitt();
                    abschnitte.Add(aktuell);
                }
                if (muster.Aufbau != Musteraufbau.JeBuchung)
                {
                    // Runs on every line, table rows included, so a later line with the same mark
                    // overwrites an earlier header value.
                    KopfLesen(muster, text, zeileAufSeite, aktuell);
                }

                // Spaltenueberschrift erkannt: Spaltenlagen merken.
                Dictionary<Musterfeld, double> ueberschrift = Ueberschriften(muster, rohzeile, tabelle);
                if (ueberschrift != null)
                {
                    // A recognized heading line replaces the column positions and is not read as
                    // data. This lets each page or section bring its own heading.
                    spalten = ueberschrift;
                    continue;
                }
                // Rows before the first heading line are skipped.
                if (spalten == null) continue;

                Dictionary<Musterfeld, string> werte = Zuordnen(rohzeile, spalten, tabelle);
                string datumText;
                werte.TryGetValue(Musterfeld.Datum, out datumText);
                // Rows without text in the date column, such as totals or notes, are skipped.
                if (datumText == null || datumText.Trim().Length == 0)
                {
                    continue;
                }
                Eintrag eintrag = EintragAus(muster, werte, text);
                // EintragAus returns null when neither a date nor a day number 1–31 can be read,
                // and the row is dropped.
                if (eintrag == null)
                {
                    continue;
                }
                Abschnitt ziel = aktuell;
                if (muster.Aufbau == Musteraufbau.JeBuchung)
                {
                    // Schluessel ist die Personalnummer, ohne sie der Name.
                    string spaltenName = Wert(werte, Musterfeld.Name);
                    string nr = Wert(werte, Musterfeld.Personalnummer);
                    // If both the number and the name are empty, the key is empty, so all such
                    // rows share a single section.
                    string schluessel = nr.Length > 0 ? nr : spaltenName;
                    if (!nachDatei.TryGetValue(schluessel, out ziel))
                    {
                        // The header values of a person come from the first row seen for that key.
                        ziel = new Abschnitt { Name = spaltenName, Personalnummer = nr, Klient = Wert(werte, Musterfeld.Klient) };
                        nachDatei[schluessel] = ziel;
                        abschnitte.Add(ziel);
                    }
                }
                ziel.Eintraege.Add(eintrag);
            }
            // Leere Abschnitte (z. B. nur Uebertrag, keine lesbaren Tage) nicht durchreichen.
            return abschnitte.Where(a => a.Eintraege.Count > 0).ToList();
        }

        /// <summary>Kopfwerte "Name: ..." "PersonalNr.: ..." hinter ihrer Marke oder ueber die Zeilennummer "#n".</summary>
        private static void KopfLesen(Lesemuster muster, string text, int zeileAufSeite, Abschnitt abschnitt)
        {
            // All header labels that are text rather than "#n" line numbers. They mark where the
            // value of another label ends.
            List<string> marken = muster.Kopf.Values.Where(b => b != null && b.Trim().Length > 0 && !b.Trim().StartsWith("#"))
                .Select(b => b.Trim()).ToList();
            Musterfeld[] felder = { Musterfeld.Name, Musterfeld.Personalnummer, Musterfeld.Klient, Musterfeld.Monat };
            foreach (Musterfeld feld in felder)
            {
                string marke = muster.Beschriftung(feld);
                if (marke.Length == 0) continue;
                int nummer;
                // A "#n" label takes the whole trimmed line n of each page as the value; with
                // "#2", the second line of every page is used.
                if (marke.StartsWith("#") && int.TryParse(marke.Substring(1), out nummer))
                {
                    if (nummer == zeileAufSeite)
                    {
                        Setzen(abschnitt, feld, text.Trim());
                    }
                    continue;
                }
                // The first case-insensitive occurrence of the label; the value is everything
                // after it.
                int anfang = text.IndexOf(marke, StringComparison.CurrentCultureIgnoreCase);
                if (anfang < 0) continue;
                string rest = text.Substring(anfang + marke.Length);
                // Wert endet vor der naechsten Marke.
                int ende = rest.Length;
                // The value is cut at the nearest other label. With labels "Name" and
                // "PersonalNr.", the line "Name: A B PersonalNr.: 12" gives rest ": A B
                // PersonalNr.: 12", cut to ": A B ", which becomes "A B".
                foreach (string andere in marken.Where(m => !string.Equals(m, marke, StringComparison.CurrentCultureIgnoreCase)))
                {
                    int schnitt = rest.IndexOf(andere, StringComparison.CurrentCultureIgnoreCase);
                    if (schnitt >= 0 && schnitt < ende)
                    {
                        ende = schnitt;
                    }
                }
                // Trimming, then dropping leading colons, removes the separator between label and
                // value.
                string wert = rest.Substring(0, ende).Trim().TrimStart(':').Trim();
                // An empty value leaves any earlier value of the field unchanged.
                if (wert.Length == 0) continue;
                Setzen(abschnitt, feld, wert);
            }
        }

        private static void Setzen(Abschnitt abschnitt, Musterfeld feld, string wert)
        {
            switch (feld)
            {
                case Musterfeld.Name: abschnitt.Name = wert; break;
                // Only the text up to the first space is kept, so "123 Abt" becomes "123".
                case Musterfeld.Personalnummer: abschnitt.Personalnummer = wert.Split(' ')[0]; break;
                case Musterfeld.Klient: abschnitt.Klient = wert; break;
                // An unreadable month keeps the month set earlier.
                case Musterfeld.Monat: abschnitt.Monat = MonatAus(wert) ?? abschnitt.Monat; break;
            }
        }

        /// <summary>Erstes Datum (z. B. 03.07.2026 oder 03.07.26) als Monat; sonst "7/2026" oder Monatsname mit Jahr.</summary>
        public static DateTime? MonatAus(string text)
        {
            // A full date found anywhere wins. With no month passed, DatumAus does not use the
            // day.month form here.
            DateTime? tag = DatumAus(text, null);
            if (tag != null)
            {
                return new DateTime(tag.Value.Year, tag.Value.Month, 1);
            }
            Match m = MonatJahr.Match(text);
            int monat, jahr;
            // Only the month is range-checked; "7/2026" gives 1 July 2026.
            if (m.Success && int.TryParse(m.Groups[1].Value, out monat) && int.TryParse(m.Groups[2].Value, out jahr) && monat >= 1 && monat <= 12)
            {
                return new DateTime(jahr, monat, 1);
            }
            string klein = text.ToLowerInvariant().Replace("januar", "jänner");
            for (int i = 0; i < Monatsnamen.Length; i++)
            {
                if (klein.Contains(Monatsnamen[i]))
                {
                    // The first month name in calendar order that appears in the text is used,
                    // with the first four-digit number in the text as its year; "Juli 2026" gives
                    // 1 July 2026.
                    Match jahrM = Regex.Match(text, @"\d{4}");
                    if (jahrM.Success)
                    {
                        return new DateTime(int.Parse(jahrM.Value, CultureInfo.InvariantCulture), i + 1, 1);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Schaut auf der Zeile, ob die Ueberschriften dort stehen; liefert dann die Lage je Bedeutung.
        /// </summary>
        private static Dictionary<Musterfeld, double> Ueberschriften(Lesemuster muster, Rohzeile zeile, bool tabelle)
        {
            // Position of each heading found on this line, keyed by field.
            Dictionary<Musterfeld, double> lage = new Dictionary<Musterfeld, double>();
            foreach (KeyValuePair<Musterfeld, string> paar in muster.Spalten)
            {
                string marke = (paar.Value ?? string.Empty).Trim();
                if (marke.Length == 0) continue;
                double? x = Lage(zeile, marke, tabelle);
                if (x != null)
                {
                    lage[paar.Key] = x.Value;
                }
            }
            int moeglich = muster.Spalten.Values.Count(v => !string.IsNullOrWhiteSpace(v));
            // Datum must be found, and at least two headings must be found when the pattern
            // defines two or more. With Datum, Beginn and Ende defined, a line showing only
            // "Datum" is not a heading line.
            if (lage.Count < Math.Min(2, moeglich) || lage.Count == 0 || !lage.ContainsKey(Musterfeld.Datum))
            {
                return null;
            }
            if (!tabelle)
            {
                // Uebrige Zellen der Kopfzeile bilden eigene Spalten, damit Werte darunter keiner
                // bekannten Bedeutung zugeordnet werden.
                HashSet<string> woerter = new HashSet<string>(muster.Spalten.Values.Where(v => !string.IsNullOrWhiteSpace(v))
                    .SelectMany(v => v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), StringComparer.CurrentCultureIgnoreCase);
                // Leftover cells get keys from 100 upward, each placed at the cell's middle.
                int laufend = 100;
                foreach (Rohzelle zelle in zeile.Zellen.Where(z => !woerter.Contains(z.Text)))
                {
                    lage[(Musterfeld)(laufend++)] = zelle.Mitte;
                }
            }
            return lage;
        }

        /// <summary>
        /// Table source: left edge of the cell whose trimmed text equals the heading. Text source:
        /// middle of the run of cells that spell the heading word by word.
        /// </summary>
        private static double? Lage(Rohzeile zeile, string ueberschrift, bool tabelle)
        {
            // Tabelle: die Ueberschrift muss genau an einer Zelle stehen.
            if (tabelle)
            {
                Rohzelle rohzelle = zeile.Zellen.FirstOrDefault(z => string.Equals(z.Text.Trim(), ueberschrift, StringComparison.CurrentCultureIgnoreCase));
                return rohzelle != null ? (double?)rohzelle.Links : null;
            }
            // Text: Wort fuer Wort hintereinander, egal wie viele Leerzeichen zwischen ihnen stehen.
            string[] woerter = ueberschrift.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tries every start cell where all words of the heading still fit, and returns the
            // first run that matches.
            for (int a = 0; a + woerter.Length <= zeile.Zellen.Count; a++)
            {
                bool passt = true;
                for (int n = 0; n < woerter.Length && passt; n++)
                {
                    passt = string.Equals(zeile.Zellen[a + n].Text, woerter[n], StringComparison.CurrentCultureIgnoreCase);
                }
                if (passt)
                {
                    // Middle between the left edge of the first word and the right edge of the
                    // last. Words spanning 100 to 180 give 140, which is compared with cell
                    // middles in Zuordnen.
                    return (zeile.Zellen[a].Links + zeile.Zellen[a + woerter.Length - 1].Rechts) / 2;
                }
            }
            return null;
        }

        /// <summary>Tabelle: gleicher Spaltenanfang; Text: die naechste Ueberschrift.</summary>
        private static Dictionary<Musterfeld, string> Zuordnen(Rohzeile zeile, Dictionary<Musterfeld, double> spalten, bool tabelle)
        {
            Dictionary<Musterfeld, string> werte = new Dictionary<Musterfeld, string>();
            foreach (Rohzelle zelle in zeile.Zellen)
            {
                if (zelle.Text.Length == 0) continue;
                Musterfeld? ziel = null;
                if (tabelle)
                {
                    foreach (KeyValuePair<Musterfeld, double> paar in spalten)
                    {
                        // Table cells belong to the heading whose left edge is within 0.1 of their
                        // own. If several match, the last one in the loop wins. A cell matching
                        // none is dropped.
                        if (Math.Abs(paar.Value - zelle.Links) < 0.1)
                        {
                            ziel = paar.Key;
                        }
                    }
                }
                else
                {
                    // Text cells go to the heading whose position is nearest their middle. Because
                    // the comparison is strict, a tie keeps the heading met first. Every non-empty
                    // cell lands somewhere.
                    double bester = double.MaxValue;
                    foreach (KeyValuePair<Musterfeld, double> paar in spalten)
                    {
                        double abstand = Math.Abs(paar.Value - zelle.Mitte);
                        if (abstand < bester)
                        {
                            bester = abstand;
                            ziel = paar.Key;
                        }
                    }
                }
                if (ziel.HasValue)
                {
                    string vorher;
                    // Several cells in one column are joined with a space, so "Arzt" and "Termin"
                    // give "Arzt Termin".
                    werte[ziel.Value] = werte.TryGetValue(ziel.Value, out vorher) ? vorher + " " + zelle.Text : zelle.Text;
                }
            }
            return werte;
        }

        /// <summary>
        /// A missing field gives an empty string, never null, so callers can check Length directly.
        /// </summary>
        private static string Wert(Dictionary<Musterfeld, string> werte, Musterfeld feld)
        {
            string wert;
            return werte.TryGetValue(feld, out wert) ? wert.Trim() : string.Empty;
        }

        private static Eintrag EintragAus(Lesemuster muster, Dictionary<Musterfeld, string> werte, string zeilentext)
        {
            string datum = Wert(werte, Musterfeld.Datum);
            Eintrag eintrag = new Eintrag
            {
                Zeile = zeilentext,
                Datum = DatumAus(datum, null),
                Beschreibung = Wert(werte, Musterfeld.Beschreibung),
            };
            // Ohne volles Datum zaehlt die Tagesnummer; der Monat kommt spaeter aus dem Abschnitt.
            if (eintrag.Datum == null)
            {
                // Fallback for day-only cells. "Mo 3." gives day 3, and "03.05." gives day 3
                // through TagMonat; its month is ignored, since the section month is used later.
                Match tagNr = Tagesnummer.Match(datum);
                // A day and month without a year, such as "03.05.", counts with its day as well.
                if (!tagNr.Success) tagNr = TagMonat.Match(datum);
                int wert;
                // Days outside 1–31 drop the row. Whether the day exists in the month is checked
                // later in Monate.
                if (!tagNr.Success || !int.TryParse(tagNr.Groups[1].Value, out wert) || wert < 1 || wert > 31)
                {
                    return null;
                }
                eintrag.Tag = wert;
            }
            // Unreadable times or hours give null rather than failing the row; TagBauen decides
            // what a row with partial times means.
            eintrag.Beginn = ZeitAus(Wert(werte, Musterfeld.Beginn));
            eintrag.Ende = ZeitAus(Wert(werte, Musterfeld.Ende));
            eintrag.Pause = StundenAus(Wert(werte, Musterfeld.Pause), muster.Stundenformat);
            eintrag.Stunden = StundenAus(Wert(werte, Musterfeld.Stunden), muster.Stundenformat);
            eintrag.Soll = StundenAus(Wert(werte, Musterfeld.Soll), muster.Stundenformat);
            return eintrag;
        }

        /// <summary>Datum lesen: yyyy-mm-dd, dd.mm.yyyy, dd.mm.yy oder, falls das Kopfmonat bekannt ist, dd.mm.</summary>
        public static DateTime? DatumAus(string text, DateTime? monat)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // ISO is tried first, so "2026-07-03" is never read by the day-first pattern.
            Match iso = IsoDatum.Match(text);
            if (iso.Success)
            {
                return Datum(iso.Groups[1].Value, iso.Groups[2].Value, iso.Groups[3].Value);
            }
            Match voll = VollesDatum.Match(text);
            if (voll.Success)
            {
                // A two-digit year is taken as 20yy, so "03.07.26" gives 3 July 2026.
                string jahr = voll.Groups[3].Value.Length == 2 ? "20" + voll.Groups[3].Value : voll.Groups[3].Value;
                return Datum(jahr, voll.Groups[2].Value, voll.Groups[1].Value);
            }
            Match tagMonat = TagMonat.Match(text);
            if (tagMonat.Success && monat != null)
            {
                // Only the year comes from the known month; the month itself comes from the text,
                // so "03.05." with month July 2026 gives 3 May 2026.
                return Datum(monat.Value.Year.ToString(CultureInfo.InvariantCulture), tagMonat.Groups[2].Value, tagMonat.Groups[1].Value);
            }
            return null;
        }

        private static DateTime? Datum(string jahr, string monat, string tag)
        {
            int j, m, t;
            // Years 1990–2100 and real calendar days only; "31.02.2026" gives null instead of
            // throwing.
            if (int.TryParse(jahr, out j) && int.TryParse(monat, out m) && int.TryParse(tag, out t)
                && j >= 1990 && j <= 2100 && m >= 1 && m <= 12 && t >= 1 && t <= DateTime.DaysInMonth(j, m))
            {
                return new DateTime(j, m, t);
            }
            return null;
        }

        /// <summary>Letzte Uhrzeit im Text (hinter dem Datum, wenn eins da ist).</summary>
        public static TimeSpan? ZeitAus(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Datum wegstreichen, damit es nicht als Uhrzeit zaehlt.
            string ohneDatum = IsoDatum.Replace(VollesDatum.Replace(text, " "), " ");
            // The last time in the text wins, so a cell with both date and time gives its time.
            Match m = Uhrzeit.Matches(ohneDatum).Cast<Match>().LastOrDefault();
            int stunde, minute;
            // Hour 24 is accepted, and 24:00 becomes a span of one full day.
            if (m == null || !int.TryParse(m.Groups[1].Value, out stunde) || !int.TryParse(m.Groups[2].Value, out minute) || stunde > 24 || minute > 59)
            {
                return null;
            }
            return new TimeSpan(stunde, minute, 0);
        }

        public static decimal? StundenAus(string text, Stundenformat format)
        {
            // Spaces are removed, and both the ASCII hyphen and the Unicode minus sign count as a
            // negative sign.
            string roh = (text ?? string.Empty).Trim().Replace(" ", string.Empty);
            if (roh.Length == 0) return null;
            bool minus = roh.StartsWith("-") || roh.StartsWith("−");
            roh = roh.TrimStart('-', '−', '+');
            bool mitDoppelpunkt = roh.Contains(":");
            if (format == Stundenformat.StundenMinuten || (format == Stundenformat.Automatisch && mitDoppelpunkt))
            {
                // Hours and minutes are separated by a colon or a dot. "7:30" gives 7.5 and
                // "-1:15" gives -1.25; minutes of 60 or more give null.
                string[] teile = roh.Split(':', '.');
                int stunde, minute;
                if (teile.Length == 2 && int.TryParse(teile[0], out stunde) && int.TryParse(teile[1], out minute) && minute < 60)
                {
                    // With the StundenMinuten format, "7.5" is read as 7 hours 5 minutes, so 7.08
                    // after rounding to two places.
                    decimal wert = stunde + (decimal)minute / 60;
                    return Math.Round(minus ? -wert : wert, 2);
                }
                return null;
            }
            decimal zahl;
            // Decimal hours with a comma or a dot: "7,5" gives 7.5.
            if (decimal.TryParse(roh.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out zahl))
            {
                return minus ? -zahl : zahl;
            }
            return null;
        }

        /// <summary>
        /// Lazy: it assigns dates, adds warnings and updates GuteTage only while the caller
        /// enumerates it.
        /// </summary>
        private IEnumerable<GelesenerMonat> Monate(Lesemuster muster, Abschnitt abschnitt)
        {
            DateTime? monat = abschnitt.Monat;
            if (monat == null)
            {
                // Without a header month, the month holding the most dated rows is used. On a tie,
                // the month met first wins, because LINQ ordering is stable.
                monat = abschnitt.Eintraege
                    .Where(e => e.Datum != null)
                    .GroupBy(e => new DateTime(e.Datum.Value.Year, e.Datum.Value.Month, 1))
                    .OrderByDescending(g => g.Count())
                    .Select(g => (DateTime?)g.Key)
                    .FirstOrDefault();
            }
            List<string> warnungen = new List<string>(abschnitt.Warnungen);
            foreach (Eintrag eintrag in abschnitt.Eintraege.Where(e => e.Datum == null))
            {
                // Day-only rows get the section month. Day 31 in June, or no month at all, leads
                // to a warning, and the row stays undated and is left out below.
                if (monat != null && eintrag.Tag <= DateTime.DaysInMonth(monat.Value.Year, monat.Value.Month))
                {
                    eintrag.Datum = new DateTime(monat.Value.Year, monat.Value.Month, eintrag.Tag);
                }
                else
                {
                    warnungen.Add("Tag ohne Monat, nicht gelesen: " + eintrag.Zeile);
                }
            }
            // Ohne Soll-Spalte kommt das Soll aus dem Modell.
            bool mitSoll = muster.Spalte(Musterfeld.Soll).Length > 0;
            // One record per calendar month present, in ascending order. Rows with full dates
            // outside the header month still produce their own months.
            foreach (IGrouping<DateTime, Eintrag> gruppe in abschnitt.Eintraege.Where(e => e.Datum != null)
                .GroupBy(e => new DateTime(e.Datum.Value.Year, e.Datum.Value.Month, 1))
                .OrderBy(g => g.Key))
            {
                Monatsdaten daten = new Monatsdaten
                {
                    Klient = abschnitt.Klient,
                    Mitarbeiter = abschnitt.Name,
                    Personalnummer = abschnitt.Personalnummer,
                    Monat = gruppe.Key,
                    SollAusModell = !mitSoll,
                };
                // Each month starts with the same earlier warnings, so the day-less warnings
                // appear in every month of the section.
                List<string> tagesWarnungen = new List<string>(warnungen);
                foreach (IGrouping<DateTime, Eintrag> tag in gruppe.GroupBy(e => e.Datum.Value.Date).OrderBy(g => g.Key))
                {
                    TagBauen(muster, daten, tag.Key, tag.ToList(), tagesWarnungen);
                }
                // Tage mit Zeilen, abzueglich der neuen Warnungen dieses Monats.
                GuteTage += daten.Zeilen.Select(z => z.Datum.Date).Distinct().Count();
                GuteTage -= tagesWarnungen.Count - warnungen.Count;
                yield return new GelesenerMonat(daten, tagesWarnungen);
            }
        }

        private static void TagBauen(Lesemuster muster, Monatsdaten daten, DateTime datum, List<Eintrag> eintraege, List<string> warnungen)
        {
            // The first Soll given on the day. sollGesetzt makes sure it lands on one row only, so
            // daily target hours are not counted twice.
            decimal? soll = eintraege.Select(e => e.Soll).FirstOrDefault(s => s != null);
            bool sollGesetzt = false;
            List<Eintrag> zeiten = new List<Eintrag>();
            foreach (Eintrag eintrag in eintraege)
            {
                bool mitZeit = eintrag.Beginn != null && eintrag.Ende != null;
                string artAbwesenheit = muster.ArtZu(eintrag.Beschreibung);
                // A row with an absence description but without both times becomes an absence row.
                // Its hours count as both reported hours and absence hours.
                if (!mitZeit && artAbwesenheit != null)
                {
                    daten.Zeilen.Add(new Zeitzeile
                    {
                        Datum = datum,
                        Beschreibung = artAbwesenheit,
                        StundenLautNachweis = eintrag.Stunden.GetValueOrDefault(),
                        SollStunden = (!sollGesetzt && soll != null ? soll.Value : 0),
                        AbwesenheitStunden = eintrag.Stunden.GetValueOrDefault(),
                    });
                    sollGesetzt = true;
                    continue;
                }
                if (mitZeit)
                {
                    zeiten.Add(eintrag);
                    continue;
                }
                // Exactly one of begin and end present: the row is dropped with a warning, and
                // Monate deducts that warning from GuteTage.
                if ((eintrag.Beginn != null) != (eintrag.Ende != null))
                {
                    warnungen.Add(string.Format(CultureInfo.CurrentCulture, "{0:dd.MM.}: Beginn oder Ende fehlt: {1}", datum, eintrag.Zeile));
                    continue;
                }
                // Rows without times are kept only if they carry a description or nonzero hours.
                if (eintrag.Beschreibung.Length > 0 || eintrag.Stunden.GetValueOrDefault() != 0)
                {
                    daten.Zeilen.Add(new Zeitzeile
                    {
                        Datum = datum,
                        Beschreibung = eintrag.Beschreibung,
                        StundenLautNachweis = eintrag.Stunden.GetValueOrDefault(),
                        SollStunden = (!sollGesetzt && soll != null ? soll.Value : 0),
                    });
                    sollGesetzt = true;
                }
            }
            if (zeiten.Count == 0)
            {
                // A day that has only a Soll still gets a row, so its target hours count.
                if (!sollGesetzt && soll != null)
                {
                    daten.Zeilen.Add(new Zeitzeile { Datum = datum, Beschreibung = string.Empty, SollStunden = soll.Value });
                }
                return;
            }
            // Sorted by begin, so Von is the earliest begin and Bloecke come in time order.
            zeiten = zeiten.OrderBy(e => e.Beginn.Value).ToList();
            decimal pause = zeiten.Sum(e => e.Pause.GetValueOrDefault());
            decimal anwesend = 0;
            decimal? lautNachweis = null;
            foreach (Eintrag eintrag in zeiten)
            {
                // A negative span means the block runs past midnight: 22:00–06:00 gives -16 + 24 =
                // 8.
                decimal gesamt = (decimal)(eintrag.Ende.Value - eintrag.Beginn.Value).TotalHours;
                if (gesamt < 0) gesamt += 24;
                // Each block's own pause is subtracted, floored at zero. PauseStunden reports the
                // sum of all pauses.
                anwesend += Math.Max(0, gesamt - eintrag.Pause.GetValueOrDefault());
                // Stunden laut Nachweis summieren, sofern angegeben.
                if (eintrag.Stunden != null)
                {
                    // Only rows that state hours add to this sum. If any row does, the sum
                    // replaces the computed presence: blocks 08–12 and 13–17 with hours 4 on the
                    // first only give 4, not 8.
                    lautNachweis = (lautNachweis ?? 0) + eintrag.Stunden.Value;
                }
            }
            // The first description that is not an absence kind names the row; otherwise it is
            // "Arbeit".
            string beschreibung = zeiten.Select(e => e.Beschreibung).FirstOrDefault(b => b.Length > 0 && muster.ArtZu(b) == null);
            // Bis is the end of the block that begins last, which for overlapping blocks need not
            // be the latest end.
            Zeitzeile zeitzeile = new Zeitzeile
            {
                Datum = datum,
                Beschreibung = string.IsNullOrEmpty(beschreibung) ? "Arbeit" : beschreibung,
                Von = zeiten.First().Beginn,
                Bis = zeiten.Last().Ende,
                PauseStunden = pause,
                StundenLautNachweis = Math.Round(lautNachweis ?? anwesend, 2),
                NettoAnwesenheit = Math.Round(anwesend, 2),
                SollStunden = (!sollGesetzt && soll != null ? soll.Value : 0),
            };
            // The list of blocks is filled only when there are several, and a single block is
            // described by Von and Bis alone.
            if (zeiten.Count > 1)
            {
                foreach (Eintrag eintrag in zeiten)
                {
                    zeitzeile.Bloecke.Add(new KeyValuePair<TimeSpan, TimeSpan>(eintrag.Beginn.Value, eintrag.Ende.Value));
                }
            }
            daten.Zeilen.Add(zeitzeile);
        }

        private static bool Enthaelt(string text, string teil)
        {
            // Case-insensitive containment under the current culture, matching how header labels
            // are searched in KopfLesen.
            return text.IndexOf(teil, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
