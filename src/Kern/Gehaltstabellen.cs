/*
 * Loads the pay tables embedded in the assembly. Fuer looks up a template's display name in
 * Dateien to get a resource base name and a pay type, reads "<name>.csv" through Lies, parses it
 * with AusCsv, then sets Art and builds Quelle from the optional ".quelle.txt" resource. A null or
 * unknown name, or a missing CSV resource, yields a new empty Gehaltstabelle instead of an
 * exception. AusCsv does not touch the resources, so it can parse any text in the same format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TalraRio.Kern
{
    /// <summary>Die in die Programmdatei eingebetteten Entgelttabellen der Kollektivverträge.</summary>
    public static class Gehaltstabellen
    {
        /// <summary>Ressourcenname ohne Endung und Entgeltart je Anzeigenamen der Lohnvorlage.</summary>
        private static readonly Dictionary<string, KeyValuePair<string, Entgeltart>> Dateien = new Dictionary<string, KeyValuePair<string, Entgeltart>>(StringComparer.CurrentCultureIgnoreCase)
        {
            { "Metallgewerbe Angestellte", new KeyValuePair<string, Entgeltart>("metall-gewerbe-ang", Entgeltart.Monatsgehalt) },
            { "Metallgewerbe Arbeiter", new KeyValuePair<string, Entgeltart>("metall-gewerbe-arb", Entgeltart.Monatsgehalt) },
            { "Metallindustrie Angestellte", new KeyValuePair<string, Entgeltart>("metall-industrie-ang", Entgeltart.Monatsgehalt) },
            { "Metallindustrie Arbeiter", new KeyValuePair<string, Entgeltart>("metall-industrie-arb", Entgeltart.Monatsgehalt) },
            { "Handel Angestellte", new KeyValuePair<string, Entgeltart>("handel-ang", Entgeltart.Monatsgehalt) },
            { "Handel Arbeiter", new KeyValuePair<string, Entgeltart>("handel-arb", Entgeltart.Monatsgehalt) },
            { "Gewerbe, Handwerk und Dienstleistung Angestellte", new KeyValuePair<string, Entgeltart>("gewerbe-ang", Entgeltart.Monatsgehalt) },
            { "Information und Consulting Angestellte", new KeyValuePair<string, Entgeltart>("ic-ang", Entgeltart.Monatsgehalt) },
            { "Datenverarbeitung und Informationstechnik", new KeyValuePair<string, Entgeltart>("it-ang", Entgeltart.Monatsgehalt) },
            { "Denkmal-, Fassaden- und Gebäudereinigung Arbeiter", new KeyValuePair<string, Entgeltart>("reinigung-arb", Entgeltart.Stundenlohn) },
        };

        /// <summary>Die Entgelttabelle einer Lohnvorlage, aus der eingebetteten CSV‑Datei. Jede Vorlage bringt ihre Entgeltart selbst. Leere
        /// Tabelle, wenn der Kollektivvertrag im Programm nicht vorkommt.</summary>
        public static Gehaltstabelle Fuer(string vorlage)
        {
            // Dateien compares keys with current-culture ignore-case, so "handel angestellte"
            // finds the "Handel Angestellte" entry; null is checked first because
            // Dictionary.TryGetValue throws on a null key.
            KeyValuePair<string, Entgeltart> datei;
            if (vorlage == null || !Dateien.TryGetValue(vorlage, out datei))
            {
                return new Gehaltstabelle();
            }

            // If the CSV is missing, the new table keeps the constructor default Monatsgehalt,
            // even for the entry marked Stundenlohn.
            string inhalt = Lies(datei.Key + ".csv");
            if (inhalt == null)
            {
                return new Gehaltstabelle();
            }

            Gehaltstabelle tabelle = AusCsv(inhalt);
            // Art has to be set after AusCsv, which always returns Monatsgehalt. For the
            // Stundenlohn entry this makes Monatswert multiply the amount by weekly hours and
            // Monatsfaktor.
            tabelle.Art = datei.Value;
            string quelle = Lies(datei.Key + ".quelle.txt");
            // Keeps only trimmed lines that begin with "Titel:", "URL:" or "Abrufdatum:", in file
            // order, joined by ", ". For example, the lines "Titel: X", "Stand: Y", "URL: Z"
            // become "Titel: X, URL: Z". The check is case-sensitive, and a missing file gives an
            // empty string while the table is still returned.
            tabelle.Quelle = quelle == null
                ? string.Empty
                : string.Join(", ", quelle.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(z => z.Trim())
                    .Where(z => z.StartsWith("Titel:") || z.StartsWith("URL:") || z.StartsWith("Abrufdatum:")));
            return tabelle;
        }

        /// <summary>Eine CSV‑Tabelle gültige‑ab;Gruppe;Stufe;Betrag (Betrag mit Punkt) in die Tabelle.</summary>
        public static Gehaltstabelle AusCsv(string csv)
        {
            var tabelle = new Gehaltstabelle();
            // Empty lines are removed before Skip(1), so the first non-empty line is always
            // treated as the header, even after leading blank lines.
            foreach (string zeile in csv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                string[] spalten = zeile.Split(';');
                DateTime ab;
                decimal betrag;
                // Rows with fewer than four columns, a date not exactly in yyyy-MM-dd form, or an
                // unparseable amount are dropped without notice. Extra columns are ignored.
                // Because the invariant culture reads a comma as a group separator, "2150,50" is
                // read as 215050 and not as 2150.50.
                if (spalten.Length >= 4
                    && DateTime.TryParseExact(spalten[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ab)
                    && decimal.TryParse(spalten[3].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out betrag))
                {
                    // Duplicate rows are kept as they are; Zeile later picks among them by
                    // GueltigAb.
                    tabelle.Zeilen.Add(new Gehaltszeile { GueltigAb = ab, Gruppe = spalten[1].Trim(), Stufe = spalten[2].Trim(), Betrag = betrag });
                }
            }

            return tabelle;
        }

        private static string Lies(string name)
        {
            // The resource name is "TalraRio.Gehaltstabellen." plus the file name. If that prefix
            // no longer matches, null comes back and Fuer returns an empty table.
            using (Stream strom = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalraRio.Gehaltstabellen." + name))
            {
                // A null stream means no resource by that name, and Fuer turns this into an empty
                // table.
                if (strom == null)
                {
                    return null;
                }

                using (var leser = new StreamReader(strom, Encoding.UTF8))
                {
                    return leser.ReadToEnd();
                }
            }
        }
    }
}
