/*
 * Reads a timesheet file into uniform rows of cells, each cell holding its text and a horizontal
 * position, so column matching later works the same way for PDF, CSV and Excel input. The
 * extension picks the reader: .csv and .txt are decoded as text and split as CSV, .xlsx and .xls
 * go through ExcelDataReader, and anything else is opened as PDF with PdfPig. For PDF the position
 * comes from the word's bounding box. For CSV and Excel it is the zero-based column index, so
 * Links and Rechts are equal. Tabular sources put every row on page 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;

namespace TalraRio.Kern
{
    /// <summary>
    /// Eine Zelle einer eingelesenen Zeile mit ihrer waagrechten Lage.
    /// </summary>
    public class Rohzelle
    {
        public string Text { get; set; }
        public double Links { get; set; }
        public double Rechts { get; set; }
        /// <summary>
        /// Midpoint of the cell; Links 100 and Rechts 140 give 120. For tabular input it equals the
        /// column index.
        /// </summary>
        public double Mitte { get { return (Links + Rechts) / 2; } }
    }

    public class Rohzeile
    {
        public Rohzeile()
        {
            Zellen = new List<Rohzelle>();
        }

        public List<Rohzelle> Zellen { get; private set; }
        public int Seite { get; set; }
        /// <summary>
        /// Empty cell texts are dropped before joining, so the CSV row "a;;b" reads as "a b".
        /// </summary>
        public string Text { get { return string.Join(" ", Zellen.Select(z => z.Text).Where(t => t.Length > 0)); } }

        public override string ToString()
        {
            return Text;
        }
    }

    public static class Rohdaten
    {
        /// <summary>
        /// Tabellen und Kalkulationen, die zeilenweise mit Spalten vorliegen.
        /// </summary>
        public static bool IstTabelle(string datei)
        {
            // A null name yields an empty extension and false. .txt is not counted here, although
            // Lies reads it as CSV.
            string erweiterung = Path.GetExtension(datei ?? string.Empty).ToLowerInvariant();
            return erweiterung == ".csv" || erweiterung == ".xlsx" || erweiterung == ".xls";
        }

        public static List<Rohzeile> Lies(string datei)
        {
            // The extension is lowercased, so ".CSV" matches. Any unlisted extension, or none,
            // goes to the PDF reader.
            string erweiterung = Path.GetExtension(datei).ToLowerInvariant();
            if (erweiterung == ".csv" || erweiterung == ".txt")
            {
                return AusCsv(TextLesen(datei));
            }
            if (erweiterung == ".xlsx" || erweiterung == ".xls")
            {
                return AusExcel(datei);
            }
            return AusPdf(datei);
        }

        private static List<Rohzeile> AusPdf(string datei)
        {
            List<Rohzeile> ergebnis = new List<Rohzeile>();

            // The rows keep only text and coordinates, so they stay usable after the document is
            // disposed at the end of this block.
            using (PdfDocument dokument = PdfDocument.Open(datei))
            {
                int seite = 0;
                foreach (var pdfSeite in dokument.GetPages())
                {
                    seite++;
                    // Each line yielded for the page becomes one row, in the order yielded, with
                    // one cell per word.
                    foreach (var zeile in ZeitnachweisLeser.ZeilenDerSeite(pdfSeite))
                    {
                        Rohzeile rohzeile = new Rohzeile() { Seite = seite };
                        foreach (var wort in zeile)
                        {
                            rohzeile.Zellen.Add(new Rohzelle()
                            {
                                Text = wort.Text,
                                Links = wort.BoundingBox.Left,
                                Rechts = wort.BoundingBox.Right
                            });
                        }
                        ergebnis.Add(rohzeile);
                    }
                }
            }

            return ergebnis;
        }

        private static string TextLesen(string datei)
        {
            byte[] bytes = File.ReadAllBytes(datei);
            try
            {
                // The second constructor argument makes invalid bytes throw, which is what
                // triggers the CP1252 fallback. GetString does not strip a byte order mark, so a
                // leading U+FEFF is trimmed here.
                return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                // Aus Excel gespeicherte CSV-Dateien sind im Windows-Standard,
                // also CP1252, und nicht UTF-8.
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
        }

        public static List<Rohzeile> AusCsv(string text)
        {
            // All line endings are reduced to \n before splitting.
            string[] zeilen = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string probe = string.Join("\n", zeilen.Take(20));
            // The separator is whichever of semicolon, tab or comma occurs most often in the first
            // 20 lines, counting characters inside quotes too. OrderByDescending keeps the array
            // order on ties, so semicolon wins a tie and is also used when none occur. Ten
            // semicolons against thirty commas picks the comma.
            char trenner = new[] { ';', '\t', ',' }.OrderByDescending(t => probe.Count(c => c == t)).First();

            List<Rohzeile> ergebnis = new List<Rohzeile>();
            // Blank lines are skipped, so row positions no longer match file line numbers.
            foreach (string zeile in zeilen.Where(z => z.Trim().Length > 0))
            {
                Rohzeile rohzeile = new Rohzeile() { Seite = 1 };
                int spalte = 0;
                foreach (string wert in Zerlegen(zeile, trenner))
                {
                    // CSV hat keine Koordinaten, die Spaltennummer erfüllt dieselbe
                    // Aufgabe beim Zuordnen.
                    rohzeile.Zellen.Add(new Rohzelle() { Text = wert.Trim(), Links = spalte, Rechts = spalte });
                    spalte++;
                }
                ergebnis.Add(rohzeile);
            }
            return ergebnis;
        }

        /// <summary>Trennzeichen in Anführungszeichen bleiben Teil des Textes.</summary>
        private static IEnumerable<string> Zerlegen(string zeile, char trenner)
        {
            StringBuilder feld = new StringBuilder();
            bool inAnfuehrung = false;
            // A quote toggles the quoted state and is not copied; inside quotes, a doubled quote
            // gives one literal quote. The input "x;y";"a""b" splits into x;y and a"b.
            for (int i = 0; i < zeile.Length; i++)
            {
                char c = zeile[i];
                if (c == '"')
                {
                    if (inAnfuehrung && i + 1 < zeile.Length && zeile[i + 1] == '"')
                    {
                        feld.Append('"');
                        i++;
                        continue;
                    }
                    inAnfuehrung = !inAnfuehrung;
                    continue;
                }
                if (c == trenner && !inAnfuehrung)
                {
                    yield return feld.ToString();
                    feld.Clear();
                    continue;
                }
                feld.Append(c);
            }
            // The last field is always returned, so "a;b;" yields three fields, the third empty.
            yield return feld.ToString();
        }

        private static List<Rohzeile> AusExcel(string datei)
        {
            List<Rohzeile> ergebnis = new List<Rohzeile>();

            // FileShare.ReadWrite lets opening succeed while another program holds the file open
            // for writing.
            using (var stream = System.IO.File.Open(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
            {
                // Read only moves through rows of the current sheet, and NextResult is never
                // called, so only the first sheet is read.
                while (reader.Read())
                {
                    Rohzeile rohzeile = new Rohzeile() { Seite = 1 };
                    for (int spalte = 0; spalte < reader.FieldCount; spalte++)
                    {
                        // Excel kennt keine Koordinaten im Raster, die Position im Blatt
                        // erfüllt dieselbe Aufgabe beim Zuordnen der Felder.
                        rohzeile.Zellen.Add(new Rohzelle()
                        {
                            Text = Zellentext(reader.GetValue(spalte)),
                            Links = spalte,
                            Rechts = spalte
                        });
                    }
                    // Rows with only empty cells are dropped, like blank CSV lines.
                    if (rohzeile.Zellen.Any(z => z.Text.Length > 0))
                    {
                        ergebnis.Add(rohzeile);
                    }
                }
            }

            return ergebnis;
        }

        private static string Zellentext(object wert)
        {
            if (wert == null)
            {
                return string.Empty;
            }

            if (wert is DateTime)
            {
                DateTime datum = (DateTime)wert;

                // Reine Uhrzeiten liefert Excel als Datum um 1900.
                if (datum.Year < 1901)
                {
                    return datum.ToString("HH:mm", CultureInfo.InvariantCulture);
                }

                // A value at exactly midnight prints as a date only, for example "03.02.2025";
                // otherwise the time is appended.
                return datum.TimeOfDay == TimeSpan.Zero
                    ? datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                    : datum.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            }

            if (wert is TimeSpan)
            {
                TimeSpan zeit = (TimeSpan)wert;
                // Total hours are not wrapped at 24, so 26 hours 15 minutes gives "26:15".
                return ((int)zeit.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + zeit.Minutes.ToString("00", CultureInfo.InvariantCulture);
            }

            if (wert is double)
            {
                // Austrian format with up to four decimals and no grouping: 7.5 gives "7,5",
                // 1234.5 gives "1234,5".
                return ((double)wert).ToString("0.####", CultureInfo.GetCultureInfo("de-AT"));
            }

            return Convert.ToString(wert, CultureInfo.CurrentCulture).Trim();
        }
    }
}
