/*
 * Chooses how a file is read and returns the months read from it, each with its warnings. Lies
 * checks in turn for hand-entry files, an explicitly chosen reading pattern, spreadsheet files
 * that need the best-fitting pattern, and finally the built-in PDF readers. In automatic mode a
 * built-in result without any day rows falls back to the best pattern when patterns exist.
 * BestesMuster scores only patterns of the file's source kind by the days they find.
 */
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace TalraRio.Kern;

/// <summary>Liest Zeitnachweise und Monatsjournale, eingebaut oder über ein Lesemuster.</summary>
public static class Zeitnachweise
{
    /// <summary>
    /// Any value not listed, including Automatisch, gets the automatic-detection label.
    /// </summary>
    public static string Text(Leseformat format)
    { switch (format) { case Leseformat.Zeitnachweis: return "Zeitnachweis (eine Datei je Mitarbeiter, eine Zeile je Tag)"; case Leseformat.Monatsjournal: return "Monatsjournal (alle Mitarbeiter in einer Datei)"; case Leseformat.Lesemuster: return "Eigenes Lesemuster"; default: return "Automatisch am Inhalt erkennen"; } }
    /// <summary>
    /// Parsing ignores case; text that does not parse yields Automatisch.
    /// </summary>
    public static Leseformat FormatAus(string text)
    { Leseformat f; return System.Enum.TryParse(text, true, out f) ? f : Leseformat.Automatisch; }

    public static List<GelesenerMonat> Lies(string datei, Leseformat format) { return Lies(datei, format, null, null); }

    public static List<GelesenerMonat> Lies(string datei, Leseformat format, Lesemuster muster, IEnumerable<Lesemuster> alleMuster)
    {
        // Hand-entry files take precedence over every format choice.
        if (Handeingabe.IstHandzettel(datei)) return new List<GelesenerMonat> { Handeingabe.Lies(datei) };

        var alle = (alleMuster ?? Enumerable.Empty<Lesemuster>()).ToList();
        // A chosen pattern is used only when one is given; otherwise the Lesemuster format falls
        // through to the steps below.
        if (format == Leseformat.Lesemuster && muster != null) return new MusterLeser().Lies(muster, datei);

        // Spreadsheets have no built-in reader, so without a matching pattern this throws.
        if (Rohdaten.IstTabelle(datei))
        {
            var m = BestesMuster(datei, alle);
            if (m == null) throw new System.InvalidOperationException("Für Excel- und CSV-Dateien braucht es ein Lesemuster. Leg unter „Lesemuster …“ eines an.");
            return new MusterLeser().Lies(m, datei);
        }

        // The Lesemuster format without a pattern is read as Automatisch.
        var ergebnis = LiesEingebaut(datei, format == Leseformat.Lesemuster ? Leseformat.Automatisch : format);

        // The built-in result is returned unless the format was automatic, no month has rows and
        // patterns exist.
        if (format != Leseformat.Automatisch || ergebnis.Any(g => g.Daten.Zeilen.Count > 0) || alle.Count == 0)
            return ergebnis;

        var besser = BestesMuster(datei, alle);
        if (besser != null) return new MusterLeser().Lies(besser, datei);
        return ergebnis;
    }

    /// <summary>Das Lesemuster, das in der Datei die meisten Tage findet; null, wenn keines passt.</summary>
    public static Lesemuster BestesMuster(string datei, IEnumerable<Lesemuster> alleMuster)
    {
        // Only patterns whose source matches the file kind, table or PDF, are scored.
        var muster = alleMuster.Where(m => (Rohdaten.IstTabelle(datei) ? Musterquelle.Tabelle : Musterquelle.Pdf) == m.Quelle).ToList();
        if (muster.Count == 0) return null;
        var zeilen = Rohdaten.Lies(datei);
        // Patterns finding no days are dropped; on equal day counts the earlier pattern in the
        // list wins because OrderByDescending keeps input order.
        return muster.Select(m => new { Muster = m, Tage = MusterLeser.Bewerten(m, zeilen) })
            .Where(x => x.Tage > 0).OrderByDescending(x => x.Tage).Select(x => x.Muster).FirstOrDefault();
    }

    static List<GelesenerMonat> LiesEingebaut(string datei, Leseformat format)
    {
        if (Handeingabe.IstHandzettel(datei)) return new List<GelesenerMonat> { Handeingabe.Lies(datei) };
        if (format == Leseformat.Automatisch) format = Erkennen(datei);

        if (format == Leseformat.Monatsjournal) return new MonatsjournalLeser().Lies(datei);

        var lesen = new ZeitnachweisLeser();
        Monatsdaten daten = lesen.Lies(datei);
        // The reader's warnings are copied into the result once reading is done.
        return new List<GelesenerMonat> { new GelesenerMonat(daten, lesen.Warnungen) };
    }

    /// <summary>Erkennt das Format am Text der ersten Seite.</summary>
    public static Leseformat Erkennen(string datei)
    { using (PdfDocument doc = PdfDocument.Open(datei)) { if (doc.NumberOfPages == 0) return Leseformat.Zeitnachweis;
            // An empty document counts as a time record; otherwise "Monatsjournal" anywhere on
            // page 1, in any case, selects the journal reader.
            string erste = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text)); return erste.IndexOf("Monatsjournal", System.StringComparison.OrdinalIgnoreCase) >= 0 ? Leseformat.Monatsjournal : Leseformat.Zeitnachweis; } }

}
