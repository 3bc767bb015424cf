/*
 * Describes how a customer's time-sheet file is laid out and is stored as JSON: column letters and
 * header marks keyed by Musterfeld, a marker for a new section, an hours format, and a list of
 * codes mapped to kinds of paid absence. Spalte and Beschriftung read the two maps and return an
 * empty string for anything unset, and ArtZu turns a cell text into an absence kind. ZuJson and
 * AusJson round-trip the object through DataContractJsonSerializer, with the enum-keyed maps
 * passing through string-keyed private properties. AusJson fills in defaults because the
 * serializer does not run the constructor, and Kopie reuses this round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TalraRio.Kern
{
    /// <summary>
    /// Abbildung, wie eine Kundendatei aufgebaut ist: welche Spalte was bedeutet, wo die
    /// Kopfzeile mit Abteilung und Name steht und woran Feiertage und Abwesenheiten zu
    /// erkennen sind. Damit lässt sich der Zeitnachweis jedes Kunden einlesen, ohne dass
    /// die Programmierung angefasst wird.
    /// </summary>
    [DataContract]
    public class Lesemuster
    {
        /// <summary>
        /// Sets the defaults for a pattern created in code. Deserialized instances skip this
        /// constructor, so AusJson repeats these defaults for members missing from the JSON.
        /// </summary>
        public Lesemuster()
        {
            Name = string.Empty;
            Spalten = new Dictionary<Musterfeld, string>();
            Kopf = new Dictionary<Musterfeld, string>();
            NeuerAbschnitt = string.Empty;
            Kuerzel = Standardkuerzel();
        }

        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public Musterquelle Quelle { get; set; }

        [DataMember(Order = 3)]
        public Musteraufbau Aufbau { get; set; }

        /// <summary>
        /// Spaltenbuchstabe je Feld, etwa Datum zu A.
        /// </summary>
        public Dictionary<Musterfeld, string> Spalten { get; set; }

        /// <summary>
        /// Textmarke je Kopffeld.
        /// </summary>
        public Dictionary<Musterfeld, string> Kopf { get; set; }

        // Mono's JSON writer fails on dictionaries keyed by an enum, so both maps are stored with
        // the field names as keys. Numeric keys of older files still parse.
        [DataMember(Name = "Spalten", Order = 4)]
        private Dictionary<string, string> SpaltenNachName { get { return NachName(Spalten); } set { Spalten = NachFeld(value); } }

        /// <summary>
        /// Same conversion as SpaltenNachName: on write Kopf becomes name-keyed, and on read the
        /// parsed dictionary replaces Kopf.
        /// </summary>
        [DataMember(Name = "Kopf", Order = 5)]
        private Dictionary<string, string> KopfNachName { get { return NachName(Kopf); } set { Kopf = NachFeld(value); } }

        /// <summary>
        /// Keys become enum names, such as Datum; a null map stays null.
        /// </summary>
        private static Dictionary<string, string> NachName(Dictionary<Musterfeld, string> werte)
        {
            return werte == null ? null : werte.ToDictionary(p => p.Key.ToString(), p => p.Value);
        }

        private static Dictionary<Musterfeld, string> NachFeld(Dictionary<string, string> werte)
        {
            // Enum.Parse here is case-sensitive. A key that is neither a Musterfeld name nor a
            // number throws ArgumentException, and two keys naming the same field make
            // ToDictionary throw.
            return werte == null ? null : werte.ToDictionary(p => (Musterfeld)Enum.Parse(typeof(Musterfeld), p.Key), p => p.Value);
        }

        /// <summary>
        /// Textmarke, mit der eine neue Abteilung beginnt.
        /// </summary>
        [DataMember(Order = 6)]
        public string NeuerAbschnitt { get; set; }

        [DataMember(Order = 7)]
        public Stundenformat Stundenformat { get; set; }

        [DataMember(Order = 8)]
        public List<Kuerzelzuordnung> Kuerzel { get; set; }

        /// <summary>
        /// Returns an empty string, never null, when the map is missing, has no entry or holds
        /// null. The letter is trimmed and keeps its case, so " a " gives "a".
        /// </summary>
        public string Spalte(Musterfeld feld)
        {
            string buchstabe;
            if (Spalten == null || !Spalten.TryGetValue(feld, out buchstabe) || buchstabe == null)
            {
                return string.Empty;
            }
            return buchstabe.Trim();
        }

        /// <summary>
        /// Same lookup as Spalte, but on Kopf: trimmed text or an empty string.
        /// </summary>
        public string Beschriftung(Musterfeld feld)
        {
            string text;
            if (Kopf == null || !Kopf.TryGetValue(feld, out text) || text == null)
            {
                return string.Empty;
            }
            return text.Trim();
        }

        /// <summary>
        /// Returns null for empty or whitespace input and when nothing matches.
        /// </summary>
        public string ArtZu(string beschreibung)
        {
            string text = (beschreibung ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            // The exact match comes first and ignores case and surrounding blanks on both sides,
            // so "k" gives Krankheit. Kuerzel and each Text must be non-null here.
            Kuerzelzuordnung genau = Kuerzel.FirstOrDefault(k => string.Equals(k.Text.Trim(), text, StringComparison.CurrentCultureIgnoreCase));
            if (genau != null)
            {
                return genau.Art;
            }
            // Fallback: the first code in list order with four or more characters that appears
            // anywhere in the text. Shorter codes such as A or U are left out, so Abteilung does
            // not map to Arzt, while Krankenstand contains Krank and gives Krankheit.
            Kuerzelzuordnung teil = Kuerzel.Where(k => k.Text.Trim().Length >= 4)
                .FirstOrDefault(k => text.IndexOf(k.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0);
            return teil == null ? null : teil.Art;
        }

        /// <summary>
        /// Builds a fresh list on each call, so one pattern's Kuerzel can be edited without
        /// affecting another's. Entry order decides which code wins in ArtZu's substring search,
        /// and every Art used here is one of Arten.
        /// </summary>
        public static List<Kuerzelzuordnung> Standardkuerzel()
        {
            var liste = new List<Kuerzelzuordnung>();
            Action<string, string> vorsehen = delegate(string text, string art)
            {
                liste.Add(new Kuerzelzuordnung { Text = text, Art = art });
            };
            vorsehen("U", "Urlaub");
            vorsehen("URL", "Urlaub");
            vorsehen("Urlaub", "Urlaub");
            vorsehen("K", "Krankheit");
            vorsehen("KRK", "Krankheit");
            vorsehen("Krank", "Krankheit");
            vorsehen("ZA", "Gleitzeitausgleich");
            vorsehen("Zeitausgleich", "Gleitzeitausgleich");
            vorsehen("Gleitzeitausgleich", "Gleitzeitausgleich");
            vorsehen("FT", "Feiertag");
            vorsehen("Feiertag", "Feiertag");
            vorsehen("A", "Arzt");
            vorsehen("Arzt", "Arzt");
            vorsehen("ER", "Ersatzruhe");
            vorsehen("Ersatzruhe", "Ersatzruhe");
            return liste;
        }

        public string ZuJson()
        {
            // UseSimpleDictionaryFormat writes the string-keyed maps as JSON objects such as
            // {"Datum":"A"} rather than arrays of Key/Value pairs. AusJson uses the same setting
            // so it can read them back.
            var serializer = new DataContractJsonSerializer(typeof(Lesemuster),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static Lesemuster AusJson(string json)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(Lesemuster),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                // A null json is read as empty text.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
                {
                    var muster = (Lesemuster)serializer.ReadObject(stream);
                    // Members absent from the JSON come back null because the constructor did not
                    // run; these lines restore the constructor's defaults.
                    muster.Spalten = muster.Spalten ?? new Dictionary<Musterfeld, string>();
                    muster.Kopf = muster.Kopf ?? new Dictionary<Musterfeld, string>();
                    muster.Kuerzel = muster.Kuerzel ?? Standardkuerzel();
                    muster.NeuerAbschnitt = muster.NeuerAbschnitt ?? string.Empty;
                    muster.Name = muster.Name ?? string.Empty;
                    return muster;
                }
            }
            catch (SerializationException)
            {
                // Only a SerializationException turns into null here; any other exception reaches
                // the caller.
                return null;
            }
        }

        public Lesemuster Kopie()
        {
            // Deep copy through a JSON round trip: the result shares no dictionary or list with
            // this instance, and it is null whenever AusJson returns null.
            return AusJson(ZuJson());
        }

        /// <summary>
        /// The six absence kinds; every Art in Standardkuerzel is one of them.
        /// </summary>
        public static readonly string[] Arten = { "Urlaub", "Krankheit", "Gleitzeitausgleich", "Feiertag", "Arzt", "Ersatzruhe" };

        /// <summary>
        /// File extension for saved patterns.
        /// </summary>
        public const string Endung = ".lesemuster";

        public override string ToString()
        {
            return Name;
        }
    }
}
