/*
 * Turns a set of evaluations into one flat list of layout pieces and renders that list three ways:
 * paged printing through a PrintDocument, an HTML fragment and tab-separated text. StueckeBauen
 * builds the list lazily, one evaluation after another in sorted order, through a chain of
 * Anfuegen methods that the print selection switches on and off. TexteNachhinten then moves the
 * free paragraphs of each sheet into an appended explanations section, and ZahlenspaltenMarkieren
 * fixes column alignment from the finished rows. Printing paginates in two passes: the first
 * PrintPage call finds every page start with drawing switched off, so the footer can show the page
 * total, and each later call draws one stored page. Erzeuge clears the cached list, while Html and
 * Text reuse whatever list is already built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>
    /// Druckt und exportiert die Auswertung. Der Zeitnachweis samt Kopf wird in
    /// eine Liste von Bausteinen zerlegt, die man zeichnen oder als HTML und
    /// Text ausgeben kann.
    /// </summary>
    internal class Blattdruck
    {
        /// <summary>
        /// Kind of a layout piece; it decides height, drawing, HTML and text output. Seitenwechsel
        /// has no height and draws nothing; Seite treats it as a forced break, Html as a horizontal
        /// rule and Text as a dashed line.
        /// </summary>
        private enum Art { Titel, Kopfzeile, Linie, Tabellenkopf, Tabellenzeile, Summe, Ueberschrift, Absatz, Abstand, Seitenwechsel }

        /// <summary>
        /// Evaluations in print order, sorted once in the constructor; each one yields its own
        /// sheet, starting on a new page.
        /// </summary>
        private readonly List<Auswertung> blaetter;
        /// <summary>
        /// Print selection; the constructor never leaves it null, so its flags are read without
        /// checks.
        /// </summary>
        private readonly Druckauswahl auswahl;
        /// <summary>
        /// Flat list of pieces for all evaluations. Null means not built yet: StueckeBauen fills it
        /// on first use, and Erzeuge sets it back to null so the next print rebuilds it.
        /// </summary>
        private List<Stueck> stuecke;
        /// <summary>
        /// Evaluation currently being turned into pieces. AufWunschAusbezahlt reads its file and
        /// data, so StueckeFuer sets it before any Anfuegen method runs.
        /// </summary>
        private Auswertung aktuelle;
        /// <summary>
        /// Zero-based index of the next page to draw. Once Drucke increments it, it equals the
        /// number of the page just drawn, which Fusszeile prints.
        /// </summary>
        private int seite;
        /// <summary>
        /// Index in stuecke where the current evaluation's pieces begin, after its page break.
        /// PersonalverrechnungAnfuegen compares the list length with it to find out whether a sheet
        /// already stands in front.
        /// </summary>
        private int blattBeginn;
        /// <summary>
        /// Index of the first piece of every page, computed once in the first PrintPage call; its
        /// count is the page total. BeginPrint clears it so each print run paginates again.
        /// </summary>
        private List<int> seitenanfaenge;
        /// <summary>
        /// Footer text with date, time and editor. It is fixed at BeginPrint, so every page of one
        /// run shows the same time.
        /// </summary>
        private string erstellt;
        /// <summary>
        /// Culture used for all number and date formatting and for weekday and month names.
        /// </summary>
        private readonly CultureInfo kultur = CultureInfo.CurrentCulture;
        /// <summary>
        /// Rate labels for the surcharge cells. ZuschlagszeitenAnfuegen replaces them from the
        /// agreement before Zuschlagsspalten reads them, and they also head the overtime summary
        /// table.
        /// </summary>
        private string zuschlagGrund = "50 %";
        private string zuschlagErhoeht = "100 %";

        /// <summary>
        /// Takes a snapshot of the evaluations sorted by employee name, ignoring case under the
        /// current culture, so the page order does not depend on the caller's order. A null
        /// selection becomes a default Druckauswahl.
        /// </summary>
        public Blattdruck(IEnumerable<Auswertung> auswertungen, Druckauswahl auswahl)
        {
            blaetter = auswertungen.OrderBy(a => a.Mitarbeiter, StringComparer.CurrentCultureIgnoreCase).ToList();
            this.auswahl = auswahl ?? new Druckauswahl();
        }

        /// <summary>
        /// Creates a fresh print document and clears the cached pieces and pagination, so changes
        /// in the evaluations or the selection show up. The pieces themselves are built lazily in
        /// the first PrintPage call. Landscape comes from the selection; the resulting margin width
        /// decides where right-anchored columns sit and how far fixed ones scale.
        /// </summary>
        public PrintDocument Erzeuge()
        {
            stuecke = null;
            seite = 0;
            seitenanfaenge = null;
            var dokument = new PrintDocument
            {
                DocumentName = "TalraRio",
                DefaultPageSettings = { Landscape = auswahl.Querformat }
            };
            // BeginPrint fires at the start of each print run, so the page counter and page starts
            // are reset here as well. Without this reset, a second run on the same document would
            // start behind the last page.
            dokument.BeginPrint += (sender, e) =>
            {
                seite = 0;
                seitenanfaenge = null;
                erstellt = string.Format(kultur, "Erstellt am {0:dd.MM.yyyy} um {0:HH:mm} Uhr von {1}",
                    DateTime.Now, string.IsNullOrWhiteSpace(auswahl.Bearbeiter) ? Environment.UserName : auswahl.Bearbeiter.Trim());
            };
            // Each PrintPage event draws one page; Drucke sets HasMorePages to keep the events
            // coming.
            dokument.PrintPage += Drucke;
            return dokument;
        }

        // ------------------------------------------------------------ Bausteine

        private sealed class Stueck
        {
            /// <summary>
            /// Default column starts for tables built without their own layout. Values below
            /// VonRechts are measured from the left margin and scaled by Faktor.
            /// </summary>
            private static readonly float[] Standardspalten = { 0f, 110f, 230f, 380f, 480f };
            /// <summary>
            /// Matches one of the seven two-letter weekday names, one space, and a day.month date
            /// with an optional four-digit year. Zelle draws such a field as two separately placed
            /// parts.
            /// </summary>
            private static readonly Regex WochentagDatum = new Regex(@"^(Mo|Di|Mi|Do|Fr|Sa|So) (\d{2}\.\d{2}\.(\d{4})?)$");
            /// <summary>
            /// The seven weekday prefixes, each with its trailing space; Zelle measures the widest
            /// one so the date after it always starts at the same x.
            /// </summary>
            private static readonly string[] Wochentage = { "Mo ", "Di ", "Mi ", "Do ", "Fr ", "Sa ", "So " };
            /// <summary>
            /// Number test for IstZahl: an optional sign (plus, hyphen or typographic minus), then
            /// plain digits or digits grouped by dots in threes, optional comma decimals and an
            /// optional unit from a fixed list. Example: "1.234,50 Std." and "+2,00" match.
            /// "05.03." does not match, because a dot group needs three digits, so dates stay
            /// left-aligned.
            /// </summary>
            private static readonly Regex Zahlmuster = new Regex(@"^[+\-−]?(\d{1,3}(\.\d{3})+|\d+)(,\d+)?( Std\.| Tage| Euro| %)?$");
            /// <summary>
            /// Table header repeated at the top of a page whenever that page starts with this
            /// piece. It is set on data rows of long tables, so a continued table keeps its column
            /// titles.
            /// </summary>
            public Stueck Kopf { get; set; }

            // Ein Feld, das wie eine Zahl aussieht, wird rechtsbündig gedruckt,
            // damit die Ziffern einer Spalte untereinander stehen.
            // Ausgenommen sind Datum, Wochentag und Anmerkung.
            private const float Zahlenbreite = 70f;

            /// <summary>
            /// True only if the field has at least one non-blank line and every non-empty line
            /// matches Zahlmuster once trimmed. Example: "1,50\n2,00" counts as a number and
            /// "1,50\nMehrarbeit" does not. Null, empty, or newlines only all give false.
            /// </summary>
            private static bool IstZahl(string feld)
            {
                if (string.IsNullOrEmpty(feld)) return false;
                var zeilen = feld.Split('\n');
                return zeilen.All(z => z.Length == 0 || Zahlmuster.IsMatch(z.Trim()))
                    && zeilen.Any(z => z.Trim().Length > 0);
            }

            // Spalten ohne Inhalt übernehmen die Ausrichtung der Spalte davor.
            public static void ZahlenspaltenMarkieren(List<Stueck> liste)
            {
                // For each table header, the rows after it are scanned, skipping lines and
                // stopping at the first piece that is neither a line nor a row, so a Summe,
                // heading or spacing ends the block. A column becomes right-aligned if any row
                // holds a number in it. The flags are stored only on the header; in Zeichne each
                // row tests its own fields. Example: header {"", "Std.", ""} over rows whose third
                // field is always empty gives {false, true, true}.
                for (int i = 0; i < liste.Count; i++)
                {
                    var s = liste[i];
                    if (s.art != Art.Tabellenkopf) continue;
                    s.rechts = new bool[s.felder.Length];
                    var spalteBelegt = new bool[s.felder.Length];
                    for (int j = i + 1; j < liste.Count; j++)
                    {
                        var z = liste[j];
                        if (z.art == Art.Linie) continue;
                        if (z.art != Art.Tabellenzeile) break;
                        for (int k = 0; k < z.felder.Length && k < s.rechts.Length; k++)
                        {
                            s.rechts[k] |= IstZahl(z.felder[k]);
                            spalteBelegt[k] |= !string.IsNullOrEmpty(z.felder[k]);
                        }
                    }
                    // Runs left to right, so a run of several empty columns inherits along the
                    // chain; column 0 keeps its own result.
                    for (int k = 1; k < spalteBelegt.Length; k++)
                        if (!spalteBelegt[k]) s.rechts[k] = s.rechts[k - 1];
                }
            }

            /// <summary>
            /// Per-column right alignment of a header, filled by ZahlenspaltenMarkieren. It is null
            /// on every other piece, and on headers until the marking has run.
            /// </summary>
            private bool[] rechts;
            /// <summary>
            /// Keeps a paragraph in place. TexteNachhinten moves every paragraph without this flag
            /// into the explanations section at the end of the sheet.
            /// </summary>
            public bool Bleibt { get; set; }

            public string Text { get { return text; } }
            private Art art;
            private string text;
            private string wert;
            private string[] felder;
            private float[] spalten;
            private float hoehe;
            private bool klein;

            public Art Art { get { return art; } }
            public string[] Felder { get { return felder; } }
            public string Wert { get { return wert; } }
            public bool[] Rechtsbuendig { get { return rechts; } }

            /// <summary>
            /// Every piece in this class is created through these factories; each one sets only the
            /// fields its kind uses and leaves the rest null or zero.
            /// </summary>
            public static Stueck Titel(string text) { return new Stueck { art = Art.Titel, text = text }; }
            public static Stueck Kopfzeile(string bezeichnung, string wert) { return new Stueck { art = Art.Kopfzeile, text = bezeichnung, wert = wert }; }
            public static Stueck Linie() { return new Stueck { art = Art.Linie }; }
            /// <summary>
            /// Without an explicit layout the header uses Standardspalten. klein selects the
            /// 8-point fonts instead of the 10-point ones.
            /// </summary>
            public static Stueck Tabellenkopf(string[] felder, float[] spalten = null, bool klein = false)
            {
                return new Stueck { art = Art.Tabellenkopf, felder = felder, spalten = spalten ?? Standardspalten, klein = klein };
            }
            /// <summary>
            /// Rows are laid out like headers. Zelle places each field by the row's own spalten, so
            /// rows must get the same array as their header for the columns to line up.
            /// </summary>
            public static Stueck Tabellenzeile(string[] felder, float[] spalten = null, bool klein = false)
            {
                return new Stueck { art = Art.Tabellenzeile, felder = felder, spalten = spalten ?? Standardspalten, klein = klein };
            }
            /// <summary>
            /// Largest number of newline-separated lines in any non-empty field, and at least 1.
            /// </summary>
            private int Zeilenzahl()
            {
                int zeilen = 1;
                foreach (var feld in felder)
                    if (!string.IsNullOrEmpty(feld)) zeilen = Math.Max(zeilen, feld.Split('\n').Length);
                return zeilen;
            }
            public static Stueck Summe(string text) { return new Stueck { art = Art.Summe, text = text }; }
            public static Stueck Ueberschrift(string text) { return new Stueck { art = Art.Ueberschrift, text = text }; }
            public static Stueck Absatz(string text) { return new Stueck { art = Art.Absatz, text = text }; }
            /// <summary>
            /// Pure vertical space of the given height. It draws nothing and is left out of HTML
            /// and text.
            /// </summary>
            public static Stueck Abstand(float hoehe) { return new Stueck { art = Art.Abstand, hoehe = hoehe }; }
            /// <summary>
            /// Forced page break between sheets; Seite starts the next page after it.
            /// </summary>
            public static Stueck Wechsel() { return new Stueck { art = Art.Seitenwechsel }; }

            // Tabellenspalten packen ihren Inhalt am rechten Spaltenrand aus,
            // je breiter das Blatt, desto weiter rechts.
            private const float VonRechts = 100000f;
            /// <summary>
            /// Right-anchored columns end this far inside the right margin.
            /// </summary>
            private const float Randabstand = 30f;
            /// <summary>
            /// Page width the fixed column positions were laid out for; wider pages scale them by
            /// Faktor.
            /// </summary>
            private const float Grundbreite = 627f;

            /// <summary>
            /// Encodes a column start as a distance from the right edge by adding VonRechts; Anfang
            /// decodes any value at or above VonRechts. Example: Rechts(90f) is 100090, which on a
            /// 627-wide area starts at 627 - 30 - 90 = 507.
            /// </summary>
            public static float Rechts(float abstand) { return VonRechts + abstand; }
            /// <summary>
            /// Inner right edge of the usable width.
            /// </summary>
            private static float Rand(float breite) { return breite - Randabstand; }

            /// <summary>
            /// Left x of column i relative to the margin. Right-anchored columns start at Rand
            /// minus the encoded distance and do not scale; fixed ones are multiplied by Faktor.
            /// Example on a 1000-wide area: fixed 110 becomes about 175.4, and Rechts(180f) becomes
            /// 970 - 180 = 790.
            /// </summary>
            private float Anfang(int i, float breite)
            {
                var spalte = spalten[i];
                return spalte >= VonRechts
                    ? Rand(breite) - (spalte - VonRechts)
                    : spalte * Faktor(breite);
            }

            /// <summary>
            /// Right edge for right-aligned text. For most columns it lies 14 units before the next
            /// column's start. The last column ends at the inner right edge if it is
            /// right-anchored, otherwise at its start plus Zahlenbreite. Example at width 627 with
            /// {0, Rechts(180), Rechts(90)}: column 1 spans 417 to 493, and column 2 ends at 597.
            /// </summary>
            private float Ende(int i, float breite)
            {
                return i + 1 < spalten.Length
                    ? Anfang(i + 1, breite) - 14f
                    : spalten[i] >= VonRechts ? Rand(breite) : Anfang(i, breite) + Zahlenbreite;
            }

            /// <summary>
            /// Wrapping width for left-aligned text. Only the last column wraps, within the space
            /// up to the inner right edge but at least 40 units wide. Every other column gets
            /// 10000, so its text breaks only at explicit newlines.
            /// </summary>
            private float Textbreite(int i, float breite)
            {
                return i == spalten.Length - 1 ? Math.Max(40f, Rand(breite) - Anfang(i, breite)) : 10000f;
            }

            /// <summary>
            /// Draws field i at its column in one of three ways: a weekday-and-date field as two
            /// aligned parts, other text left-aligned (wrapping only in the last column), or a
            /// number right-aligned against Ende.
            /// </summary>
            private void Zelle(Graphics zeichner, Font schrift, float links, float y, int i, bool rechtsbuendig, float breite)
            {
                float anfang = Anfang(i, breite);
                var tag = WochentagDatum.Match(felder[i] ?? string.Empty);
                if (tag.Success)
                {
                    // Der Wochentag bekommt die Breite des längsten Namens, die
                    // Zahlen beginnen dann immer an derselben Stelle.
                    float wochentagBreite = Wochentage.Max(w => zeichner.MeasureString(w, schrift).Width);
                    zeichner.DrawString(tag.Groups[1].Value, schrift, Brushes.Black, links + anfang, y);
                    zeichner.DrawString(tag.Groups[2].Value, schrift, Brushes.Black, links + anfang + wochentagBreite, y);
                    return;
                }
                if (!rechtsbuendig)
                {
                    zeichner.DrawString(felder[i], schrift, Brushes.Black,
                        new RectangleF(links + anfang, y, Textbreite(i, breite), 10000f));
                    return;
                }
                float rand = Ende(i, breite);
                using (var format = new StringFormat { Alignment = StringAlignment.Far })
                {
                    // The box starts 40 units left of the column start, so a number slightly wider
                    // than its column still fits; with Far alignment only the right edge at Ende
                    // fixes the position. Example: column 1 of {0, Rechts(180), Rechts(90)} at
                    // width 627 gets a box from 377 to 493.
                    zeichner.DrawString(felder[i], schrift, Brushes.Black,
                        new RectangleF(links + anfang - 40f, y, rand - anfang + 40f, 10000f), format);
                }
            }

            /// <summary>
            /// Height of a table row or header: the taller of one font line and each non-empty
            /// field measured at its Textbreite, plus a 4-unit gap. Newlines in a field make the
            /// row taller, as in the stacked surcharge cells.
            /// </summary>
            private float Zeilenhoehe(Graphics zeichner, Font schrift, float breite)
            {
                float hoehe = schrift.GetHeight(zeichner);
                for (int i = 0; i < felder.Length && i < spalten.Length; i++)
                {
                    if (!string.IsNullOrEmpty(felder[i]))
                        hoehe = Math.Max(hoehe, zeichner.MeasureString(felder[i], schrift, (int)Textbreite(i, breite)).Height);
                }
                return hoehe + 4f;
            }

            /// <summary>
            /// Scale for fixed column positions. It never drops below 1, so narrow pages keep the
            /// base layout and only wider ones stretch. Example: width 940.5 gives a factor of 1.5.
            /// </summary>
            private static float Faktor(float breite)
            {
                return Math.Max(1f, breite / Grundbreite);
            }

            /// <summary>
            /// Height this piece takes on the page. It must agree with what Zeichne draws, because
            /// Seite uses it both to paginate and to move y down. Page breaks fall to the default
            /// and have height 0.
            /// </summary>
            public float Hoehe(Graphics zeichner, Schriften schriften, float breite)
            {
                switch (art)
                {
                    case Art.Titel: return schriften.Titel.GetHeight(zeichner) + 12f;
                    case Art.Kopfzeile: return schriften.Normal.GetHeight(zeichner) + 3f;
                    case Art.Linie: return 8f;
                    case Art.Tabellenkopf: return Zeilenhoehe(zeichner, klein ? schriften.KleinFett : schriften.Fett, breite);
                    case Art.Tabellenzeile: return Zeilenhoehe(zeichner, klein ? schriften.Klein : schriften.Normal, breite);
                    case Art.Summe: return schriften.Fett.GetHeight(zeichner) + 14f;
                    case Art.Ueberschrift: return schriften.Fett.GetHeight(zeichner) + 14f;
                    // Paragraph height is measured wrapped at the full width, the same width as
                    // the rectangle Zeichne draws into.
                    case Art.Absatz: return zeichner.MeasureString(text, schriften.Klein, (int)breite).Height + 6f;
                    case Art.Abstand: return hoehe;
                    default: return 0f;
                }
            }

            /// <summary>
            /// Draws the piece with its top at y. Lines are drawn 2 units down inside their 8-unit
            /// slot, and headings 8 units down inside their extra space. Spacing and page breaks
            /// draw nothing.
            /// </summary>
            public void Zeichne(Graphics zeichner, Schriften schriften, float links, float y, float breite, CultureInfo kultur)
            {
                switch (art)
                {
                    case Art.Titel:
                        zeichner.DrawString(text, schriften.Titel, Brushes.Black, links, y);
                        break;
                    case Art.Kopfzeile:
                        // Label and value sit in two columns; the value always starts 150 units
                        // from the left, whatever the label's length.
                        zeichner.DrawString(text + ":", schriften.Fett, Brushes.Black, links, y);
                        zeichner.DrawString(wert, schriften.Normal, Brushes.Black, links + 150f, y);
                        break;
                    case Art.Linie:
                        zeichner.DrawLine(Pens.Gray, links, y + 2f, links + breite, y + 2f);
                        break;
                    case Art.Tabellenkopf:
                        for (int i = 0; i < felder.Length && i < spalten.Length; i++)
                            Zelle(zeichner, klein ? schriften.KleinFett : schriften.Fett, links, y, i, rechts != null && i < rechts.Length && rechts[i], breite);
                        break;
                    case Art.Tabellenzeile:
                        for (int i = 0; i < felder.Length && i < spalten.Length; i++)
                            Zelle(zeichner, klein ? schriften.Klein : schriften.Normal, links, y, i, IstZahl(felder[i]), breite);
                        break;
                    case Art.Summe:
                        zeichner.DrawString(text, schriften.Fett, Brushes.Black, links, y);
                        break;
                    case Art.Ueberschrift:
                        zeichner.DrawString(text, schriften.Fett, Brushes.Black, links, y + 8f);
                        break;
                    case Art.Absatz:
                        zeichner.DrawString(text, schriften.Klein, Brushes.Black,
                            new RectangleF(links, y, breite, 10000f));
                        break;
                }
            }
        }

        // ------------------------------------------------------------ HTML und Text

        /// <summary>HTML für den Browser- und den Mail-Ausdruck. Dieselben Bausteine wie der Druck.</summary>
        public string Html()
        {
            // Builds the pieces if needed and renders them as one div with inline styles.
            // Consecutive headers, rows and lines share one table, and any other piece closes it
            // first. Lines and spacing produce no markup of their own. Cell alignment comes from
            // the most recent header, even for rows that the print aligns per field.
            StueckeBauen();
            var html = new StringBuilder();
            html.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:10pt;color:#1b1f23\">");
            bool tabelle = false;
            // Alignment of the last header seen. It carries over to all later rows until the next
            // header, and stays null for rows before any header, which are then left-aligned.
            bool[] rechtsbuendig = null;
            foreach (var s in stuecke)
            {
                bool imTabellenblock = s.Art == Art.Tabellenkopf || s.Art == Art.Tabellenzeile || s.Art == Art.Linie;
                // Closing the table here keeps headings and paragraphs outside it.
                if (tabelle && !imTabellenblock)
                {
                    html.Append("</table>");
                    tabelle = false;
                }
                switch (s.Art)
                {
                    case Art.Titel:
                        html.Append("<h1 style=\"font-size:16pt;margin:12pt 0 6pt\">").Append(Html(s.Text)).Append("</h1>");
                        break;
                    case Art.Kopfzeile:
                        html.Append("<p style=\"margin:0\"><b>").Append(Html(s.Text)).Append(":</b> ").Append(Html(s.Wert)).Append("</p>");
                        break;
                    case Art.Ueberschrift:
                        html.Append("<h2 style=\"font-size:12pt;margin:12pt 0 4pt\">").Append(Html(s.Text)).Append("</h2>");
                        break;
                    case Art.Absatz:
                        html.Append("<p style=\"margin:4pt 0\">").Append(Html(s.Text)).Append("</p>");
                        break;
                    case Art.Summe:
                        html.Append("<p style=\"margin:6pt 0\"><b>").Append(Html(s.Text)).Append("</b></p>");
                        break;
                    case Art.Seitenwechsel:
                        html.Append("<hr>");
                        break;
                    case Art.Tabellenkopf:
                    case Art.Tabellenzeile:
                        if (!tabelle)
                        {
                            html.Append("<table style=\"border-collapse:collapse;margin:4pt 0;font-family:Segoe UI,Arial,sans-serif;font-size:10pt\">");
                            tabelle = true;
                        }
                        bool kopf = s.Art == Art.Tabellenkopf;
                        // Each header sets the alignment for the rows that follow it.
                        if (kopf) rechtsbuendig = s.Rechtsbuendig;
                        html.Append("<tr>");
                        for (int i = 0; i < s.Felder.Length; i++)
                        {
                            bool rechts = rechtsbuendig != null && i < rechtsbuendig.Length && rechtsbuendig[i];
                            // In headers a hyphen followed by a newline is removed, which rejoins
                            // a word split for print, such as "Über-\nstunden". Any other newline
                            // becomes a line break through Html(string).
                            string inhalt = Html(kopf ? (s.Felder[i] ?? string.Empty).Replace("-\n", string.Empty) : s.Felder[i]);
                            html.Append(kopf ? "<th" : "<td").Append(" style=\"padding:2pt 8pt;border-bottom:1px solid #d0d5da;text-align:").Append(rechts ? "right" : "left").Append("\">")
                                .Append(inhalt)
                                .Append(kopf ? "</th>" : "</td>");
                        }
                        html.Append("</tr>");
                        break;
                }
            }
            // Closes a table that runs to the end of the list.
            if (tabelle) html.Append("</table>");
            // The creation note is built at call time, not taken from the printed footer.
            html.Append("<p style=\"color:#666;font-size:8pt;margin-top:12pt\">").Append(Html(Erstelltvermerk())).Append("</p></div>");
            return html.ToString();
        }

        /// <summary>Reintext, tabulatorgetrennt, für die Zwischenablage und Textmails.</summary>
        public string Text()
        {
            // Plain-text rendering of the same pieces: one line per element, table cells joined by
            // tabs so they paste as columns, and a dashed line between sheets. Lines and spacing
            // produce nothing.
            StueckeBauen();
            var text = new StringBuilder();
            foreach (var s in stuecke)
            {
                switch (s.Art)
                {
                    case Art.Titel:
                        text.AppendLine().AppendLine(s.Text).AppendLine();
                        break;
                    case Art.Kopfzeile:
                        text.AppendLine(s.Text + ": " + s.Wert);
                        break;
                    case Art.Ueberschrift:
                        text.AppendLine().AppendLine(s.Text);
                        break;
                    case Art.Summe:
                    case Art.Absatz:
                        text.AppendLine(s.Text);
                        break;
                    case Art.Seitenwechsel:
                        text.AppendLine().AppendLine(new string('-', 40));
                        break;
                    case Art.Tabellenkopf:
                    case Art.Tabellenzeile:
                        // Hyphen-newline splits are rejoined as in Html. Other newlines in a cell
                        // become " / ", so each row stays on one text line, and null fields become
                        // empty cells.
                        text.AppendLine(string.Join("\t", s.Felder.Select(f => (f ?? string.Empty).Replace("-\n", string.Empty).Replace("\n", " / "))));
                        break;
                }
            }
            text.AppendLine().AppendLine(Erstelltvermerk());
            // Trimming drops the blank lines that a leading title produces, and exactly one line
            // break is put back at the end.
            return text.ToString().Trim() + Environment.NewLine;
        }

        /// <summary>
        /// Creation note with the current date and time and the editor from the selection. Without
        /// an editor it falls back to the user name of the running process.
        /// </summary>
        private string Erstelltvermerk()
        {
            return string.Format(kultur, "Erstellt am {0:dd.MM.yyyy} um {0:HH:mm} Uhr von {1}",
                DateTime.Now, string.IsNullOrWhiteSpace(auswahl.Bearbeiter) ? Environment.UserName : auswahl.Bearbeiter.Trim());
        }

        /// <summary>
        /// HTML-encodes a text, treating null as empty, then turns newlines into &lt;br&gt; so
        /// multi-line fields keep their breaks.
        /// </summary>
        private static string Html(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty).Replace("\n", "<br>");
        }

        // ------------------------------------------------------------ Zeichnen

        private void Drucke(object sender, PrintPageEventArgs e)
        {
            // Handles one PrintPage event. Pagination is computed once per print run and kept in
            // seitenanfaenge; each call then draws only the page at index seite plus the footer.
            // Fonts are created and disposed on every call. With no pieces there is no page start,
            // so the first call ends the job at once.
            StueckeBauen();
            using (var schriften = new Schriften())
            {
                // Die Seitenanfänge zuerst alle bestimmen, nur so steht die
                // Gesamtzahl der Seiten schon auf der ersten Seite fest.
                if (seitenanfaenge == null)
                {
                    seitenanfaenge = new List<int>();
                    int stelle = 0;
                    while (stelle < stuecke.Count)
                    {
                        seitenanfaenge.Add(stelle);
                        // A dry run with drawing off returns the next page's start. Seite consumes
                        // at least one piece per call, so this loop ends.
                        stelle = Seite(e, schriften, stelle, false);
                    }
                }
                // Guards against a call after the last page.
                if (seite >= seitenanfaenge.Count)
                {
                    e.HasMorePages = false;
                    return;
                }
                Seite(e, schriften, seitenanfaenge[seite], true);
                seite++;
                Fusszeile(e, schriften);
            }
            // Checked after the increment: more pages follow only while an unprinted page start
            // remains.
            e.HasMorePages = seite < seitenanfaenge.Count;
        }

        /// <summary>
        /// Bausteine von der Stelle an, bis die Seite voll ist. Gehört die erste
        /// Zeile zu einer Tabelle, steht deren Kopf oben wiederholt.
        /// Zurückgegeben wird die erste Stelle, die auf die nächste Seite kommt;
        /// der Seitenwechsel zählt nicht als Zeile auf der neuen Seite.
        /// </summary>
        private int Seite(PrintPageEventArgs e, Schriften schriften, int stelle, bool zeichnen)
        {
            // Lays out one page starting at piece stelle and draws only when zeichnen is set. The
            // dry run and the real run share this code, so the page starts found earlier match
            // what gets drawn. The bottom limit keeps 30 units free for Fusszeile. The first
            // non-break piece on a page is placed even if it is taller than the page, which
            // guarantees progress.
            int anfang = stelle;
            float breite = e.MarginBounds.Width;
            float unten = e.MarginBounds.Bottom - 30;
            float y = e.MarginBounds.Top;
            bool erste = true;
            // Continued table: the header and a line are repeated, and their height is counted
            // before any content.
            if (stuecke[stelle].Kopf != null)
            {
                var kopf = stuecke[stelle].Kopf;
                var abstand = Stueck.Linie();
                if (zeichnen)
                {
                    kopf.Zeichne(e.Graphics, schriften, e.MarginBounds.Left, y, breite, kultur);
                    abstand.Zeichne(e.Graphics, schriften, e.MarginBounds.Left, y + kopf.Hoehe(e.Graphics, schriften, breite), breite, kultur);
                }
                y += kopf.Hoehe(e.Graphics, schriften, breite) + abstand.Hoehe(e.Graphics, schriften, breite);
            }
            // Ein Tabellenkopf steht nie allein oder mit nur einer Zeile am
            // Seitenende, und auch nie am Anfang von allein stehenden Zeilen.
            while (stelle < stuecke.Count)
            {
                var s = stuecke[stelle];
                if (s.Art == Art.Seitenwechsel)
                {
                    // A break at the top of a page is skipped, so it never causes an empty page.
                    // Later on the page, a break ends the page and the next one starts after it.
                    if (erste) stelle++; else return stelle + 1;
                    continue;
                }
                // hoehe is the space the piece occupies; brauchte is the space that must be free
                // to place it here, which can include the block below.
                float hoehe = s.Hoehe(e.Graphics, schriften, breite);
                float brauchte = hoehe;
                if (s.Art == Art.Ueberschrift || s.Art == Art.Tabellenkopf)
                {
                    // Überschrift und Tabellenkopf bleiben mit dem Block darunter
                    // zusammen. Ist der höher als eine Seite, wenigstens mit den
                    // nächsten Bausteinen.
                    float block = BlockHoehe(e.Graphics, schriften, breite, stelle);
                    // If the whole block fits on an empty page, all of it is demanded, so it moves
                    // to the next page as a unit. Otherwise only the piece plus the next three
                    // (after a heading) or two (after a table header, e.g. line and first row) are
                    // demanded.
                    if (block <= unten - e.MarginBounds.Top) brauchte = block;
                    else
                        for (int anzahl = s.Art == Art.Ueberschrift ? 3 : 2, t = stelle + 1; t <= stelle + anzahl && t < stuecke.Count; t++)
                            brauchte += stuecke[t].Hoehe(e.Graphics, schriften, breite);
                }
                // Checked only from the second piece on, which is what keeps the first piece
                // always placed.
                if (!erste && y + brauchte > unten)
                {
                    // Blieben nur eine oder zwei Zeilen der Tabelle für die
                    // nächste Seite, rücken Zeilen von dieser Seite mit.
                    int blockende = ZeilenBisBlockende(stelle);
                    if (IstTabellenteil(s) && blockende > 0 && blockende < 3)
                    {
                        // Steps back 3 - blockende pieces and then further back past lines, so
                        // about three pieces go over with the remaining rows. The move happens
                        // only if at least two pieces stay on this page and the piece before the
                        // new break belongs to the table. Example: overflow at 50 with two rows
                        // left gives 49; if 49 is a line, 48; if 47 is a row, the page ends before
                        // 48.
                        int vorher = stelle - (3 - blockende);
                        while (vorher > anfang + 1 && stuecke[vorher].Art == Art.Linie)
                            vorher--;
                        if (vorher > anfang + 1 && IstTabellenteil(stuecke[vorher - 1]))
                            return vorher;
                    }
                    // Otherwise the page simply ends before the piece that did not fit.
                    return stelle;
                }
                if (zeichnen) s.Zeichne(e.Graphics, schriften, e.MarginBounds.Left, y, breite, kultur);
                y += hoehe;
                erste = false;
                stelle++;
            }
            // End of the list; the caller stops paginating.
            return stelle;
        }

        /// <summary>
        /// Summe counts as part of a table, so a total stays with its rows when a page is split and
        /// is counted by ZeilenBisBlockende.
        /// </summary>
        private static bool IstTabellenteil(Stueck stueck)
        {
            return stueck.Art == Art.Tabellenkopf || stueck.Art == Art.Tabellenzeile || stueck.Art == Art.Linie || stueck.Art == Art.Summe;
        }

        // Überschrift samt dem Absatz darunter, sonst samt dem ganzen
        // Tabellenblock darunter.
        private float BlockHoehe(Graphics zeichner, Schriften schriften, float breite, int stelle)
        {
            // From the piece itself, a following run of table parts is added, together with any
            // spacing that directly precedes another table part, so header, line, rows, line, sum,
            // spacing, header count as one block. The run stops at the first other piece. A
            // heading followed by spacing and then a paragraph therefore counts as the heading
            // alone.
            float hoehe = stuecke[stelle].Hoehe(zeichner, schriften, breite);
            if (stuecke[stelle].Art == Art.Ueberschrift && stelle + 1 < stuecke.Count && stuecke[stelle + 1].Art == Art.Absatz)
                return hoehe + stuecke[stelle + 1].Hoehe(zeichner, schriften, breite);
            for (int i = stelle + 1; i < stuecke.Count; i++)
            {
                var n = stuecke[i];
                bool abstandVorTabelle = n.Art == Art.Abstand && i + 1 < stuecke.Count && IstTabellenteil(stuecke[i + 1]);
                if (!IstTabellenteil(n) && !abstandVorTabelle) break;
                hoehe += n.Hoehe(zeichner, schriften, breite);
            }
            return hoehe;
        }

        /// <summary>
        /// Counts rows and totals from stelle to the end of the current table run, passing over
        /// lines and headers without counting them. Zero means stelle is not in a table run.
        /// </summary>
        private int ZeilenBisBlockende(int stelle)
        {
            int zeilen = 0;
            while (stelle < stuecke.Count && IstTabellenteil(stuecke[stelle]))
            {
                if (stuecke[stelle].Art == Art.Tabellenzeile || stuecke[stelle].Art == Art.Summe) zeilen++;
                stelle++;
            }
            return zeilen;
        }

        /// <summary>
        /// Draws the footer at the bottom of the margin area, inside the 30 units Seite keeps free:
        /// a light rule, the creation note on the left, and the page number right-aligned by its
        /// measured width. seite has already been incremented, so numbering starts at 1.
        /// </summary>
        private void Fusszeile(PrintPageEventArgs e, Schriften schriften)
        {
            float links = e.MarginBounds.Left;
            float breite = e.MarginBounds.Width;
            string nummer = string.Format(kultur, "Seite {0} von {1}", seite, seitenanfaenge.Count);
            var groesse = e.Graphics.MeasureString(nummer, schriften.Klein);
            float y = e.MarginBounds.Bottom - groesse.Height;
            e.Graphics.DrawLine(Pens.LightGray, links, y - 4f, links + breite, y - 4f);
            e.Graphics.DrawString(erstellt ?? string.Empty, schriften.Klein, Brushes.Gray, links, y);
            e.Graphics.DrawString(nummer, schriften.Klein, Brushes.Gray, links + breite - groesse.Width, y);
        }

        // ------------------------------------------------------------ Stücke bauen

        private void StueckeBauen()
        {
            // Builds the list only once. Html, Text and Drucke all call this, so after one build
            // they share the same pieces until Erzeuge clears the cache. Column alignment is
            // marked only after all evaluations are added, because it needs the finished rows
            // under each header.
            if (stuecke != null) return;
            stuecke = new List<Stueck>();
            foreach (var auswertung in blaetter) StueckeFuer(auswertung);
            Stueck.ZahlenspaltenMarkieren(stuecke);
        }

        /// <summary>
        /// Was auf eine Auswertung alles gehört, je nach Druckauswahl.
        /// </summary>
        private void StueckeFuer(Auswertung auswertung)
        {
            // Appends everything one evaluation needs, in print order. aktuelle and blattBeginn
            // are set first because later helpers read them. Without a sheet, only the payroll
            // summary is added. Otherwise the header block, the optional rest-period table and
            // WeitereTeileAnfuegen follow, and beginn tells TexteNachhinten where this sheet's
            // pieces start.
            aktuelle = auswertung;
            var ergebnis = auswertung.Ergebnis;
            // Jede Auswertung beginnt auf einer neuen Seite.
            if (stuecke.Count > 0) stuecke.Add(Stueck.Wechsel());
            int beginn = stuecke.Count;
            blattBeginn = beginn;

            if (!auswahl.HatBlatt)
            {
                // Ohne Blatt nur die Aufstellung für die Personalverrechnung.
                if (auswahl.Personalverrechnung) PersonalverrechnungAnfuegen(auswertung);
                return;
            }

            // Kopf
            stuecke.Add(Stueck.Titel(auswahl.Ersatzruhe ? "Ersatzruhe gemäß § 6 Arbeitsruhegesetz" : "Auswertung des Zeitnachweises"));
            stuecke.Add(Stueck.Kopfzeile("Klient", ergebnis.Klient));
            stuecke.Add(Stueck.Kopfzeile("Mitarbeiter", MitarbeiterMitNummer(ergebnis)));
            stuecke.Add(Stueck.Kopfzeile("Abrechnungsmonat", ergebnis.MonatText));
            if (ergebnis.Modell != null && ergebnis.Modell.Kollektivvertrag != null)
                stuecke.Add(Stueck.Kopfzeile("Kollektivvertrag", ergebnis.Modell.Kollektivvertrag.Titel));
            stuecke.Add(Stueck.Abstand(10f));

            // The rest-period table comes right after the header block, before all other parts.
            if (auswahl.Ersatzruhe) ErsatzruheAnfuegen(ergebnis);
            WeitereTeileAnfuegen(auswertung, beginn);
        }

        /// <summary>
        /// Table of days with rest-period time. The hours column is right-anchored 110 units from
        /// the edge, so it lines up on any page width. Each row points at the header, so the header
        /// repeats after a page break.
        /// </summary>
        private void ErsatzruheAnfuegen(Ergebnis ergebnis)
        {
            stuecke.Add(Stueck.Linie());
            var spalten = new[] { 0f, 110f, 230f, 380f, Stueck.Rechts(110f) };
            Stueck kopf;
            stuecke.Add(kopf = Stueck.Tabellenkopf(new[] { "Datum", "Tag", "gearbeitet", "Anmerkung", "Ersatzruhe" }, spalten));
            stuecke.Add(Stueck.Linie());
            // Without days the table keeps its header and gets a notice flagged Bleibt, so
            // TexteNachhinten leaves the notice under the header instead of moving it.
            if (ergebnis.Tage.Count == 0)
            {
                var hinweis = Stueck.Absatz("In diesem Monat ist keine Ersatzruhe angefallen.");
                hinweis.Bleibt = true;
                stuecke.Add(hinweis);
            }
            foreach (var tag in ergebnis.Tage)
            {
                // The hours field ends in " Std.", which Zahlmuster accepts, so it prints
                // right-aligned; the date field does not match and stays left-aligned.
                var zeile = Stueck.Tabellenzeile(new[] {
                    tag.Datum.ToString("dd.MM.yyyy", kultur),
                    tag.Datum.ToString("dddd", kultur),
                    string.Format(kultur, "{0:hh\\:mm} bis {1:hh\\:mm}", tag.GearbeitetVon, tag.GearbeitetBis),
                    tag.Vorlaeufig ? "vorläufig" : string.Empty,
                    string.Format(kultur, "{0:0.00} Std.", tag.Stunden)}, spalten);
                zeile.Kopf = kopf;
                stuecke.Add(zeile);
            }
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Summe(string.Format(kultur, "Summe: {0:0.00} Std. Ersatzruhe", ergebnis.Summe)));
        }

        /// <summary>
        /// Adds the optional parts in a fixed order, each behind its selection flag. It then calls
        /// TexteNachhinten for everything from beginn, so free paragraphs of all parts, the payroll
        /// summary included, move to the explanations. The legal basis is added afterwards, so its
        /// paragraphs stay under their own headings at the end.
        /// </summary>
        private void WeitereTeileAnfuegen(Auswertung auswertung, int beginn)
        {
            var ergebnis = auswertung.Ergebnis;

            // Hinweise
            if (auswahl.Hinweise)
            {
                foreach (var hinweis in ergebnis.Hinweise) stuecke.Add(Stueck.Absatz(hinweis));
                if (ergebnis.HatVorlaeufige)
                    stuecke.Add(Stueck.Absatz("Vorläufig heißt: Der Zeitnachweis des Folgemonats lag noch nicht vor. Gerechnet wurde mit dem üblichen Arbeitsbeginn am Montag. Der Wert wird nachgezogen, sobald der nächste Monat da ist."));
            }

            // Rechenweg nach Wochentagen
            if (auswahl.Erklaerungen && ergebnis.Erklaerungen.Count > 0)
            {
                stuecke.Add(Stueck.Ueberschrift("Arbeit in der wöchentlichen Ruhezeit, Tag für Tag"));
                foreach (var erklaerung in ergebnis.Erklaerungen) stuecke.Add(Stueck.Absatz(erklaerung.Text));
            }

            // Tägliche Ruhezeit
            if (auswahl.Tagesruhe && ergebnis.Tagesruhen.Count > 0)
            {
                stuecke.Add(Stueck.Ueberschrift("Tägliche Ruhezeit unter elf Stunden"));
                foreach (var ruhe in ergebnis.Tagesruhen) stuecke.Add(Stueck.Absatz(ruhe.Text));
            }

            // Zuschlagszeiten
            if (auswahl.Zuschlagszeiten) ZuschlagszeitenAnfuegen(ergebnis);

            // Ersatzruhe, Gleitzeitkonto und Aufteilung der Gutstunden
            if (auswahl.Gleitzeit)
            {
                ErsatzruhekontoAnfuegen(ergebnis);
                GleitzeitAnfuegen(ergebnis);
            }

            if (auswahl.Nichtleistungen) NichtleistungenAnfuegen(ergebnis);
            if (auswahl.Gegenprobe) GegenprobeAnfuegen(ergebnis);

            if (auswahl.Personalverrechnung) PersonalverrechnungAnfuegen(auswertung);

            TexteNachhinten(beginn, ergebnis);

            // Rechtsgrundlage am Schluss.
            if (!auswahl.Rechtsgrundlage) return;
            // Passed on: whether the daily-rest part and the surcharge table actually appear, and
            // the model's agreement, which may be null.
            foreach (var abschnitt in Rechtsgrundlage.FuerAusdruck(
                auswahl.Tagesruhe && ergebnis.Tagesruhen.Count > 0,
                auswahl.Zuschlagszeiten && ergebnis.Zuschlag != null && ergebnis.Zuschlag.Tage.Count > 0,
                ergebnis.Modell == null ? null : ergebnis.Modell.Kollektivvertrag))
            {
                stuecke.Add(Stueck.Ueberschrift(abschnitt.Ueberschrift));
                foreach (var absatz in abschnitt.Absaetze) stuecke.Add(Stueck.Absatz(absatz));
            }
        }

        /// <summary>
        /// Splits the sheet from beginn into kept pieces and paragraphs grouped by the heading they
        /// stood under; paragraphs before any heading go under "Ersatzruhe". Consecutive paragraphs
        /// of one heading share a group, and a heading that returns after another group gets a new
        /// one. Paragraphs flagged Bleibt and every non-paragraph stay in place. If any paragraph
        /// moved, an explanations page with title, employee, month and one heading per group is
        /// appended.
        /// </summary>
        private void TexteNachhinten(int beginn, Ergebnis ergebnis)
        {
            var rest = new List<Stueck>();
            var erlaeuterungen = new List<KeyValuePair<string, List<Stueck>>>();
            string abschnitt = "Ersatzruhe";
            foreach (var s in stuecke.Skip(beginn))
            {
                if (s.Art == Art.Ueberschrift) { abschnitt = s.Text; rest.Add(s); continue; }
                if (s.Art == Art.Absatz && !s.Bleibt)
                {
                    if (erlaeuterungen.Count == 0 || erlaeuterungen[erlaeuterungen.Count - 1].Key != abschnitt)
                        erlaeuterungen.Add(new KeyValuePair<string, List<Stueck>>(abschnitt, new List<Stueck>()));
                    erlaeuterungen[erlaeuterungen.Count - 1].Value.Add(s);
                    continue;
                }
                rest.Add(s);
            }
            // Eine Überschrift ohne Inhalt, etwa weil in ihrem Abschnitt gar
            // keine Erläuterung anfällt, wird nicht mitgedruckt.
            var bereinigt = new List<Stueck>();
            for (int i = 0; i < rest.Count; i++)
            {
                if (rest[i].Art == Art.Ueberschrift)
                {
                    int weiter = i + 1;
                    while (weiter < rest.Count && (rest[weiter].Art == Art.Abstand || rest[weiter].Art == Art.Linie)) weiter++;
                    // The heading and the spacing and lines after it are dropped by jumping to
                    // just before the next kept piece. Example: heading, spacing, heading, table
                    // leaves only the second heading and its table.
                    if (weiter >= rest.Count || rest[weiter].Art == Art.Ueberschrift) { i = weiter - 1; continue; }
                }
                bereinigt.Add(rest[i]);
            }
            // The kept pieces replace the sheet's part of the list as a whole, because they are
            // already in their new order.
            stuecke.RemoveRange(beginn, stuecke.Count - beginn);
            stuecke.AddRange(bereinigt);

            if (erlaeuterungen.Count == 0) return;
            // The explanations begin on a new page.
            stuecke.Add(Stueck.Wechsel());
            stuecke.Add(Stueck.Titel("Erläuterungen"));
            stuecke.Add(Stueck.Kopfzeile("Mitarbeiter", MitarbeiterMitNummer(ergebnis)));
            stuecke.Add(Stueck.Kopfzeile("Abrechnungsmonat", ergebnis.MonatText));
            foreach (var zeile in erlaeuterungen)
            {
                stuecke.Add(Stueck.Ueberschrift(zeile.Key));
                stuecke.AddRange(zeile.Value);
            }
        }

        /// <summary>
        /// Adds a table of surcharge hours per working day, then the summaries and explanatory
        /// paragraphs, and finally the All-In check. Nothing is added when there are no days. The
        /// rate labels are written to the shared fields before the rows are built, because
        /// Zuschlagsspalten reads them.
        /// </summary>
        private void ZuschlagszeitenAnfuegen(Ergebnis ergebnis)
        {
            var z = ergebnis.Zuschlag;
            if (z == null || z.Tage.Count == 0) return;
            // Without a model, or an agreement in it, the default agreement supplies the surcharge
            // rates and night hours.
            var modell = z.Modell ?? ergebnis.Modell;
            var kv = modell != null && modell.Kollektivvertrag != null ? modell.Kollektivvertrag : Kollektivvertrag.Metallgewerbe();
            zuschlagGrund = Prozent(kv.Grundzuschlag);
            zuschlagErhoeht = Prozent(kv.NachtZuschlag);
            // Eleven fixed column starts for the eleven header fields, scaled by Faktor on wide
            // pages.
            var spalten = new[] { 0f, 62f, 95f, 140f, 180f, 228f, 276f, 318f, 368f, 430f, 490f };
            Stueck kopf;
            stuecke.Add(Stueck.Ueberschrift("Zeiten für die Zuschläge nach § 68 EStG"));
            if (auswahl.Arbeitszeitmodell && modell != null) stuecke.Add(Stueck.Absatz("Arbeitszeitmodell: " + modell.Kurztext));
            // The eighth column is titled with the agreement's night hours. The hyphen-newline in
            // the overtime title splits it in print and is rejoined in HTML and text.
            stuecke.Add(kopf = Stueck.Tabellenkopf(new[] { "Datum", "Tag", "gearb.", "Soll",
                "Sonntag", "Feiertag", "Nacht", NachtKopf(kv), "Über-\nstunden", "Zuschlag", "§ 68 EStG" }, spalten, true));
            stuecke.Add(Stueck.Linie());
            foreach (var tag in z.Tage)
            {
                // Overtime hours, rates and tax paragraphs go into three stacked cells, one line
                // per share, which makes the row taller.
                var zuschlagsspalten = Zuschlagsspalten(tag);
                var stunden = zuschlagsspalten[0];
                var zuschlag = zuschlagsspalten[1];
                var absatz = zuschlagsspalten[2];
                var zeile = Stueck.Tabellenzeile(new[] {
                    tag.Datum.ToString("dd.MM.yyyy", kultur),
                    tag.Datum.ToString("ddd", kultur),
                    tag.Gearbeitet.ToString("0.00", kultur),
                    tag.Soll.ToString("0.00", kultur),
                    Wert(tag.Sonntag),
                    Wert(tag.Feiertag),
                    Wert(tag.Nacht),
                    Wert(tag.NachtKollektivvertrag),
                    stunden,
                    zuschlag,
                    absatz }, spalten, true);
                zeile.Kopf = kopf;
                stuecke.Add(zeile);
            }
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Summe(string.Format(kultur, "Sonntagsarbeit {0:0.00}, Feiertagsarbeit {1:0.00}, Nachtarbeit {2:0.00} Std.",
                z.Sonntag, z.Feiertag, z.Nacht)));
            // A text column plus three right-anchored columns spaced 90 units apart, counted from
            // the right edge inwards.
            var summenspalten = new[] { 0f, Stueck.Rechts(270f), Stueck.Rechts(180f), Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Überstunden", zuschlagGrund, zuschlagErhoeht, "zusammen" }, summenspalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Summenzeile("§ 68 Abs 1 EStG", z.Absatz1Mit50, z.Absatz1Mit100, summenspalten));
            stuecke.Add(Summenzeile("§ 68 Abs 2 EStG", z.Absatz2Mit50, z.Absatz2Mit100, summenspalten));
            stuecke.Add(Summenzeile("davon die ersten " + z.BeguenstigteUeberstunden + " im Monat", z.BeguenstigtMit50, z.BeguenstigtMit100, summenspalten));
            stuecke.Add(Stueck.Linie());
            // Mehrarbeit steht für sich und zählt nicht zur Summe.
            if (z.Mehrarbeit > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { MehrarbeitText(kv), string.Empty, string.Empty,
                z.Mehrarbeit.ToString("0.00", kultur) }, summenspalten, true));
            // The total adds paragraphs 1 and 2 for each rate. The preferential row is labelled as
            // a part and is not added again.
            stuecke.Add(Summenzeile("gesamt", z.Absatz1Mit50 + z.Absatz2Mit50, z.Absatz1Mit100 + z.Absatz2Mit100, summenspalten));
            stuecke.Add(Stueck.Abstand(8f));
            // These paragraphs carry no Bleibt, so TexteNachhinten moves them to the explanations
            // under this section's heading.
            stuecke.Add(Stueck.Absatz(string.Format(kultur, "Für die Zuschläge nach § 68 Abs 1 EStG kommen {0:0.00} Std. Sonntags-, Feiertags- und Nachtarbeit in Betracht; eine Zeit, die zugleich Sonntags- und Nachtarbeit ist, zählt darin nur einmal. Überstunden in dieser Zeit stehen unter Abs 1, alle übrigen unter Abs 2.", z.Absatz1Gesamt)));
            stuecke.Add(Stueck.Absatz(kv.Zuschlagsregel));
            if (z.Mehrarbeit > 0) stuecke.Add(Stueck.Absatz(string.Format(kultur,
                "Mehrarbeit: {0:0.00} Std. über der täglichen Normalarbeitszeit sind noch keine Überstunden. Der {1} lässt je Woche {2:0.0#} Std. Mehrarbeit zu, am Tag bis {3:0.#} Std. Arbeitszeit. Sie wird ohne Zuschlag vergütet und zählt bei der Frage mit, ab welcher Überstunde der erhöhte Zuschlag gilt.",
                z.Mehrarbeit, kv.Titel, kv.MehrarbeitProWoche, kv.MehrarbeitTagesgrenze)));
            // Die Spalte nennt die Nachtstunden, ob die Nachtzulage gebührt
            // entscheidet sich nach Vereinbarung und Dienstplan, nicht hier.
            if (z.NachtKollektivvertrag > 0 && kv.NachtzulageBetrag > 0)
                stuecke.Add(Stueck.Absatz(string.Format(kultur,
                    "Die Spalte {0} nennt {1:0.00} Std. zwischen {2:hh\\:mm} und {3:hh\\:mm} Uhr. Dafür gebührt die Nachtzulage nach {6} des {4}, mindestens {5:0.00} Euro je Stunde, wenn die normale Arbeitszeit regelmäßig in die Nachtzeit fällt.",
                    NachtKopf(kv), z.NachtKollektivvertrag, kv.NachtzulageVon, kv.NachtzulageBis, kv.TitelGenitiv, kv.NachtzulageBetrag, kv.ParagrafNachtzulage)));
            stuecke.Add(Stueck.Absatz("Diese Aufstellung nennt Zeiten, keine Beträge. Ob für eine Stunde ein Zuschlag gebührt und wie hoch er ist, richtet sich nach Kollektivvertrag und Dienstvertrag. Überstunde ist nach " + kv.ParagrafUeberstunden + " des " + kv.TitelGenitiv + " nur die angeordnete Arbeitsstunde, und das sagt kein Zeitnachweis. Die Überstunden sind deshalb die Grundlage der Prüfung, nicht schon ihr Ergebnis."));
            // The All-In part is added from here, so it appears only when the surcharge table
            // does.
            AllInAnfuegen(ergebnis);
        }


        /// <summary>
        /// Monthly rest-period account: hours newly earned, hours used and the net change, with
        /// positive values signed by Vorzeichen. The header has three fields but the layout only
        /// two columns, so the print draws the first two.
        /// </summary>
        private void ErsatzruhekontoAnfuegen(Ergebnis ergebnis)
        {
            var spalten = new[] { 0f, Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Ueberschrift("Ersatzruhe im Monat"));
            stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Std.", string.Empty }, spalten, true));
            stuecke.Add(Stueck.Linie());
            // The label names the preliminary share when there is one, and refers to the table
            // above only when that table is printed.
            stuecke.Add(Stueck.Tabellenzeile(new[] { ergebnis.SummeVorlaeufig > 0
                    ? string.Format(kultur, "Neu entstanden{0}, davon vorläufig {1:0.00}", auswahl.Ersatzruhe ? ", laut Aufstellung oben" : string.Empty, ergebnis.SummeVorlaeufig)
                    : auswahl.Ersatzruhe ? "Neu entstanden, laut Aufstellung oben" : "Neu entstanden",
                Vorzeichen(ergebnis.Summe) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Verbraucht, laut Zeitnachweis gebucht", Vorzeichen(-ergebnis.ErsatzruheVerbraucht), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Veränderung des Ersatzruhe-Guthabens im Monat", Vorzeichen(ergebnis.ErsatzruheVeraenderung), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Abstand(8f));
            stuecke.Add(Stueck.Absatz("Als Verbrauch zählt jede Zeile des Zeitnachweises ohne Arbeitszeit, deren Beschreibung „Ersatzruhe“ enthält. Vorläufige Stunden hängen am Arbeitsbeginn des Folgemonats und werden genau, sobald dessen Zeitnachweis eingelesen ist."));
        }

        // Das Gleitzeitkonto im Monat, danach die Aufteilung der Gutstunden
        // laut Zeitnachweis, jede Zeile mit Begründung.
        private void GleitzeitAnfuegen(Ergebnis ergebnis)
        {
            // Added only for a model with flexitime.
            var z = ergebnis.Zuschlag;
            if (z == null || z.Modell == null || !z.Modell.MitGleitzeit) return;

            var spalten = new[] { 0f, Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Ueberschrift("Gleitzeit im Monat"));
            stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Std.", string.Empty }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Gutstunden: Arbeit im Rahmen über der Sollzeit", z.GleitzeitPlus.ToString("0.00", kultur), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Arbeitstage unter der Sollzeit", Vorzeichen(z.GleitzeitMinus), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Abbau: Gleitzeitausgleich an freien Tagen", Vorzeichen(z.GleitzeitAbbau), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Veränderung des Gleitzeitkontos im Monat", Vorzeichen(z.GleitzeitSaldo), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Abstand(8f));
            stuecke.Add(Stueck.Absatz(string.Format(kultur, "Gerechnet nach dem Arbeitszeitmodell: ins Konto läuft die Arbeit im Gleitzeitrahmen bis zur Tagesgrenze. Was darüber oder außerhalb des Rahmens liegt, etwa am Sonntag, ist oben als Überstunde ausgewiesen und steht nicht im Konto. Die Spalte GLZ des Zeitnachweises ergibt zum Vergleich {0} Std.; woher der Unterschied kommt, zeigt die Aufteilung darunter.",
                Vorzeichen(z.GleitzeitLautNachweis))));
            GleitzeitAbgleichAnfuegen(ergebnis, z.Modell);
        }

        /// <summary>
        /// Explains why the time record's GLZ column differs from the model's flexitime, through a
        /// breakdown table, the credit lines, what is paid out, a table per day and a closing
        /// paragraph. Added only when the reconciliation and the time credit both exist and the two
        /// totals differ.
        /// </summary>
        private void GleitzeitAbgleichAnfuegen(Ergebnis ergebnis, Arbeitszeitmodell modell)
        {
            var abgleich = ergebnis.GleitzeitAbgleich;
            // The time credit is computed here, including the hours paid out on request for the
            // current evaluation; a null result skips the whole part.
            var zeitguthaben = Zeitguthaben.Rechne(ergebnis, modell, AufWunschAusbezahlt());
            if (abgleich == null || zeitguthaben == null || abgleich.LautNachweis == abgleich.Konto) return;
            // Without an agreement in the model, the pay-out labels take their rates from the
            // default agreement.
            var kv = modell.Kollektivvertrag ?? Kollektivvertrag.Metallgewerbe();

            var spalten = new[] { 0f, Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Ueberschrift("Aufteilung der Gutstunden laut Zeitnachweis"));
            stuecke.Add(Stueck.Absatz("Das Zeitsystem schreibt jede Stunde über der Sollzeit als Gutstunde ins Zeitguthaben, auch am Sonntag, am Samstag nach Rahmenende und am Feiertag. So teilt sich die Gutschrift der Spalte GLZ auf, abgegolten nach der Vereinbarung im Arbeitszeitmodell des Mitarbeiters. Die Arbeit an einem Feiertag wird zur Gänze nach der Vereinbarung für Feiertagsarbeit abgegolten, auch die Stunden über der Sollzeit. Die Ersatzruhe steht nicht in der Spalte GLZ; sie wird dem Zeitguthaben zusätzlich gutgeschrieben."));
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Zeitguthaben", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Gleitzeitstunden nach dem Arbeitszeitmodell", Vorzeichen(abgleich.Konto) }, spalten, true));
            if (zeitguthaben.Ueberstunden != 0) stuecke.Add(Stueck.Tabellenzeile(new[] { zeitguthaben.UeberstundenGanz ? "Überstunden, zur Gänze ausbezahlt" : "Grundstunden der Überstunden, Zuschläge ausbezahlt", Vorzeichen(zeitguthaben.Ueberstunden) }, spalten, true));
            if (abgleich.Mehrarbeit != 0) stuecke.Add(Stueck.Tabellenzeile(new[] { "Mehrarbeit nach dem Kollektivvertrag", Vorzeichen(abgleich.Mehrarbeit) }, spalten, true));
            if (zeitguthaben.Feiertag != 0) stuecke.Add(Stueck.Tabellenzeile(new[] { zeitguthaben.FeiertagGanz ? "Feiertagsarbeit, zur Gänze ausbezahlt" : "Grundstunden der Feiertagsarbeit, Zuschläge ausbezahlt", Vorzeichen(zeitguthaben.Feiertag) }, spalten, true));
            if (abgleich.ErsatzruheVerbrauch != 0) stuecke.Add(Stueck.Tabellenzeile(new[] { "Ersatzruhe verbraucht, in der Spalte GLZ abgezogen", Vorzeichen(abgleich.ErsatzruheVerbrauch) }, spalten, true));
            if (abgleich.Sonstiges != 0) stuecke.Add(Stueck.Tabellenzeile(new[] { "im Zeitnachweis anders gebucht, bitte prüfen", Vorzeichen(abgleich.Sonstiges) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            GutschriftZeilen(zeitguthaben, spalten);
            stuecke.Add(Stueck.Abstand(8f));

            // Was ausbezahlt wird.
            AuszahlenAnfuegen(zeitguthaben, kv, spalten);

            var stundenspalten = new List<string> { "Tag", "GLZ laut\nNachweis", "davon\nGleitzeit", "Überstd.\n50 %", "Überstd.\n100 %" };
            // The extra-hours and holiday columns appear only if the month has such hours. The
            // field list below adds them under the same flags, so fields and titles stay aligned.
            bool mitMehrarbeit = abgleich.Mehrarbeit != 0;
            if (mitMehrarbeit) stundenspalten.Add("Mehr-\narbeit");
            bool mitFeiertag = abgleich.FeiertagBisSoll != 0;
            if (mitFeiertag) stundenspalten.Add("Feiertag\nbis Soll");
            stundenspalten.Add("Warum nicht ins Gleitzeitkonto");
            var breiten = new List<float> { 0f, 62f, 122f, 182f, 242f };
            // Column starts grow with the optional columns: the first five are fixed, each
            // optional column starts 60 after the previous one, and the reason column 68 after the
            // last. Example with both optional columns: 0, 62, 122, 182, 242, 302, 362, 430; with
            // neither, the reason column starts at 310.
            for (int i = 5; i < stundenspalten.Count - 1; i++) breiten.Add(breiten[breiten.Count - 1] + 60f);
            breiten.Add(breiten[breiten.Count - 1] + 68f);
            var stundenspaltenfeld = breiten.ToArray();

            Stueck kopf;
            stuecke.Add(kopf = Stueck.Tabellenkopf(stundenspalten.ToArray(), stundenspaltenfeld, true));
            stuecke.Add(Stueck.Linie());
            foreach (var tag in abgleich.Tage)
            {
                var felder = new List<string>
                {
                    tag.Datum.ToString("ddd dd.MM.", kultur),
                    Vorzeichen(tag.LautNachweis),
                    Vorzeichen(tag.Konto),
                    Leer(tag.Mit50),
                    Leer(tag.Mit100)
                };
                if (mitMehrarbeit) felder.Add(Leer(tag.Mehrarbeit));
                if (mitFeiertag) felder.Add(Leer(tag.FeiertagBisSoll));
                felder.Add(tag.Grund);
                var zeile = Stueck.Tabellenzeile(felder.ToArray(), stundenspaltenfeld, true);
                zeile.Kopf = kopf;
                stuecke.Add(zeile);
            }
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Abstand(6f));
            // The closing paragraph is put together from sentences, each included only when its
            // amounts are nonzero, and added as one paragraph.
            var schluss = new List<string> { "Für die Abrechnung: Die Gleitzeitstunden bleiben im Gleitzeitkonto. Die Ersatzruhe wird dem Zeitguthaben gutgeschrieben; verbrauchte Ersatzruhe zieht das Zeitsystem wie einen Gleitzeitausgleich als Minus ab, sie mindert aber das Ersatzruhe-Guthaben, nicht das Gleitzeitkonto." };
            if (zeitguthaben.AufWunschAusbezahlt != 0)
                schluss.Add(string.Format(kultur, "Auf Wunsch des Mitarbeiters werden {0:0.00} Std. aus dem Zeitguthaben ausbezahlt; sie sind dort auszubuchen.", zeitguthaben.AufWunschAusbezahlt));
            // Holiday overtime is taken out here because the holiday sentence below covers it.
            if (abgleich.Ueberstunden - abgleich.FeiertagUeberstunden != 0)
                schluss.Add(zeitguthaben.UeberstundenGanz
                    ? "Die Überstunden werden laut Vereinbarung samt Grundstunde ausbezahlt und gehören nicht ins Zeitguthaben."
                    : "Von den Überstunden werden laut Vereinbarung die Zuschläge ausbezahlt (§ 10 AZG), getrennt nach 50 und 100 Prozent wie oben; die Grundstunden bleiben im Zeitguthaben.");
            if (abgleich.FeiertagBisSoll + abgleich.FeiertagUeberstunden != 0)
                schluss.Add(zeitguthaben.FeiertagGanz
                    ? "Die Arbeit an Feiertagen, auch über der Sollzeit, wird laut Vereinbarung samt Feiertagsarbeitsentgelt nach § 9 ARG und Zuschlag ausbezahlt und gehört nicht ins Zeitguthaben."
                    : "Für die Arbeit an Feiertagen, auch über der Sollzeit, werden laut Vereinbarung die Zuschläge ausbezahlt; die Grundstunden bleiben im Zeitguthaben.");
            stuecke.Add(Stueck.Absatz(string.Join(" ", schluss)));
        }

        // ------------------------------------------------------------ Personalverrechnung

        /// <summary>
        /// Aufstellung für die Personalverrechnung: Arbeitszeit, Überstunden,
        /// Zeitguthaben, Nachtarbeit, Ersatzruhe und die nach dem Zeitsystem
        /// unbezahlten Nichtleistungszeiten, je mit der Rechtsgrundlage.
        /// </summary>
        private void PersonalverrechnungAnfuegen(Auswertung auswertung)
        {
            // Payroll summary for one evaluation; it needs both surcharge and check data and adds
            // nothing without them. Sections follow in a fixed order: working time, overtime,
            // part-time extra hours, pay-out, night, flexitime and rest period, time credit,
            // absence types, All-In. Paragraphs that must stay next to their table are flagged
            // Bleibt, because on a full sheet TexteNachhinten runs after this method.
            var ergebnis = auswertung.Ergebnis;
            var zuschlag = ergebnis.Zuschlag;
            var gegenprobe = ergebnis.Gegenprobe;
            if (zuschlag == null || gegenprobe == null) return;
            var modell = zuschlag.Modell ?? ergebnis.Modell;
            var kv = modell != null && modell.Kollektivvertrag != null ? modell.Kollektivvertrag : Kollektivvertrag.Metallgewerbe();

            var spalten = new[] { 0f, Stueck.Rechts(180f), Stueck.Rechts(90f) };
            var spaltenEinzel = new[] { 0f, Stueck.Rechts(90f) };
            // Steht schon ein Blatt davor, beginnt die Aufstellung auf einer
            // neuen Seite.
            if (stuecke.Count > blattBeginn) stuecke.Add(Stueck.Wechsel());
            stuecke.Add(Stueck.Titel("Aufstellung für die Personalverrechnung"));
            stuecke.Add(Stueck.Kopfzeile("Klient", ergebnis.Klient));
            stuecke.Add(Stueck.Kopfzeile("Mitarbeiter", MitarbeiterMitNummer(ergebnis)));
            stuecke.Add(Stueck.Kopfzeile("Abrechnungsmonat", ergebnis.MonatText));
            stuecke.Add(Stueck.Kopfzeile("Kollektivvertrag", kv.Titel));
            stuecke.Add(Stueck.Abstand(6f));

            stuecke.Add(Stueck.Ueberschrift("Arbeitszeit"));
            stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Tage", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Sollzeit laut Zeitnachweis", string.Empty, gegenprobe.SollMonat.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "gearbeitet, Pause abgezogen", zuschlag.Tage.Count.ToString(kultur), gegenprobe.Gearbeitet.ToString("0.00", kultur) }, spalten, true));
            // Days count those with any Sunday or holiday hours; the hours are the month totals.
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon Sonntagsarbeit", zuschlag.Tage.Count(t => t.Sonntag > 0).ToString(kultur), zuschlag.Sonntag.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon Feiertagsarbeit", zuschlag.Tage.Count(t => t.Feiertag > 0).ToString(kultur), zuschlag.Feiertag.ToString("0.00", kultur) }, spalten, true));
            if (zuschlag.Mehrarbeit > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { MehrarbeitText(kv), string.Empty, zuschlag.Mehrarbeit.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Abstand(8f));

            var spaltenZuschlag = new[] { 0f, Stueck.Rechts(270f), Stueck.Rechts(180f), Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Ueberschrift("Überstunden"));
            stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, Prozent(kv.Grundzuschlag), Prozent(kv.NachtZuschlag), "zusammen" }, spaltenZuschlag, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Summenzeile("§ 68 Abs 1 EStG", zuschlag.Absatz1Mit50, zuschlag.Absatz1Mit100, spaltenZuschlag));
            stuecke.Add(Summenzeile("§ 68 Abs 2 EStG", zuschlag.Absatz2Mit50, zuschlag.Absatz2Mit100, spaltenZuschlag));
            stuecke.Add(Summenzeile("davon die ersten " + zuschlag.BeguenstigteUeberstunden + " im Monat, begünstigt", zuschlag.BeguenstigtMit50, zuschlag.BeguenstigtMit100, spaltenZuschlag));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Summenzeile("gesamt", zuschlag.Absatz1Mit50 + zuschlag.Absatz2Mit50, zuschlag.Absatz1Mit100 + zuschlag.Absatz2Mit100, spaltenZuschlag));
            stuecke.Add(Stueck.Abstand(8f));

            Zeitguthaben zeitguthaben = null;
            // The part-time section appears only with part-time extra hours, and its note is
            // flagged Bleibt so it stays with the table.
            if (zuschlag.TeilzeitMehrarbeit > 0)
            {
                stuecke.Add(Stueck.Ueberschrift(zuschlag.TeilzeitNurKandidat ? "Teilzeit-Mehrarbeit, nur Kandidat (Gleitzeit)" : "Teilzeit-Mehrarbeit nach § 19d Abs 3 AZG"));
                stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Std." }, spaltenEinzel, true));
                stuecke.Add(Stueck.Linie());
                stuecke.Add(Stueck.Tabellenzeile(new[] { "über der vereinbarten Teilzeit, bis zur Normalarbeitszeit des KV", zuschlag.TeilzeitMehrarbeit.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "davon zuschlagsfrei, § 19d Abs 3c AZG", zuschlag.TeilzeitZuschlagsfrei.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "davon mit 25 Prozent Zuschlag, § 19d Abs 3a AZG", zuschlag.TeilzeitMit25.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Linie());
                var teilzeitHinweis = Stueck.Absatz(zuschlag.TeilzeitNurKandidat
                    ? "Bei Gleitzeit entfällt der Zuschlag, wenn die vereinbarte Arbeitszeit im Durchschnitt der Gleitzeitperiode nicht überschritten wird (§ 19d Abs 3b Z 2 AZG). Erst am Ende der Periode steht fest, ob er zu zahlen ist."
                    : "Der Zuschlag entfällt, wenn die Mehrarbeit im Kalendervierteljahr oder einem anderen festgelegten Zeitraum von drei Monaten im Verhältnis 1:1 durch Zeitausgleich ausgeglichen wird (§ 19d Abs 3b Z 1 AZG).");
                teilzeitHinweis.Bleibt = true;
                stuecke.Add(teilzeitHinweis);
                stuecke.Add(Stueck.Abstand(8f));
            }

            // Zeitguthaben: was ausbezahlt wird.
            zeitguthaben = Zeitguthaben.Rechne(ergebnis, modell, AufWunschAusbezahlt());
            if (zeitguthaben != null) AuszahlenAnfuegen(zeitguthaben, kv, spaltenEinzel);

            if (zuschlag.Nacht > 0 || zuschlag.NachtKollektivvertrag > 0)
            {
                var spaltenNacht = new[] { 0f, Stueck.Rechts(270f), Stueck.Rechts(180f), Stueck.Rechts(90f) };
                var nachttage = zuschlag.Tage.Where(t => t.NachtKollektivvertrag > 0).Select(t => t.Datum.Date)
                    .Distinct().OrderBy(t => t).ToList();
                // Counts weeks by mapping each date to the Monday of its week: ((int)DayOfWeek +
                // 6) % 7 is 0 for Monday and 6 for Sunday. Example: a Wednesday goes back 2 days;
                // a Sunday goes back 6, so it belongs to the week that began the Monday before.
                int wochen = nachttage.Select(t => t.AddDays(-(((int)t.DayOfWeek + 6) % 7))).Distinct().Count();
                stuecke.Add(Stueck.Ueberschrift("Nacht"));
                stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Tage", "Std.", "Euro" }, spaltenNacht, true));
                stuecke.Add(Stueck.Linie());
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Nachtarbeit nach § 68 Abs 6 EStG, 19 bis 7 Uhr", zuschlag.Tage.Count(t => t.Nacht > 0).ToString(kultur), zuschlag.Nacht.ToString("0.00", kultur), string.Empty }, spaltenNacht, true));
                // The amount is hours times the hourly rate, rounded to cents; the label's second
                // line says it applies only if the allowance is due.
                stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Nachtzulage nach § 6 KV, {0:hh\\:mm} bis {1:hh\\:mm} Uhr\n{2:0.00} Euro je Std., falls zu zahlen", kv.NachtzulageVon, kv.NachtzulageBis, kv.NachtzulageBetrag),
                    nachttage.Count.ToString(kultur), zuschlag.NachtKollektivvertrag.ToString("0.00", kultur), Math.Round(zuschlag.NachtKollektivvertrag * kv.NachtzulageBetrag, 2).ToString("0.00", kultur) }, spaltenNacht, true));
                stuecke.Add(Stueck.Linie());
                stuecke.Add(Stueck.Abstand(4f));
                // Ob die Nachtzulage gebührt, hängt an der Regelmäßigkeit der
                // Nachtarbeit; der Hinweis nennt dafür die Tage.
                if (nachttage.Count > 0 && kv.NachtzulageBetrag > 0)
                {
                    var tage = string.Join(", ", nachttage.Select(t => t.ToString("dd.MM.", kultur)));
                    // Three or more night days, or nights in at least two weeks, count as a sign
                    // of regularity and get the advisory text; fewer get the text saying no
                    // regularity shows. Example: two nights in one week get the second text, two
                    // nights in different weeks the first.
                    stuecke.Add(Stueck.Absatz(nachttage.Count >= 3 || wochen >= 2
                        ? string.Format(kultur, "Hinweis: Zwischen {0:hh\\:mm} und {1:hh\\:mm} Uhr wurde an {2} Tagen {3} gearbeitet ({5}). Das deutet auf eine Regelmäßigkeit hin. Nach {7} des {6} gebührt die Nachtzulage, wenn die normale Arbeitszeit aufgrund der im Betrieb festgelegten Arbeitszeiteinteilung regelmäßig ganz oder zum Teil in die Nachtzeit fällt. Bitte prüfen, ob das hier zutrifft und die Nachtzulage auszuzahlen ist.",
                            kv.NachtzulageVon, kv.NachtzulageBis, nachttage.Count, wochen == 1 ? "in einer Woche" : string.Format(kultur, "in {0} Wochen", wochen),
                            string.Empty, tage, kv.TitelGenitiv, kv.ParagrafNachtzulage)
                        : string.Format(kultur, "Zwischen {0:hh\\:mm} und {1:hh\\:mm} Uhr wurde nur an {2} Tag{3} gearbeitet ({4}); eine Regelmäßigkeit ist in diesem Monat nicht zu erkennen. Die Nachtzulage nach {6} des {5} gebührt nur, wenn die normale Arbeitszeit nach der Arbeitszeiteinteilung regelmäßig in die Nachtzeit fällt; ist das vereinbart, ist sie trotzdem auszuzahlen.",
                            kv.NachtzulageVon, kv.NachtzulageBis, nachttage.Count, nachttage.Count == 1 ? string.Empty : "en", tage, kv.TitelGenitiv, kv.ParagrafNachtzulage)));
                    // The paragraph just added is flagged Bleibt, so it stays below the night
                    // table instead of moving to the explanations.
                    var hinweis = stuecke[stuecke.Count - 1]; hinweis.Bleibt = true;
                }
                stuecke.Add(Stueck.Abstand(8f));
            }

            // Gleitzeit und Ersatzruhe, danach die Gutschrift ins Zeitguthaben
            stuecke.Add(Stueck.Ueberschrift("Gleitzeit und Ersatzruhe"));
            stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Std." }, spaltenEinzel, true));
            stuecke.Add(Stueck.Linie());
            if (modell != null && modell.MitGleitzeit)
            {
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Gutstunden im Gleitzeitrahmen", Vorzeichen(zuschlag.GleitzeitPlus) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Veränderung des Gleitzeitkontos", Vorzeichen(zuschlag.GleitzeitSaldo) }, spaltenEinzel, true));
            }
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Ersatzruhe neu entstanden", Vorzeichen(ergebnis.Summe) }, spaltenEinzel, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Ersatzruhe verbraucht", Vorzeichen(-ergebnis.ErsatzruheVerbraucht) }, spaltenEinzel, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Abstand(8f));
            if (zeitguthaben != null)
            {
                stuecke.Add(Stueck.Ueberschrift("Zeitguthaben"));
                stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Std." }, spaltenEinzel, true));
                stuecke.Add(Stueck.Linie());
                GutschriftZeilen(zeitguthaben, spaltenEinzel);
                stuecke.Add(Stueck.Linie());
                stuecke.Add(Stueck.Abstand(8f));
            }

            // Nichtleistungszeiten nach Art zusammengefasst
            var nichtleistungen = ergebnis.Nichtleistungen ?? new List<Nichtleistung>();
            // Die bekannten Arten stehen immer da, auch wenn sie im Zeitnachweis
            // nicht vorkamen; danach die übrigen.
            var arten = new List<string>(StandardNichtleistungen);
            // Standard types come first in their fixed order, even with zero hours. Other types
            // from the data follow, compared case-insensitively, each listed once and sorted.
            arten.AddRange(nichtleistungen.Select(n => n.Art).Where(art =>
                !arten.Contains(art, StringComparer.CurrentCultureIgnoreCase))
                .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(art => art, StringComparer.CurrentCultureIgnoreCase));
            stuecke.Add(Stueck.Ueberschrift("Nichtleistungszeiten"));
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Art", "Tage", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            foreach (var art in arten)
            {
                var derArt = nichtleistungen.Where(n => string.Equals(n.Art, art, StringComparison.CurrentCultureIgnoreCase)).ToList();
                // Days and hours are summed per type over entries matched case-insensitively; a
                // type without entries shows zero.
                stuecke.Add(Stueck.Tabellenzeile(new[] { art, derArt.Sum(n => n.Tage).ToString(kultur), derArt.Sum(n => n.Stunden).ToString("0.00", kultur) }, spalten, true));
            }
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Abstand(8f));

            // All-In als Abschluss
            var allIn = ergebnis.AllIn;
            // Only a complete All-In calculation gets this short table; on the sheet,
            // AllInAnfuegen covers the incomplete case.
            if (allIn != null && allIn.Vollstaendig)
            {
                stuecke.Add(Stueck.Ueberschrift("All-In"));
                stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Euro" }, spaltenEinzel, true));
                stuecke.Add(Stueck.Linie());
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Überzahlung", allIn.Ueberzahlung.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Wert der Mehrleistungen", allIn.WertGesamt.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Deckung im Monat", Vorzeichen(allIn.Deckung) }, spaltenEinzel, true));
                if (allIn.Gesamt != null) stuecke.Add(Stueck.Tabellenzeile(new[] { "Deckung " + allIn.Gesamt.Bezeichnung + ", bisher", Vorzeichen(allIn.Gesamt.Deckung) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Zuschläge steuerfrei nach § 68 Abs 2 EStG", allIn.SteuerfreiAbsatz2.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Zuschläge steuerfrei nach § 68 Abs 1 EStG", allIn.SteuerfreiAbsatz1.ToString("0.00", kultur) }, spaltenEinzel, true));
                stuecke.Add(Stueck.Linie());
            }
        }

        // Was laut Mitarbeiterakte im Monat auf Wunsch aus dem Zeitguthaben
        // ausbezahlt wird.
        private decimal AufWunschAusbezahlt()
        {
            // Zero unless the current evaluation has both a file and data; otherwise the file is
            // asked for the month starting at the data's first day. It depends on aktuelle, so its
            // result only fits the evaluation being built at the time.
            return aktuelle != null && aktuelle.Akte != null && aktuelle.Daten != null
                ? aktuelle.Akte.AusbezahltIm(aktuelle.Daten.ErsterTag)
                : 0;
        }

        // Zeilen der Gutschrift auf das Zeitguthaben.
        private void GutschriftZeilen(Zeitguthaben g, float[] spalten)
        {
            // Starts from the GLZ credit, lists each nonzero correction with its sign, and adds a
            // total line under a rule only when the corrections change the credit.
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Gutschrift laut Spalte GLZ des Zeitnachweises", Vorzeichen(g.LautNachweis) }, spalten, true));
            if (g.ZurGaenzeAusbezahlt != 0)
                stuecke.Add(Stueck.Tabellenzeile(new[] { "davon zur Gänze ausbezahlt, aus dem Zeitguthaben auszubuchen", Vorzeichen(-g.ZurGaenzeAusbezahlt) }, spalten, true));
            if (g.AufWunschAusbezahlt != 0)
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Gutstunden auf Wunsch ausbezahlt, aus dem Zeitguthaben auszubuchen", Vorzeichen(-g.AufWunschAusbezahlt) }, spalten, true));
            if (g.ErsatzruheNeu != 0)
                stuecke.Add(Stueck.Tabellenzeile(new[] { g.ErsatzruheNeuVorlaeufig > 0
                        ? string.Format(kultur, "Ersatzruhe neu entstanden, davon vorläufig {0:0.00}", g.ErsatzruheNeuVorlaeufig)
                        : "Ersatzruhe neu entstanden", Vorzeichen(g.ErsatzruheNeu) }, spalten, true));
            if (g.ErsatzruheVerbrauchAusserhalb != 0)
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Ersatzruhe verbraucht, nicht in der Spalte GLZ abgezogen", Vorzeichen(-g.ErsatzruheVerbrauchAusserhalb) }, spalten, true));
            if (g.Gutschrift != g.LautNachweis)
            {
                stuecke.Add(Stueck.Linie());
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Gutschrift auf das Zeitguthaben im Monat", Vorzeichen(g.Gutschrift) }, spalten, true));
            }
        }

        // Auszahlung der Über- und Feiertagsstunden laut Vereinbarung, jede
        // Zeile mit Bewertung, jeweils nach 50 und 100 Prozent getrennt.
        private void AuszahlenAnfuegen(Zeitguthaben g, Kollektivvertrag kv, float[] spalten)
        {
            // Pay-out table with one row per nonzero share, labelled by whether the whole hour or
            // only the surcharge is paid, and with its rate. Nothing is added when overtime,
            // holiday work and pay-out on request are all zero.
            if (g.Ueberstunden == 0 && g.Feiertag == 0 && g.AufWunschAusbezahlt == 0) return;
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Auszuzahlen", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            Auszahlzeile(spalten, "Überstunden", g.UeberstundenGanz, g.Mit50, kv.Grundzuschlag);
            Auszahlzeile(spalten, "Überstunden", g.UeberstundenGanz, g.Mit100, kv.NachtZuschlag);
            Auszahlzeile(spalten, "Feiertagsarbeit bis zur Sollzeit", g.FeiertagGanz, g.FeiertagBisSoll, kv.FeiertagZuschlag);
            // When hours up to the target exist, the over-target rows say so to tell the two
            // apart; otherwise they are labelled plain holiday work.
            Auszahlzeile(spalten, g.FeiertagBisSoll != 0 ? "Feiertagsarbeit über der Sollzeit" : "Feiertagsarbeit", g.FeiertagGanz, g.FeiertagMit50, kv.Grundzuschlag);
            Auszahlzeile(spalten, g.FeiertagBisSoll != 0 ? "Feiertagsarbeit über der Sollzeit" : "Feiertagsarbeit", g.FeiertagGanz, g.FeiertagMit100, kv.NachtZuschlag);
            if (g.AufWunschAusbezahlt != 0)
                stuecke.Add(Stueck.Tabellenzeile(new[] { "Gutstunden auf Wunsch: Grundstunde", g.AufWunschAusbezahlt.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Abstand(8f));
        }

        /// <summary>
        /// Zero hours add no row. Example: ganz true, was "Überstunden" and rate 50 give the label
        /// "Überstunden: Grundstunde und 50 % Zuschlag".
        /// </summary>
        private void Auszahlzeile(float[] spalten, string was, bool ganz, decimal stunden, decimal zuschlag)
        {
            if (stunden == 0) return;
            stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, ganz ? "{0}: Grundstunde und {1:0.#} % Zuschlag" : "{0}: nur der Zuschlag von {1:0.#} %", was, zuschlag),
                stunden.ToString("0.00", kultur) }, spalten, true));
        }

        /// <summary>
        /// Zero prints as an empty cell, so the day table shows only the shares that occur;
        /// negative values are printed.
        /// </summary>
        private string Leer(decimal stunden)
        {
            return stunden == 0 ? string.Empty : stunden.ToString("0.00", kultur);
        }

        /// <summary>
        /// Absence periods sorted by type and start date, followed by one total row per type. The
        /// totals group types case-insensitively and are labelled with the spelling of the group's
        /// first entry.
        /// </summary>
        private void NichtleistungenAnfuegen(Ergebnis ergebnis)
        {
            var liste = ergebnis.Nichtleistungen;
            if (liste == null || liste.Count == 0) return;
            var spalten = new[] { 0f, 200f, 270f, Stueck.Rechts(180f), Stueck.Rechts(90f) };
            Stueck kopf;
            stuecke.Add(Stueck.Ueberschrift("Nichtleistungszeiten"));
            stuecke.Add(kopf = Stueck.Tabellenkopf(new[] { "Art", "von", "bis", "Tage", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            foreach (var n in liste.OrderBy(n => n.Art, StringComparer.CurrentCultureIgnoreCase).ThenBy(n => n.Von))
            {
                var zeile = Stueck.Tabellenzeile(new[] { n.Bezeichnung,
                    n.Von.ToString("ddd dd.MM.", kultur), n.Bis.ToString("ddd dd.MM.", kultur),
                    n.Tage.ToString(kultur), n.Stunden.ToString("0.00", kultur) }, spalten, true);
                zeile.Kopf = kopf;
                stuecke.Add(zeile);
            }
            stuecke.Add(Stueck.Linie());
            foreach (var art in liste.GroupBy(n => n.Art, StringComparer.CurrentCultureIgnoreCase).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                stuecke.Add(Stueck.Tabellenzeile(new[] { art.Key + " gesamt", string.Empty, string.Empty,
                    art.Sum(n => n.Tage).ToString(kultur), art.Sum(n => n.Stunden).ToString("0.00", kultur) }, spalten, true));
            }
            stuecke.Add(Stueck.Abstand(8f));
            stuecke.Add(Stueck.Absatz("Übernommen aus dem Zeitnachweis: jede Zeile ohne Arbeitszeit mit Abwesenheitsstunden, aufeinanderfolgende Kalendertage derselben Art zu einem Zeitraum zusammengezogen. Dazu die gesetzlichen Feiertage an Werktagen mit der Sollzeit des Tages, auch wenn an ihnen gearbeitet wurde."));
        }

        /// <summary>
        /// Two balancing tables. The month's target is split into work, absences, holidays and
        /// flexitime; the worked hours are split into target, flexitime, extra hours and overtime.
        /// Each table ends with the unassigned rest. Day lists and the deviation note are plain
        /// paragraphs and move to the explanations.
        /// </summary>
        private void GegenprobeAnfuegen(Ergebnis ergebnis)
        {
            var g = ergebnis.Gegenprobe;
            if (g == null) return;
            var spalten = new[] { 0f, Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Ueberschrift("Gegenprobe der Stunden"));
            // Erste Gleichung: jede Stunde des Sollplans findet einen Platz
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Sollzeit des Monats", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Sollzeit laut Zeitnachweis", g.SollMonat.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon gearbeitet bis zur Sollzeit", Minus(g.ArbeitBisSoll) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon als Abwesenheit gebucht", Minus(g.Abwesenheit) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon Feiertage, durch das Feiertagsentgelt gedeckt", Minus(g.FeiertageFrei) }, spalten, true));
            if (g.AusGleitzeit > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { "davon an kurzen Tagen aus dem Gleitzeitkonto", Minus(g.AusGleitzeit) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            // The label says whether anything is left; the amount is printed either way.
            stuecke.Add(Stueck.Tabellenzeile(new[] { g.SollOffen == 0 ? "Offen: nichts, jede Stunde ist untergebracht" : "Offen: weder gearbeitet noch gebucht", g.SollOffen.ToString("0.00", kultur) }, spalten, true));
            if (g.TageOhneBuchung.Count > 0) stuecke.Add(Stueck.Absatz("Tage mit Sollzeit ohne Arbeit und ohne Buchung: " + string.Join(", ",
                g.TageOhneBuchung.Select(t => t.ToString("ddd dd.MM.", kultur))) + ". Hier fehlt vermutlich eine Buchung im Zeitsystem."));
            if (g.TageUnterSoll.Count > 0) stuecke.Add(Stueck.Absatz("Arbeitstage unter der Sollzeit ohne Buchung für den Rest: " + string.Join(", ",
                g.TageUnterSoll.Select(t => t.ToString("ddd dd.MM.", kultur))) + "."));
            stuecke.Add(Stueck.Abstand(8f));
            // Zweite Gleichung: jede gearbeitete Stunde findet einen Topf
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Gearbeitete Zeit", "Std." }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "gearbeitet, Pause abgezogen", g.Gearbeitet.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon bis zur Sollzeit", Minus(g.ArbeitBisSoll) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon ins Gleitzeitkonto", Minus(g.Gleitzeit) }, spalten, true));
            if (g.Mehrarbeit > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { "davon Mehrarbeit", Minus(g.Mehrarbeit) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon Überstunden", Minus(g.Ueberstunden) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { g.ArbeitOffen == 0 ? "Offen: nichts, jede Stunde ist verteilt" : "Offen: keinem Topf zugeordnet", g.ArbeitOffen.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "zum Vergleich: Spalte NetAn des Zeitnachweises", g.GearbeitetLautNachweis.ToString("0.00", kultur) }, spalten, true));
            // Weicht die Summe von der NetAn-Spalte ab, kann das mit der
            // Behandlung von Zeilen zusammenhängen, bei denen nicht jeder Wert gebucht ist.
            if (g.AbweichungNachweis != 0) stuecke.Add(Stueck.Absatz(string.Format(kultur, "Die gearbeitete Zeit weicht um {0:0.00} Std. von der Spalte NetAn ab. Das kommt vor, wenn eine Zeile ohne Uhrzeit Stunden trägt oder die Pause anders gebucht ist. Sieh die Tage in der Zeitenliste nach.", g.AbweichungNachweis)));
        }

        /// <summary>
        /// Shows positive hours with a leading minus, because these lines subtract from the total
        /// above them; zero and negative values are formatted as they are.
        /// </summary>
        private string Minus(decimal stunden) { return stunden > 0 ? "-" + stunden.ToString("0.00", kultur) : stunden.ToString("0.00", kultur); }

        /// <summary>
        /// Adds an explicit plus to positive values so gains and losses read alike; negatives keep
        /// their own minus, and zero has no sign.
        /// </summary>
        private string Vorzeichen(decimal stunden) { return stunden > 0 ? "+" + stunden.ToString("0.00", kultur) : stunden.ToString("0.00", kultur); }

        // Die drei Spalten eines Tages: Stunden, Zuschlag, Absatz
        private string[] Zuschlagsspalten(Zuschlagstag tag)
        {
            // Fills three parallel lists with one entry per nonzero share and joins each with
            // newlines, so the three cells line up line by line. Order: paragraph 1 at the higher
            // rate, paragraph 1 at the base rate, the same for paragraph 2, then extra hours with
            // an empty paragraph entry. Example: 1.5 h under paragraph 1 at base rate and 2 h
            // under paragraph 2 at the higher rate give two hour lines, the matching rates, and
            // "Abs 1\nAbs 2".
            var stunden = new List<string>();
            var zuschlag = new List<string>();
            var absatz = new List<string>();
            Teil(stunden, zuschlag, absatz, tag.Absatz1Mit100, zuschlagErhoeht, "Abs 1");
            Teil(stunden, zuschlag, absatz, tag.Absatz1Mit50, zuschlagGrund, "Abs 1");
            Teil(stunden, zuschlag, absatz, tag.Absatz2Mit100, zuschlagErhoeht, "Abs 2");
            Teil(stunden, zuschlag, absatz, tag.Absatz2Mit50, zuschlagGrund, "Abs 2");
            Teil(stunden, zuschlag, absatz, tag.Mehrarbeit, "Mehrarbeit", string.Empty);
            return new[] { string.Join("\n", stunden), string.Join("\n", zuschlag), string.Join("\n", absatz) };
        }

        /// <summary>
        /// Adds one share to all three lists at once, which keeps their lines aligned; zero and
        /// negative amounts are left out.
        /// </summary>
        private void Teil(List<string> stunden, List<string> zuschlag, List<string> absatz, decimal wert, string text, string abs)
        {
            if (wert <= 0) return;
            stunden.Add(wert.ToString("0.00", kultur));
            zuschlag.Add(text);
            absatz.Add(abs);
        }

        /// <summary>
        /// Row with the label, both rate amounts and their sum, computed here.
        /// </summary>
        private Stueck Summenzeile(string bezeichnung, decimal mit50, decimal mit100, float[] spalten)
        {
            return Stueck.Tabellenzeile(new[] { bezeichnung, mit50.ToString("0.00", kultur), mit100.ToString("0.00", kultur), (mit50 + mit100).ToString("0.00", kultur) }, spalten, true);
        }

        /// <summary>
        /// Rate label with at most one decimal: 50 gives "50 %", and 12.5 keeps its decimal with
        /// the culture's separator.
        /// </summary>
        private string Prozent(decimal wert) { return wert.ToString("0.#", kultur) + " %"; }
        /// <summary>
        /// Without an agreement, or with a zero rate, the label says no surcharge.
        /// </summary>
        private static string MehrarbeitText(Kollektivvertrag kv)
        {
            return kv == null || kv.MehrarbeitZuschlag <= 0 ? "Mehrarbeit ohne Zuschlag"
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, "Mehrarbeit mit {0:0.#} % Zuschlag", kv.MehrarbeitZuschlag);
        }
        /// <summary>
        /// Uses only the hour parts, so 22:00 to 06:00 gives "22-6"; minutes are not shown.
        /// </summary>
        private static string NachtKopf(Kollektivvertrag kv) { return kv.NachtzulageVon.Hours + "-" + kv.NachtzulageBis.Hours; }

        // ------------------------------------------------------------ All-In

        private void AllInAnfuegen(Ergebnis ergebnis)
        {
            // All-In cover check on the sheet. With incomplete data only the heading and an advice
            // paragraph are added, and TexteNachhinten moves that paragraph to the explanations.
            // Otherwise it adds the salary comparison, the value of each extra service, the
            // monthly cover, the tax-free surcharges and the notes. It ends with either the period
            // overview or a note that only this month was checked.
            var d = ergebnis.AllIn;
            if (d == null) return;
            stuecke.Add(Stueck.Ueberschrift("All-In: Deckungsprüfung für den Monat"));
            if (!d.Vollstaendig)
            {
                stuecke.Add(Stueck.Absatz("Für die Deckungsprüfung fehlen All-In-Gehalt oder KV-Mindestgehalt. Trag beim Mitarbeiter das All-In-Gehalt und die Einstufung ein, oder das Mindestgehalt von Hand, wenn es keine Gehaltstabelle gibt."));
                return;
            }
            var spalten = new[] { 0f, Stueck.Rechts(180f), Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Tabellenkopf(new[] { string.Empty, "Std.", "Euro" }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "All-In-Gehalt", string.Empty, d.AllInGehalt.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { string.IsNullOrEmpty(d.Einstufung) ? "KV-Mindestgehalt" : "KV-Mindestgehalt, Einstufung " + d.Einstufung, string.Empty, d.KvMindestgehalt.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Überzahlung, deckt die Mehrleistungen", string.Empty, d.Ueberzahlung.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            // The label shows how the hourly value arises: minimum salary divided by the divisor,
            // times 1 plus the rate. Example: a rate of 50 prints the factor 1.5.
            stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Überstunden mit {0:0.#} % (Mindestgehalt : {1:0.#} x {2:0.##})", d.Grundzuschlag, d.Ueberstundenteiler, 1 + d.Grundzuschlag / 100m), d.StundenGrund.ToString("0.00", kultur), d.WertGrund.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Überstunden mit {0:0.#} % (Mindestgehalt : {1:0.#} x {2:0.##})", d.ErhoehterZuschlag, d.Ueberstundenteiler, 1 + d.ErhoehterZuschlag / 100m), d.StundenErhoeht.ToString("0.00", kultur), d.WertErhoeht.ToString("0.00", kultur) }, spalten, true));
            if (d.StundenGleitzeitUeberhang > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Gleitzeit über der Übertragungsgrenze, als Überstunden mit {0:0.#} %", d.Grundzuschlag), d.StundenGleitzeitUeberhang.ToString("0.00", kultur), d.WertGleitzeitUeberhang.ToString("0.00", kultur) }, spalten, true));
            // Shares the All-In agreement does not cover show their hours but leave the amount
            // empty, and the label says so.
            if (d.StundenMehrarbeit > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Mehrarbeit (Mindestgehalt : {0:0.#}){1}", d.Mehrarbeitsteiler, d.DecktMehrarbeit ? string.Empty : ", nicht im All-In"), d.StundenMehrarbeit.ToString("0.00", kultur), d.DecktMehrarbeit ? d.WertMehrarbeit.ToString("0.00", kultur) : string.Empty }, spalten, true));
            if (d.NachtzulageStunden > 0 && d.NachtzulageBetrag > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Nachtzulage ({0:0.00} Euro je Std.){1}", d.NachtzulageBetrag, d.DecktNachtzulage ? string.Empty : ", nicht im All-In"), d.NachtzulageStunden.ToString("0.00", kultur), d.DecktNachtzulage ? d.WertNachtzulage.ToString("0.00", kultur) : string.Empty }, spalten, true));
            if (d.SonntagStunden + d.FeiertagStunden > 0) stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Sonntags- und Feiertagszuschläge ohne Überstunden{0}", d.DecktSonnFeiertag ? string.Empty : ", nicht im All-In"), (d.SonntagStunden + d.FeiertagStunden).ToString("0.00", kultur), d.DecktSonnFeiertag ? d.WertSonnFeiertag.ToString("0.00", kultur) : string.Empty }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Wert der Mehrleistungen", string.Empty, d.WertGesamt.ToString("0.00", kultur) }, spalten, true));
            // The label follows the sign, and the amount is shown without it.
            stuecke.Add(Stueck.Tabellenzeile(new[] { d.Deckung >= 0 ? "In diesem Monat gedeckt, Rest" : "In diesem Monat nicht gedeckt, es fehlen", string.Empty, Math.Abs(d.Deckung).ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Abstand(8f));
            SteuerfreiAnfuegen(d);
            // The notes are joined into one paragraph.
            var hinweise = new List<string> { "Mindestgehalt: " + d.HerkunftMindestgehalt + "." };
            if (d.GleitzeitStand.HasValue) hinweise.Add(string.Format(kultur, "Gleitzeitstand am Monatsende {0:0.00} Std., aus dem Anfangsstand fortgeschrieben.", d.GleitzeitStand.Value));
            hinweise.AddRange(d.GleitzeitHinweise);
            stuecke.Add(Stueck.Absatz(string.Join(" ", hinweise)));
            // Zeitraum am Ende: der Stand je Monat, die frei gebliebenen
            // Überstunden und der Kippzeitpunkt.
            if (d.Gesamt != null) ZeitraumAnfuegen(d.Gesamt);
            else stuecke.Add(Stueck.Absatz("Bewertet auf Basis des KV-Mindestgehalts mit dem Teiler des Kollektivvertrags. Reisekosten und Zulagen, die nicht im Zeitnachweis stehen, sind nicht enthalten. Geprüft ist hier nur dieser Monat; üblich ist ein längerer Beobachtungszeitraum, der im Arbeitszeitmodell eingestellt werden kann."));
        }

        /// <summary>
        /// Tax-free surcharges: the month's total overtime, the preferential hours with the month's
        /// cap, and the Sunday, holiday and night part with its own cap; both caps come from
        /// Zuschlagszeiten.
        /// </summary>
        private void SteuerfreiAnfuegen(AllInDeckung d)
        {
            var spalten = new[] { 0f, Stueck.Rechts(180f), Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Tabellenkopf(new[] { "Steuerfrei nach § 68 EStG", "Std.", "Euro" }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Überstunden im Monat", d.UeberstundenGesamt.ToString("0.00", kultur), string.Empty }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Abs 2: Zuschläge der ersten {0}, höchstens 50 % und {1:0} Euro", d.BeguenstigteUeberstunden, Zuschlagszeiten.Absatz2HoechstbetragIm(d.Monat)), (d.BeguenstigtMit50 + d.BeguenstigtMit100).ToString("0.00", kultur), d.SteuerfreiAbsatz2.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { string.Format(kultur, "Abs 1: Sonntag, Feiertag, Nacht, höchstens {0:0} Euro", Zuschlagszeiten.Absatz1Hoechstbetrag), string.Empty, d.SteuerfreiAbsatz1.ToString("0.00", kultur) }, spalten, true));
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Absatz("Die Zuschläge sind aus dem All-In-Gehalt herausgerechnet, mit dem Stundensatz des KV-Mindestgehalts. Schmutz-, Erschwernis- und Gefahrenzulagen zählen zur Grenze nach Abs 1 dazu, stehen aber nicht im Zeitnachweis. Maßgeblich ist die Abrechnung."));
        }

        /// <summary>
        /// Cover per month across the observation period, with the header repeated on page breaks.
        /// Then come the period total, the overtime hours the overpayment covers and how many
        /// remain, and paragraphs on the result and any missing months.
        /// </summary>
        private void ZeitraumAnfuegen(AllInZeitraum z)
        {
            var spalten = new[] { 0f, Stueck.Rechts(270f), Stueck.Rechts(180f), Stueck.Rechts(90f) };
            Stueck kopf;
            stuecke.Add(kopf = Stueck.Tabellenkopf(new[] { "Deckung " + z.Bezeichnung, "Überzahlung", "Wert Mehrleistungen", "Deckung" }, spalten, true));
            stuecke.Add(Stueck.Linie());
            foreach (var m in z.Monate)
            {
                var zeile = Stueck.Tabellenzeile(new[] { m.Monat.ToString("MMMM yyyy", kultur), m.Ueberzahlung.ToString("0.00", kultur), m.WertGesamt.ToString("0.00", kultur), Vorzeichen(m.Deckung) }, spalten, true);
                zeile.Kopf = kopf;
                stuecke.Add(zeile);
            }
            stuecke.Add(Stueck.Linie());
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Zeitraum bisher", z.Ueberzahlung.ToString("0.00", kultur), z.WertGesamt.ToString("0.00", kultur), Vorzeichen(z.Deckung) }, spalten, true));
            stuecke.Add(Stueck.Abstand(6f));
            var spaltenMenge = new[] { 0f, Stueck.Rechts(90f) };
            stuecke.Add(Stueck.Tabellenzeile(new[] { "Überstunden, die die Überzahlung abdeckt", z.UeberstundenGedeckt.ToString("0.00", kultur) }, spaltenMenge, true));
            stuecke.Add(Stueck.Tabellenzeile(new[] { "davon verbraucht, Mehrleistungen umgerechnet", z.UeberstundenVerbraucht.ToString("0.00", kultur) }, spaltenMenge, true));
            // The label follows the sign of the free hours; the value is shown without sign.
            stuecke.Add(Stueck.Tabellenzeile(new[] { z.UeberstundenFrei >= 0 ? "noch frei" : "zu viel", Math.Abs(z.UeberstundenFrei).ToString("0.00", kultur) }, spaltenMenge, true));
            stuecke.Add(Stueck.Abstand(6f));
            // Empty when the cover never turns negative; otherwise a sentence naming the month it
            // does, appended to either result text.
            var kippt = z.KipptAb.HasValue ? string.Format(kultur, " Aufgelaufen geht die Deckung ab {0:MMMM yyyy} ins Minus.", z.KipptAb.Value) : string.Empty;
            stuecke.Add(Stueck.Absatz(z.Deckung >= 0
                ? string.Format(kultur, "Über die eingelesenen Monate des Zeitraums ist die Überzahlung ausreichend, es bleiben {0:0.00} Euro.{1}", z.Deckung, kippt)
                : string.Format(kultur, "Über die eingelesenen Monate des Zeitraums fehlen {0:0.00} Euro.{1} Reicht die Überzahlung am Ende des Zeitraums nicht, sind die Mehrleistungen nachzuzahlen.", z.Fehlbetrag, kippt)));
            var fehlen = z.FehlendeMonate;
            // Missing months are named by month only, and the result is marked preliminary.
            if (fehlen.Count > 0) stuecke.Add(Stueck.Absatz("Noch nicht eingelesen und deshalb nicht enthalten: " + string.Join(", ", fehlen.Select(m => m.ToString("MMMM", kultur))) + ". Das Ergebnis ist vorläufig, bis alle Monate des Zeitraums eingelesen sind."));
            stuecke.Add(Stueck.Absatz("Bewertet je Monat auf Basis des KV-Mindestgehalts mit dem Teiler des Kollektivvertrags, jeweils mit dem Stand des Arbeitszeitmodells und der Gehaltstabelle, die in diesem Monat galten. Reisekosten und Zulagen, die nicht im Zeitnachweis stehen, sind nicht enthalten."));
        }

        /// <summary>
        /// Prints only positive hours; zero and negative values leave the cell empty.
        /// </summary>
        private string Wert(decimal stunden)
        {
            return stunden > 0 ? stunden.ToString("0.00", kultur) : string.Empty;
        }

        // ------------------------------------------------------------ Blatt
        // Die bekannten Arten der Nichtleistungszeiten, in dieser Reihenfolge.
        private static readonly string[] StandardNichtleistungen = { "Urlaub", "Krankheit mit Attest", "Krankheit ohne Attest", "Sonderurlaub", "Pflegeurlaub", "Feiertag" };

        /// <summary>
        /// Employee name, followed by the staff number in brackets when one is set.
        /// </summary>
        private static string MitarbeiterMitNummer(Ergebnis ergebnis)
        {
            return string.IsNullOrEmpty(ergebnis.Personalnummer) ? ergebnis.Mitarbeiter
                : ergebnis.Mitarbeiter + "   (Personalnummer " + ergebnis.Personalnummer + ")";
        }

        /// <summary>
        /// Fonts for one page, created in Drucke and disposed when the page is done. The 8-point
        /// fonts serve tables built with klein, paragraphs and the footer.
        /// </summary>
        private class Schriften : IDisposable
        {
            public Font Titel { get; private set; }
            public Font Fett { get; private set; }
            public Font Normal { get; private set; }
            public Font Klein { get; private set; }
            public Font KleinFett { get; private set; }

            public Schriften()
            {
                Titel = new Font("Segoe UI", 15f, FontStyle.Bold);
                Fett = new Font("Segoe UI", 10f, FontStyle.Bold);
                Normal = new Font("Segoe UI", 10f);
                Klein = new Font("Segoe UI", 8f);
                KleinFett = new Font("Segoe UI", 8f, FontStyle.Bold);
            }

            /// <summary>
            /// Releases all five fonts.
            /// </summary>
            public void Dispose()
            {
                Titel.Dispose(); Fett.Dispose(); Normal.Dispose(); Klein.Dispose(); KleinFett.Dispose();
            }
        }
    }
}
