using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TalraRio.Kern
{
    /// <summary>
    /// Liest und schreibt Handzettel: Zeitnachweise, die der Benutzer von Hand erfasst. Sie werden wie eine
    /// eingelesene Datei behandelt.
    /// </summary>
    /// <remarks>
    /// Handzettel werden in einem Textformat mit der Endung <c>.zeitnachweis</c> abgelegt.
    /// </remarks>
    public static class Handeingabe
    {
        /// <summary>Die Endung der Dateien, in denen Handzettel abgelegt werden.</summary>
        public const string Endung = ".zeitnachweis";

        /// <summary>Prüft, ob die Datei ein von Hand erfasster Zeitnachweis ist.</summary>
        public static bool IstHandzettel(string datei)
        {
            // Path.GetExtension keeps the dot, so this compares against ".zeitnachweis" in any
            // case.
            return string.Equals(Path.GetExtension(datei), Endung, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Die Kürzel der Abwesenheiten in der Reihenfolge, in der sie angeboten werden.</summary>
        /// <remarks>
        /// Je Eintrag: das Kürzel, die Beschreibung und ob der Tag damit als voll geleistet gilt,
        /// die Abwesenheit also das Soll des Tages füllt.
        /// </remarks>
        public static readonly IList<Tuple<string, string, bool>> Kuerzel =
            new List<Tuple<string, string, bool>>
            {
                Tuple.Create("U", "Urlaub", true),
                Tuple.Create("K", "Krankheit", true),
                Tuple.Create("ZA", "Gleitzeitausgleich", false),
                Tuple.Create("FT", "Feiertag", true),
                Tuple.Create("A", "Arzt", true),
                Tuple.Create("ER", "Ersatzruhe", false)
            }.AsReadOnly();

        /// <summary>
        /// Findet zum Kürzel die Bedeutung und die Art des Anspruchs. Groß- und Kleinschreibung spielen keine Rolle.
        /// </summary>
        public static Tuple<string, string, bool> KuerzelZu(string text)
        {
            string k = (text ?? string.Empty).Trim();
            return Kuerzel.FirstOrDefault(t => string.Equals(t.Item1, k, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Liest eine Uhrzeit wie <c>7:30</c>, <c>07,30</c> oder <c>730</c>; <c>24:00</c> ist als Ende eines Dienstes erlaubt.
        /// Das Ergebnis ist leer, wenn nichts angegeben ist.
        /// </summary>
        public static bool UhrzeitLesen(string text, out TimeSpan? zeit)
        {
            zeit = null;
            // Dots and commas count as the separator, so "07,30" and "07.30" read like "07:30".
            string ziffern = (text ?? string.Empty).Trim().Replace('.', ':').Replace(',', ':');
            // Empty input succeeds with no time, so a blank field is not an error.
            if (ziffern.Length == 0)
                return true;
            int stunden, minuten = 0;
            if (ziffern.Contains(":"))
            {
                string[] teil = ziffern.Split(':');
                // Missing minute digits are padded on the right, so "7:3" reads as 7:30, not 7:03.
                if (teil.Length != 2 || !int.TryParse(teil[0], out stunden) || !int.TryParse(teil[1].PadRight(2, '0'), out minuten))
                    return false;
            }
            else
            {
                if (!ziffern.All(char.IsDigit) || ziffern.Length > 4)
                    return false;
                if (ziffern.Length <= 2)
                    stunden = int.Parse(ziffern, CultureInfo.InvariantCulture);
                else
                {
                    // Without a separator the last two digits are minutes: "730" gives 7:30,
                    // "1230" gives 12:30, and one or two digits are whole hours.
                    stunden = int.Parse(ziffern.Substring(0, ziffern.Length - 2), CultureInfo.InvariantCulture);
                    minuten = int.Parse(ziffern.Substring(ziffern.Length - 2), CultureInfo.InvariantCulture);
                }
            }
            // This check runs before the range check, which would otherwise reject hour 24.
            if (stunden == 24 && minuten == 0)
            {
                zeit = TimeSpan.FromHours(24);
                return true;
            }
            if (stunden < 0 || stunden > 23 || minuten < 0 || minuten > 59)
                return false;
            zeit = new TimeSpan(stunden, minuten, 0);
            return true;
        }

        /// <summary>
        /// Liest die Pause als Stunden. Angegeben wird sie als Minuten (<c>30</c>), als Dezimalzahl
        /// (<c>0,5</c>) oder als Zeit (<c>0:30</c>).
        /// </summary>
        public static bool PauseLesen(string text, out decimal stunden)
        {
            stunden = 0;
            string ziffern = (text ?? string.Empty).Trim();
            if (ziffern.Length == 0)
                return true;
            if (ziffern.Contains(":"))
            {
                TimeSpan? pause;
                if (!UhrzeitLesen(ziffern, out pause) || pause == null)
                    return false;
                stunden = Math.Round((decimal)pause.Value.TotalHours, 2);
                return true;
            }
            decimal zahl;
            // A dot becomes a comma first, so "0.5" and "0,5" both parse under de-AT as half an
            // hour.
            if (!decimal.TryParse(ziffern.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("de-AT"), out zahl) || zahl < 0)
                return false;
            // Whole numbers from 5 up are read as minutes, anything else as hours: "30" gives
            // 0.50, "45" gives 0.75, while "4" stays 4 hours and "0,5" stays 0.5.
            stunden = zahl >= 5 && zahl == Math.Floor(zahl) ? Math.Round(zahl / 60, 2) : zahl;
            // The limit applies after the minutes conversion, so "1440" (24.00 h) passes and
            // "1500" does not.
            return stunden <= 24;
        }

        /// <summary>Die Uhrzeit so, wie sie der Zeitnachweis führt: <c>07:30</c>, <c>24:00</c>.</summary>
        public static string Zeit(TimeSpan? zeit)
        {
            if (zeit == null)
                return string.Empty;
            // A 24-hour TimeSpan has Days 1 and Hours 0, so "hh\:mm" would print "00:00"; this
            // keeps "24:00" readable back as the end of the day.
            return zeit.Value.TotalHours >= 24
                ? "24:00"
                : zeit.Value.ToString("hh\\:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rechnet die Dienstzeit eines Tages aus Arbeit und Pause. Ein Abschnitt kann über Mitternacht gehen; dann liegt das Ende vor dem Beginn.
        /// </summary>
        public static decimal Stunden(Handtag tag)
        {
            decimal arbeit = Dauer(tag.Von, tag.Bis) + Dauer(tag.Von2, tag.Bis2);
            decimal netto = arbeit - tag.Pause;
            // A pause longer than the work yields 0 rather than negative hours.
            return netto > 0 ? Math.Round(netto, 2) : 0;
        }

        private static decimal Dauer(TimeSpan? von, TimeSpan? bis)
        {
            if (von == null || bis == null)
                return 0;
            // An end at or before the start counts as the next day: 22:00 to 06:00 gives 8 hours,
            // and equal times give 24 hours.
            TimeSpan ende = bis.Value <= von.Value ? bis.Value + TimeSpan.FromDays(1) : bis.Value;
            return (decimal)(ende - von.Value).TotalHours;
        }

        /// <summary>
        /// Schreibt den Zeitnachweis als UTF-8-Text mit BOM, zuerst in eine temporäre Datei, die dann die Zieldatei ersetzt.
        /// </summary>
        public static void Schreibe(Handzettel zettel, string datei)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("TalraRio-Zeitnachweis, von Hand erfasst");
            text.AppendLine("Klient;" + Feld(zettel.Klient));
            text.AppendLine("Mitarbeiter;" + Feld(zettel.Mitarbeiter));
            text.AppendLine("Personalnummer;" + Feld(zettel.Personalnummer));
            text.AppendLine("Monat;" + zettel.Monat.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            text.AppendLine("Tag;Von;Bis;Von2;Bis2;Pause;Kuerzel");
            // Empty days are not written; the rest are ordered by date.
            foreach (Handtag t in zettel.Tage.Where(t => !t.Leer).OrderBy(t => t.Datum))
                text.AppendLine(string.Join(";",
                    t.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Zeit(t.Von),
                    Zeit(t.Bis),
                    Zeit(t.Von2),
                    Zeit(t.Bis2),
                    t.Pause.ToString("0.00", CultureInfo.InvariantCulture),
                    Feld(t.Kuerzel)));
            string vorher = datei + ".tmp";
            // The whole text goes to a temporary file first, so a failed write leaves the existing
            // file as it was.
            File.WriteAllText(vorher, text.ToString(), new UTF8Encoding(true));
            if (File.Exists(datei))
                File.Replace(vorher, datei, null);
            else
                File.Move(vorher, datei);
        }

        /// <summary>
        /// Liest einen Zeitnachweis so weit auf, wie das möglich ist.
        /// </summary>
        /// <remarks>Eine Tageszeile, die sich nicht lesen lässt, wird übergangen, statt den ganzen Zettel abzuweisen.</remarks>
        public static Handzettel LiesZettel(string datei)
        {
            Handzettel zettel = new Handzettel();
            foreach (string zeile in File.ReadAllLines(datei, Encoding.UTF8))
            {
                string[] t = zeile.Split(';');
                // The title line and the column header match no case and fail the date check
                // below, so reading skips them.
                switch (t[0])
                {
                    case "Klient":
                        zettel.Klient = t.Length > 1 ? t[1] : string.Empty;
                        continue;
                    case "Mitarbeiter":
                        zettel.Mitarbeiter = t.Length > 1 ? t[1] : string.Empty;
                        continue;
                    case "Personalnummer":
                        zettel.Personalnummer = t.Length > 1 ? t[1] : string.Empty;
                        continue;
                    case "Monat":
                        // A malformed month throws rather than being skipped.
                        zettel.Monat = DateTime.ParseExact(t[1], "yyyy-MM", CultureInfo.InvariantCulture);
                        continue;
                }
                DateTime datum;
                decimal pause;
                // A line needs all seven fields, a date in yyyy-MM-dd and a pause; otherwise it is ignored.
                if (t.Length < 7 || !DateTime.TryParseExact(t[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out datum)
                    || !decimal.TryParse(t[5], NumberStyles.Number, CultureInfo.InvariantCulture, out pause))
                    continue;
                TimeSpan? von, bis, von2, bis2;
                // Results are not checked, so an unreadable time becomes an empty time.
                UhrzeitLesen(t[1], out von);
                UhrzeitLesen(t[2], out bis);
                UhrzeitLesen(t[3], out von2);
                UhrzeitLesen(t[4], out bis2);
                zettel.Tage.Add(new Handtag
                {
                    Datum = datum,
                    Von = von,
                    Bis = bis,
                    Von2 = von2,
                    Bis2 = bis2,
                    Pause = pause,
                    Kuerzel = t[6].Trim()
                });
            }
            // Without a Monat line the month keeps its default DateTime.MinValue.
            if (zettel.Monat == DateTime.MinValue)
                throw new InvalidDataException("Die Datei nennt keinen Monat. Ist sie ein von Hand erfasster Zeitnachweis?");
            return zettel;
        }

        /// <summary>
        /// Wandelt einen Zettel in einen eingelesenen Monat um, der wie eine Datei behandelt wird.
        /// </summary>
        /// <remarks>
        /// Die Stunden werden aus Beginn, Ende und Pause nachgerechnet. Was nicht zu rechnen ist, wird als Warnung gemeldet.
        /// </remarks>
        public static GelesenerMonat Lies(string datei)
        {
            Handzettel zettel = LiesZettel(datei);
            Monatsdaten monat = new Monatsdaten
            {
                Klient = zettel.Klient,
                Mitarbeiter = zettel.Mitarbeiter,
                Personalnummer = zettel.Personalnummer,
                Monat = new DateTime(zettel.Monat.Year, zettel.Monat.Month, 1),
                VonHand = true
            };
            List<string> warnungen = new List<string>();
            foreach (Handtag t in zettel.Tage.OrderBy(t => t.Datum))
            {
                if (t.Von != null && t.Bis != null)
                {
                    monat.Zeilen.Add(new Zeitzeile
                    {
                        Datum = t.Datum,
                        Beschreibung = "Arbeit",
                        Von = t.Von,
                        Bis = t.Von2 != null && t.Bis2 != null ? t.Bis2 : t.Bis,
                        PauseStunden = t.Pause,
                        StundenLautNachweis = Stunden(t),
                        NettoAnwesenheit = Stunden(t)
                    });
                    if (t.Von2 != null && t.Bis2 != null)
                    {
                        // Zwei Abschnitte eines Tages bleiben eine Zeile; die Abschnitte stehen in den Blöcken.
                        List<KeyValuePair<TimeSpan, TimeSpan>> bloecke = monat.Zeilen[monat.Zeilen.Count - 1].Bloecke;
                        bloecke.Add(new KeyValuePair<TimeSpan, TimeSpan>(t.Von.Value, t.Bis.Value));
                        bloecke.Add(new KeyValuePair<TimeSpan, TimeSpan>(t.Von2.Value, t.Bis2.Value));
                    }
                }
                else if ((t.Von != null) != (t.Bis != null))
                    warnungen.Add(string.Format(CultureInfo.CurrentCulture,
                        "{0:dd.MM.}: Beginn oder Ende fehlt, der Tag wurde nicht gerechnet.", t.Datum));
                if ((t.Von2 != null || t.Bis2 != null) && (t.Von == null || t.Bis == null || t.Von2 == null || t.Bis2 == null))
                    warnungen.Add(string.Format(CultureInfo.CurrentCulture,
                        "{0:dd.MM.}: Beginn oder Ende fehlt, der zweite Abschnitt wurde nicht gerechnet.", t.Datum));
                Tuple<string, string, bool> kuerzel = KuerzelZu(t.Kuerzel);
                if (kuerzel != null)
                    monat.Zeilen.Add(new Zeitzeile
                    {
                        Datum = t.Datum,
                        Beschreibung = kuerzel.Item2
                    });
                else if (!string.IsNullOrWhiteSpace(t.Kuerzel))
                    warnungen.Add(string.Format(CultureInfo.CurrentCulture,
                        "{0:dd.MM.}: Das Kürzel „{1}“ ist unbekannt und wurde übergangen.", t.Datum, t.Kuerzel));
            }
            return new GelesenerMonat(monat, warnungen);
        }

        /// <summary>
        /// Setzt in von Hand erfasste Monate und in Monate, deren Soll aus dem Arbeitszeitmodell kommt,
        /// das Soll je Tag und die Abwesenheitsstunden ein.
        /// </summary>
        /// <remarks>
        /// Je Tag trägt nur die erste Zeile das Soll. Eine Abwesenheit, die den Tag als voll geleistet
        /// gelten lässt, erhält das Soll des Tages als Abwesenheitsstunden.
        /// </remarks>
        /// <param name="daten">Der eingelesene Monat.</param>
        /// <param name="modellAm">Das Arbeitszeitmodell, das für das Datum gilt.</param>
        public static void SollErgaenzen(Monatsdaten daten, Func<DateTime, Arbeitszeitmodell> modellAm)
        {
            if (daten == null || !(daten.VonHand || daten.SollAusModell) || modellAm == null)
                return;
            foreach (IGrouping<DateTime, Zeitzeile> tag in daten.Zeilen.GroupBy(z => z.Datum.Date))
            {
                Arbeitszeitmodell modell = modellAm(tag.Key);
                // Without a model the day's target is 0.
                decimal soll = modell == null ? 0m : SollAm(modell, tag.Key);
                bool sollGesetzt = false;
                foreach (Zeitzeile zeile in tag)
                {
                    // Only the first line of a day carries the target, so a work line plus an
                    // absence line do not count it twice.
                    zeile.SollStunden = sollGesetzt ? 0m : soll;
                    sollGesetzt = true;

                    // The lookup goes by description, because the lines keep the description, not
                    // the code.
                    Tuple<string, string, bool> k = Kuerzel.FirstOrDefault(t => t.Item2 == zeile.Beschreibung);
                    // Every line of a full-day absence gets the day's target as absence hours,
                    // including lines after the first.
                    zeile.AbwesenheitStunden = k != null && k.Item3 ? soll : 0m;
                }
            }
        }

        /// <summary>Das Soll für den Tag; am Wochenende keines, außer die Vorlage des Modells legt die Tage fest.</summary>
        private static decimal SollAm(Arbeitszeitmodell modell, DateTime tag)
        {
            // Weekends get a target only when the model's template sets the days.
            if ((tag.DayOfWeek == DayOfWeek.Saturday || tag.DayOfWeek == DayOfWeek.Sunday) &&
                (modell.Vorlage == null || !modell.Vorlage.TageGesetzt))
                return 0m;
            return modell.NormalarbeitszeitAm(tag);
        }

        /// <summary>
        /// Entfernt Zeilenumbrüche und Semikolons aus einem Freitext.
        /// </summary>
        /// <remarks>
        /// Sie würden sonst die Zeile im Zeitnachweis zerlegen.
        /// </remarks>
        private static string Feld(string text)
        {
            // The semicolon is the field separator of the file, so it becomes a comma.
            return (text ?? string.Empty).Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
