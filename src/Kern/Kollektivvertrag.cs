/*
 * Holds the settings of one collective agreement (weekly hours, overtime and Mehrarbeit
 * surcharges, night allowance, divisors, rest time and a salary table) as properties whose
 * Category, DisplayName and Description attributes drive a property grid, and turns them into
 * printable text. Mitgeliefert builds the shipped templates, most through the positional helper
 * Vorlage, and then attaches a salary table to each by its Name. Kopie and WerteUebernehmen give
 * the copy or the receiving object its own copy of the Gehaltstabelle instead of sharing the
 * source's object. TitelGenitiv, TaeglicheNormalarbeitszeit and Zuschlagsregel are computed on
 * each read from the stored fields and are hidden from the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TalraRio.Kern
{
    /// <summary>
    /// Every setting is a plain auto-property with no checks, so any value can be entered through
    /// the grid, including zero divisors.
    /// </summary>
    public class Kollektivvertrag
    {
        /// <summary>
        /// Mitgeliefert passes this value to Gehaltstabellen.Fuer, and ToString returns it, so
        /// anything that shows the object through ToString displays this short name.
        /// </summary>
        [Category("Allgemein"), DisplayName("Kurzname")]
        [Description("Unter diesem Namen wird die Vorlage im Arbeitszeitmodell gewählt.")]
        public string Name { get; set; }

        /// <summary>
        /// TitelGenitiv reads this and inflects it only when its first word ends in vertrag or
        /// gesetz.
        /// </summary>
        [Category("Allgemein"), DisplayName("Voller Titel")]
        [Description("So steht der Kollektivvertrag auf dem Ausdruck, etwa: Kollektivvertrag für Angestellte des Metallgewerbes.")]
        public string Titel { get; set; }

        /// <summary>
        /// Zuschlagsregel fills its {3} placeholder with this, giving for example Zuschlag nach § 5
        /// des ...
        /// </summary>
        [Category("Allgemein"), DisplayName("Überstunden geregelt in")]
        [Description("Paragraf oder Abschnitt, der die Überstunden regelt, etwa § 5 oder Abschnitt VIII. So steht es in den Erläuterungen.")]
        public string ParagrafUeberstunden { get; set; }

        /// <summary>
        /// Like ParagrafUeberstunden it starts with a constructor default, which Metallgewerbe and
        /// InformationUndConsulting keep because their initializers do not set it.
        /// </summary>
        [Category("Allgemein"), DisplayName("Nachtzulage geregelt in")]
        [Description("Paragraf oder Abschnitt, der die Nachtzulage regelt, etwa § 6. So steht es in den Erläuterungen.")]
        public string ParagrafNachtzulage { get; set; }

        /// <summary>
        /// TaeglicheNormalarbeitszeit divides this by five, so 38.5 gives 7.70 and 40 gives 8.
        /// </summary>
        [Category("Arbeitszeit"), DisplayName("Wochenstunden")]
        [Description("Wöchentliche Normalarbeitszeit nach § 4 Abs 1.")]
        public decimal Wochenstunden { get; set; }

        /// <summary>
        /// In Vorlage a value above zero also sets MehrarbeitTagesgrenze to 9. Every shipped
        /// template with 0 here also has 0 as Mehrarbeitsteiler.
        /// </summary>
        [Category("Arbeitszeit"), DisplayName("Mehrarbeit pro Woche")]
        [Description("Stunden über der Normalarbeitszeit, die noch keine Überstunde sind. Metallgewerbe 1,5; null heißt keine Mehrarbeit.")]
        public decimal MehrarbeitProWoche { get; set; }

        [Category("Arbeitszeit"), DisplayName("Mehrarbeit bis Stunden am Tag")]
        [Description("Bis zu dieser täglichen Arbeitszeit darf Mehrarbeit reichen, im Metallgewerbe 9.")]
        public decimal MehrarbeitTagesgrenze { get; set; }

        /// <summary>
        /// Among the shipped templates, only Metallgewerbe Arbeiter, Metallindustrie Arbeiter and
        /// Metallindustrie Angestellte carry 50 here; all others keep 0.
        /// </summary>
        [Category("Arbeitszeit"), DisplayName("Mehrarbeitszuschlag %")]
        [Description("Zuschlag auf die Mehrarbeit. Metallindustrie und Metallgewerbe Arbeiter 50; null heißt: Mehrarbeit ohne Zuschlag.")]
        public decimal MehrarbeitZuschlag { get; set; }

        [Category("Überstunden"), DisplayName("Grundzuschlag %")]
        [Description("Zuschlag für gewöhnliche Überstunden.")]
        public decimal Grundzuschlag { get; set; }

        /// <summary>
        /// Zuschlagsregel always lists this case first. The cleaning template is the only shipped
        /// one with 150; the Gesetz templates have 50 and the rest 100.
        /// </summary>
        [Category("Überstunden"), DisplayName("Sonntagszuschlag %")]
        [Description("Zuschlag für Überstunden an Sonntagen.")]
        public decimal SonntagZuschlag { get; set; }

        [Category("Überstunden"), DisplayName("Feiertagszuschlag %")]
        [Description("Zuschlag für Überstunden an Feiertagen über der Normalarbeitszeit des Wochentags.")]
        public decimal FeiertagZuschlag { get; set; }

        /// <summary>
        /// No shipped template sets this, so every one starts as Nein. In this class the value only
        /// chooses which of the two Feiertag sentences Zuschlagsregel writes.
        /// </summary>
        [Category("Überstunden"), DisplayName("Feiertag wie Sonntag")]
        [Description("Ja: jede Stunde am Feiertag ist Überstunde mit dem Feiertagszuschlag, wie am Sonntag. Nein: nur die Stunden über der Normalarbeitszeit des Wochentags sind Überstunden, davor gilt Feiertagsarbeit nach dem Arbeitsruhegesetz (Wortlaut des KV Metallgewerbe).")]
        [TypeConverter(typeof(JaNeinKonverter))]
        public bool FeiertagWieSonntag { get; set; }

        /// <summary>
        /// Despite its name, this one percentage is used for every raised case: the time window,
        /// the 24th and 31st December and the n-th overtime hour. Zuschlagsregel prints it for each
        /// of them.
        /// </summary>
        [Category("Überstunden"), DisplayName("Erhöhter Zuschlag %")]
        [Description("Zuschlag im Nachtfenster und in den Sonderfällen.")]
        public decimal NachtZuschlag { get; set; }

        /// <summary>
        /// Every shipped template sets an end earlier than the start (20:00 or 21:00 to 06:00), so
        /// the window runs across midnight. Zuschlagsregel prints both times as hh:mm.
        /// </summary>
        [Category("Überstunden"), DisplayName("Erhöhter Zuschlag ab Uhrzeit")]
        [Description("Beginn des Fensters, in dem jede Überstunde den erhöhten Zuschlag bekommt, etwa 20:00.")]
        public TimeSpan HundertVon { get; set; }

        [Category("Überstunden"), DisplayName("Erhöhter Zuschlag bis Uhrzeit")]
        [Description("Ende dieses Fensters am Folgetag, etwa 06:00.")]
        public TimeSpan HundertBis { get; set; }

        /// <summary>
        /// Zero switches the rule off. Vorlage then sets HundertAbUhrzeit to 00:00, and
        /// Zuschlagsregel leaves the sentence out.
        /// </summary>
        [Category("Überstunden"), DisplayName("Erhöht ab der n-ten Überstunde")]
        [Description("Ab dieser Überstunde des Tages gilt der erhöhte Zuschlag, soweit sie nach der Uhrzeit darunter liegt. Metallgewerbe 3; null heißt: diese Regel gibt es nicht.")]
        public int HundertAbUeberstunde { get; set; }

        [Category("Überstunden"), DisplayName("… und nach Uhrzeit")]
        [Description("Uhrzeit zur Regel darüber, im Metallgewerbe 19:00.")]
        public TimeSpan HundertAbUhrzeit { get; set; }

        /// <summary>
        /// When true, Zuschlagsregel adds the December sentence using NachtZuschlag.
        /// </summary>
        [Category("Überstunden"), DisplayName("Erhöht am 24. und 31.12.")]
        [Description("Erhöhter Zuschlag für Überstunden am 24. und 31. Dezember nach der Normalarbeitszeit.")]
        [TypeConverter(typeof(JaNeinKonverter))]
        public bool HundertAm24Und31 { get; set; }

        [Category("Nachtzulage"), DisplayName("Nachtzulage ab Uhrzeit")]
        [Description("Beginn des Fensters für die Nachtzulage nach § 6.")]
        public TimeSpan NachtzulageVon { get; set; }

        [Category("Nachtzulage"), DisplayName("Nachtzulage bis Uhrzeit")]
        [Description("Ende dieses Fensters.")]
        public TimeSpan NachtzulageBis { get; set; }

        /// <summary>
        /// Shipped templates without a night allowance, such as Handel Angestellte and
        /// Datenverarbeitung, carry 0 here.
        /// </summary>
        [Category("Nachtzulage"), DisplayName("Nachtzulage Euro je Stunde")]
        [Description("Mindestbetrag der Nachtzulage, ändert sich meist jedes Jahr.")]
        public decimal NachtzulageBetrag { get; set; }

        /// <summary>
        /// Worked example: a monthly salary of 2860 divided by 143 gives 20 as the basic overtime
        /// pay. The cleaning template ships 0 here and the Gesetz templates ship 173.2.
        /// </summary>
        [Category("Bewertung"), DisplayName("Überstundenteiler")]
        [Description("Monatsgehalt geteilt durch diesen Wert ergibt die Überstundengrundvergütung. Metallgewerbe 143, Information und Consulting 150.")]
        public decimal Ueberstundenteiler { get; set; }

        /// <summary>
        /// The value need not be whole: Handel Angestellte uses 166.7.
        /// </summary>
        [Category("Bewertung"), DisplayName("Mehrarbeitsteiler")]
        [Description("Monatsgehalt geteilt durch diesen Wert ergibt die Vergütung einer Mehrarbeitsstunde. Metallgewerbe 167.")]
        public decimal Mehrarbeitsteiler { get; set; }

        /// <summary>
        /// Only Handel Angestellte and Datenverarbeitung ship 10 here; every other template keeps
        /// 0.
        /// </summary>
        [Category("Ruhezeit"), DisplayName("Tägliche Ruhezeit verkürzbar auf")]
        [Description("Auf wie viele Stunden der Kollektivvertrag die tägliche Ruhezeit nach § 12 Abs 2 AZG verkürzen lässt. Null heißt: keine Verkürzung, elf Stunden.")]
        public decimal RuhezeitVerkuerzbarAuf { get; set; }

        /// <summary>
        /// Hidden from the grid. The constructor sets it to a new table, Mitgeliefert replaces it,
        /// and Kopie and WerteUebernehmen copy it instead of sharing it.
        /// </summary>
        [Browsable(false)]
        public Gehaltstabelle Gehaltstabelle { get; set; }

        /// <summary>
        /// Gives the string properties and the table non-null starting values, while numbers, times
        /// and flags keep 0, 00:00 and false. Object initializers in the factory methods run after
        /// this constructor, so any property they leave out keeps these values.
        /// </summary>
        public Kollektivvertrag()
        {
            Name = string.Empty;
            Titel = string.Empty;
            ParagrafUeberstunden = "§ 5";
            ParagrafNachtzulage = "§ 6";
            Gehaltstabelle = new Gehaltstabelle();
        }

        /// <summary>
        /// These are the names of the two templates that have their own factory methods.
        /// Gehaltstabellen.Fuer receives exactly these strings for them.
        /// </summary>
        public const string NameMetall = "Metallgewerbe Angestellte";
        public const string NameIc = "Information und Consulting Angestellte";

        /// <summary>
        /// The values are set directly here rather than through Vorlage. The paragraphs stay at § 5
        /// and § 6 from the constructor, and the constructor's new Gehaltstabelle remains until
        /// Mitgeliefert replaces it.
        /// </summary>
        public static Kollektivvertrag Metallgewerbe()
        {
            // Built without Vorlage. MehrarbeitZuschlag stays zero here.
            return new Kollektivvertrag
            {
                Name = NameMetall,
                Titel = "Kollektivvertrag für Angestellte des Metallgewerbes",
                Wochenstunden = 38.5m,
                MehrarbeitProWoche = 1.5m,
                MehrarbeitTagesgrenze = 9,
                Grundzuschlag = 50,
                SonntagZuschlag = 100,
                FeiertagZuschlag = 100,
                NachtZuschlag = 100,
                HundertVon = TimeSpan.FromHours(20),
                HundertBis = TimeSpan.FromHours(6),
                HundertAbUeberstunde = 3,
                HundertAbUhrzeit = TimeSpan.FromHours(19),
                HundertAm24Und31 = true,
                NachtzulageVon = TimeSpan.FromHours(22),
                NachtzulageBis = TimeSpan.FromHours(6),
                NachtzulageBetrag = 2.71m,
                Ueberstundenteiler = 143,
                Mehrarbeitsteiler = 167,
                RuhezeitVerkuerzbarAuf = 0
            };
        }

        /// <summary>
        /// With HundertAbUeberstunde 0 and HundertAm24Und31 false, Zuschlagsregel lists only the
        /// three base cases for this template. MehrarbeitTagesgrenze and Mehrarbeitsteiler are 0
        /// because it has no Mehrarbeit.
        /// </summary>
        public static Kollektivvertrag InformationUndConsulting()
        {
            return new Kollektivvertrag
            {
                Name = NameIc,
                Titel = "Kollektivvertrag für Angestellte in Information und Consulting",
                Wochenstunden = 40,
                MehrarbeitProWoche = 0,
                MehrarbeitTagesgrenze = 0,
                Grundzuschlag = 50,
                SonntagZuschlag = 100,
                FeiertagZuschlag = 100,
                NachtZuschlag = 100,
                HundertVon = TimeSpan.FromHours(20),
                HundertBis = TimeSpan.FromHours(6),
                HundertAbUeberstunde = 0,
                HundertAbUhrzeit = TimeSpan.Zero,
                HundertAm24Und31 = false,
                NachtzulageVon = TimeSpan.FromHours(22),
                NachtzulageBis = TimeSpan.FromHours(6),
                NachtzulageBetrag = 2.99m,
                Ueberstundenteiler = 150,
                Mehrarbeitsteiler = 0,
                RuhezeitVerkuerzbarAuf = 0
            };
        }

        /// <summary>
        /// All arguments are positional and many share a type, so swapping two of them still
        /// compiles. Times are whole hours. MehrarbeitTagesgrenze follows from mehrarbeit: 9 when
        /// it is above zero, otherwise 0. HundertAbUhrzeit is 19:00 when the n-th-overtime rule is
        /// on, as in the metal trade, otherwise 0; FeiertagWieSonntag stays false.
        /// </summary>
        private static Kollektivvertrag Vorlage(string name, string titel, decimal wochenstunden, decimal mehrarbeit,
            decimal mehrarbeitZuschlag, decimal grund, decimal sonntag, decimal feiertag, decimal erhoeht,
            int erhoehtVon, int erhoehtBis, int abUeberstunde, bool am24Und31, int nachtVon, int nachtBis,
            decimal nachtBetrag, decimal teiler, decimal mehrarbeitsteiler, decimal ruhezeit,
            string ueberstunden = "§ 5", string nacht = "§ 6")
        {
            // Trace for Handel Arbeiter: mehrarbeit 1.5 gives MehrarbeitTagesgrenze 9, and
            // abUeberstunde 0 gives HundertAbUhrzeit 00:00. For Metallgewerbe Arbeiter,
            // abUeberstunde 3 gives 19:00.
            return new Kollektivvertrag
            {
                Name = name,
                Titel = titel,
                ParagrafUeberstunden = ueberstunden,
                ParagrafNachtzulage = nacht,
                Wochenstunden = wochenstunden,
                MehrarbeitProWoche = mehrarbeit,
                MehrarbeitTagesgrenze = mehrarbeit > 0 ? 9 : 0,
                MehrarbeitZuschlag = mehrarbeitZuschlag,
                Grundzuschlag = grund,
                SonntagZuschlag = sonntag,
                FeiertagZuschlag = feiertag,
                NachtZuschlag = erhoeht,
                HundertVon = TimeSpan.FromHours(erhoehtVon),
                HundertBis = TimeSpan.FromHours(erhoehtBis),
                HundertAbUeberstunde = abUeberstunde,
                HundertAbUhrzeit = abUeberstunde > 0 ? TimeSpan.FromHours(19) : TimeSpan.Zero,
                HundertAm24Und31 = am24Und31,
                NachtzulageVon = TimeSpan.FromHours(nachtVon),
                NachtzulageBis = TimeSpan.FromHours(nachtBis),
                NachtzulageBetrag = nachtBetrag,
                Ueberstundenteiler = teiler,
                Mehrarbeitsteiler = mehrarbeitsteiler,
                RuhezeitVerkuerzbarAuf = ruhezeit
            };
        }

        /// <summary>
        /// Die mitgelieferten Vorlagen, jede mit ihrer Gehaltstabelle.
        /// </summary>
        public static List<Kollektivvertrag> Mitgeliefert()
        {
            // Each call builds twelve new instances, so a caller may change them without affecting
            // any other result. The order here is the order of the returned list.
            var liste = new List<Kollektivvertrag>
            {
                Metallgewerbe(),
                InformationUndConsulting(),
                // Handel, Überstunden nach Abschnitt VIII, Nachtzulage nach Abschnitt XVII B,
                // 2,40 Euro, Divisoren 167.
                Vorlage("Handel Arbeiter", "Kollektivvertrag für Handelsarbeiter:innen",
                    38.5m, 1.5m, 0, 50, 100, 100, 100, 20, 6, 0, false, 22, 6, 2.40m, 167, 167, 0,
                    "Abschnitt VIII", "Abschnitt XVII B Pkt 7"),

                // Handel Angestellte, ohne Nachtzulage und ohne Mehrarbeitszuschlag,
                // Ruhezeit verkürzbar auf zehn Stunden.
                Vorlage("Handel Angestellte", "Kollektivvertrag für Angestellte und Lehrlinge in Handelsbetrieben",
                    38.5m, 1.5m, 0, 50, 100, 100, 100, 20, 6, 0, false, 22, 6, 0, 158, 166.7m, 10,
                    "Abschnitt 2 G", "Abschnitt 2 C Pkt 5"),

                // Angestellte im Gewerbe und Handwerk, 2,62 Euro Nachtzulage, keine Mehrarbeit.
                Vorlage("Gewerbe, Handwerk und Dienstleistung Angestellte", "Kollektivvertrag für Angestellte im Gewerbe und Handwerk und in der Dienstleistung",
                    40, 0, 0, 50, 100, 100, 100, 20, 6, 0, false, 22, 6, 2.62m, 150, 0, 0),

                // Metallgewerbe Arbeiter, Nachtzulage 3,348 Euro je Stunde.
                Vorlage("Metallgewerbe Arbeiter", "Kollektivvertrag für Arbeiter im Eisen- und Metallverarbeitenden Gewerbe",
                    38.5m, 1.5m, 50, 50, 100, 100, 100, 20, 6, 3, true, 22, 6, 3.348m, 143, 167, 0,
                    "Abschnitt XIV", "Abschnitt XIV Pkt 5"),

                // Metallindustrie Arbeiter, Nachtzulage 3,508 Euro je Stunde.
                Vorlage("Metallindustrie Arbeiter", "Arbeiter-Kollektivvertrag für die Metalltechnische Industrie (ausgenommen die Berufsgruppe Gießereiindustrie)",
                    38.5m, 1.5m, 50, 50, 100, 100, 100, 20, 6, 3, true, 22, 6, 3.508m, 143, 143, 0,
                    "Abschnitt XIV", "Abschnitt XIV Pkt 5"),

                // Metallindustrie Angestellte, gleiche Zahlen wie die Arbeiter.
                Vorlage("Metallindustrie Angestellte", "Rahmenkollektivvertrag für Angestellte der Industrie (Metalltechnische Industrie)",
                    38.5m, 1.5m, 50, 50, 100, 100, 100, 20, 6, 3, true, 22, 6, 3.508m, 143, 143, 0),

                // Datenverarbeitung und Informationstechnik, ohne Mehrarbeit und Nachtzulage,
                // Ruhezeit verkürzbar auf zehn Stunden.
                Vorlage("Datenverarbeitung und Informationstechnik", "Kollektivvertrag für Angestellte von Unternehmen im Bereich Dienstleistungen in der automatischen Datenverarbeitung und Informationstechnik",
                    38.5m, 0, 0, 50, 100, 100, 100, 20, 6, 0, false, 22, 6, 0, 143, 0, 10),

                // Denkmal-, Fassaden- und Gebäudereinigung, § 10, Nachtfenster 21.00 bis 6.00 Uhr,
                // Sonntagsarbeit 150 Prozent.
                Vorlage("Denkmal-, Fassaden- und Gebäudereinigung Arbeiter", "Rahmenkollektivvertrag für Arbeiterinnen/Arbeiter in der Denkmal-, Fassaden- und Gebäudereinigung, im sonstigen Reinigungsgewerbe und in Hausbetreuungstätigkeiten",
                    40, 0, 0, 50, 150, 100, 100, 21, 6, 0, false, 21, 6, 0, 0, 0, 0,
                    "§ 10", "§ 10"),

                // Auffangvorlagen für Betriebe ohne Kollektivvertrag: dieselben Zahlen für
                // Arbeiter und Angestellte.
                Vorlage("Gesetz ohne KV Arbeiter", "Arbeitszeitgesetz ohne Kollektivvertrag, Arbeiter",
                    40, 0, 0, 50, 50, 50, 50, 20, 6, 0, false, 22, 6, 0, 173.2m, 0, 0,
                    "§ 10", "keine Regelung"),
                Vorlage("Gesetz ohne KV Angestellte", "Arbeitszeitgesetz ohne Kollektivvertrag, Angestellte",
                    40, 0, 0, 50, 50, 50, 50, 20, 6, 0, false, 22, 6, 0, 173.2m, 0, 0,
                    "§ 10", "keine Regelung"),
            };
            // This replaces the constructor's table for each entry. The lookup gets only the Name,
            // so renaming a template changes what is looked up.
            foreach (Kollektivvertrag kv in liste)
            {
                kv.Gehaltstabelle = Gehaltstabellen.Fuer(kv.Name);
            }
            return liste;
        }

        /// <summary>
        /// Echte Kopie, die Gehaltstabelle wird mitkopiert.
        /// </summary>
        public Kollektivvertrag Kopie()
        {
            // MemberwiseClone copies each field shallowly. For strings, decimals, TimeSpans and
            // bools that is enough, but the Gehaltstabelle reference would still be shared with
            // this instance.
            Kollektivvertrag kopie = (Kollektivvertrag)MemberwiseClone();
            // If the table is null, the copy gets a copy of a fresh table instead, so the original
            // and the copy never hold the same table object.
            kopie.Gehaltstabelle = (Gehaltstabelle ?? new Gehaltstabelle()).Kopie();
            return kopie;
        }

        /// <summary>
        /// Übernimmt alle Felder einer anderen Vorlage, die Gehaltstabelle als Kopie.
        /// </summary>
        public void WerteUebernehmen(Kollektivvertrag quelle)
        {
            // GetProperties returns the public properties. The computed ones (TitelGenitiv,
            // TaeglicheNormalarbeitszeit, Zuschlagsregel) have no setter and fail the CanWrite
            // test, while any new settable property is taken over without a change here.
            foreach (System.Reflection.PropertyInfo p in typeof(Kollektivvertrag).GetProperties())
            {
                if (p.CanRead && p.CanWrite)
                {
                    // This also assigns quelle's Gehaltstabelle reference, which the line after
                    // the loop replaces with a copy. quelle must not be null, because GetValue on
                    // a null target throws.
                    p.SetValue(this, p.GetValue(quelle, null), null);
                }
            }
            Gehaltstabelle = (quelle.Gehaltstabelle ?? new Gehaltstabelle()).Kopie();
        }

        /// <summary>
        /// Der Titel im Genitiv: das erste Wort bekommt ein s nach "vertrag" und ein es
        /// nach "gesetz", etwa "Kollektivvertrags für Angestellte des Metallgewerbes".
        /// </summary>
        [Browsable(false)]
        public string TitelGenitiv
        {
            get
            {
                string titel = Titel ?? string.Empty;
                // Splits at the first blank: Rahmenkollektivvertrag für Angestellte ... gives wort
                // Rahmenkollektivvertrag and rest " für Angestellte ...", keeping the leading
                // blank.
                int blank = titel.IndexOf(' ');
                // A title without a blank is treated as a single word, so Kollektivvertrag alone
                // becomes Kollektivvertrags.
                string wort = blank < 0 ? titel : titel.Substring(0, blank);
                string rest = blank < 0 ? string.Empty : titel.Substring(blank);
                // The comparison is ordinal and case-sensitive, and it tests only the end of the
                // word, so Arbeiter-Kollektivvertrag becomes Arbeiter-Kollektivvertrags.
                if (wort.EndsWith("vertrag", StringComparison.Ordinal))
                {
                    return wort + "s" + rest;
                }
                // Arbeitszeitgesetz ohne Kollektivvertrag, Arbeiter becomes Arbeitszeitgesetzes
                // ohne Kollektivvertrag, Arbeiter.
                if (wort.EndsWith("gesetz", StringComparison.Ordinal))
                {
                    return wort + "es" + rest;
                }
                // Any other first word comes back unchanged, and so does an empty or null title,
                // returned as an empty string.
                return titel;
            }
        }

        /// <summary>
        /// Tägliche Normalarbeitszeit bei einer Fünftagewoche.
        /// </summary>
        [Browsable(false)]
        public decimal TaeglicheNormalarbeitszeit
        {
            // Decimal division rounded to two places with Math.Round's default rounding to even;
            // 38.5 gives 7.70, 39 gives 7.80 and 40 gives 8.
            get { return Math.Round(Wochenstunden / 5, 2); }
        }

        /// <summary>
        /// Builds the printable overtime rule from the current settings, recomputed on every read.
        /// </summary>
        [Browsable(false)]
        public string Zuschlagsregel
        {
            get
            {
                // Numbers follow the current culture, and {0:0} prints each percentage rounded to
                // a whole number.
                System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.CurrentCulture;
                // Three cases are always listed: Sonntag, one of two Feiertag wordings chosen by
                // FeiertagWieSonntag, and the time window, printed for example as zwischen 20:00
                // und 06:00 Uhr.
                var faelle = new List<string>
                {
                    string.Format(kultur, "{0:0} Prozent an Sonntagen", SonntagZuschlag),
                    FeiertagWieSonntag
                        ? string.Format(kultur, "{0:0} Prozent für jede Stunde an Feiertagen", FeiertagZuschlag)
                        : string.Format(kultur, "{0:0} Prozent an Feiertagen über der Normalarbeitszeit des Wochentags", FeiertagZuschlag),
                    string.Format(kultur, "{0:0} Prozent zwischen {1:hh\\:mm} und {2:hh\\:mm} Uhr", NachtZuschlag, HundertVon, HundertBis)
                };
                // The optional cases follow in a fixed order: December first, then the n-th
                // overtime rule.
                if (HundertAm24Und31)
                {
                    faelle.Add(string.Format(kultur, "{0:0} Prozent am 24. und 31. Dezember", NachtZuschlag));
                }
                if (HundertAbUeberstunde > 0)
                {
                    faelle.Add(string.Format(kultur, "{0:0} Prozent ab der {1}. Überstunde des Tages, soweit sie nach {2:hh\\:mm} Uhr liegt",
                        NachtZuschlag, HundertAbUeberstunde, HundertAbUhrzeit));
                }
                // The placeholders are out of order: {3} is the paragraph, {0} the genitive title
                // and {2} the basic surcharge. For Metallgewerbe the text starts Zuschlag nach § 5
                // des Kollektivvertrags für Angestellte des Metallgewerbes: 100 Prozent an
                // Sonntagen, and continues with the other cases before Alle anderen Überstunden 50
                // Prozent.
                return string.Format(kultur, "Zuschlag nach {3} des {0}: {1}. Alle anderen Überstunden {2:0} Prozent. Treffen mehrere Zuschläge zusammen, gilt nur der höchste.",
                    TitelGenitiv, string.Join(", ", faelle), Grundzuschlag, ParagrafUeberstunden);
            }
        }

        /// <summary>
        /// Anything that shows the object through ToString displays the short name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
