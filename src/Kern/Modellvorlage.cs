/*
 * Describes a working-time template that a property grid edits, with a category, label, help text
 * and converter attached to each visible property. The seven weekday durations are the real source
 * of the hours. The weekly and daily norms are computed from them and fall back to stored fields
 * only when every day is zero. Templates reach employees through Kopie, are copied onto each other
 * with WerteUebernehmen, and are seeded by Startmodelle. AbgeltungKonverter shows the compensation
 * choice as one of two sentences instead of an enum name.
 */
namespace TalraRio.Kern
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Eine Modellvorlage für die Arbeitszeit eines Mitarbeiters.
    /// </summary>
    public class Modellvorlage
    {
        /// <summary>
        /// Fallback values for Wochenstunden and TaeglicheNormalarbeitszeit, read only while no
        /// weekday has hours.
        /// </summary>
        private decimal wochenstunden;
        private decimal taeglich;

        /// <summary>
        /// Shared help text for all seven weekday properties; it is a const because attribute
        /// arguments must be constants.
        /// </summary>
        private const string BeschreibungTag =
            "Normalarbeitszeit an diesem Wochentag, in 20-Minuten-Schritten wählbar; andere Werte wie 7:42 lassen sich eintippen. " +
            "Gilt für Tage, für die der Zeitnachweis keine Sollzeit nennt, und ohne Gleitzeit als Grenze zur Mehrarbeit. " +
            "Nennt der Zeitnachweis eine Sollzeit, zählt diese. 0:00 heißt arbeitsfrei.";

        public Modellvorlage()
        {
            Name = string.Empty;
            Beschreibung = string.Empty;

            MitGleitzeit = true;
            GleitzeitTagesgrenze = 10;

            Wochenstunden = 38.5m;
            TaeglicheNormalarbeitszeit = 7.7m;        // 38,5 h auf fünf Tage
            MehrarbeitBisWochenstunden = 40m;

            SamstagImRahmen = true;
            SamstagBis = TimeSpan.FromHours(13);

            DeckungZeitraum = Deckungszeitraum.Kalenderjahr;
            Gleitzeitperiode = Gleitzeitperiode.Kalenderjahr;

            // 38.5 × 60 / 5 = 462 minutes, so Monday to Friday each get 7:42 and the derived
            // weekly total reads 38.5 again. Without this call the getters would return the two
            // fallback fields set above.
            WochentageAusWochenstunden(38.5m);
        }

        /// <summary>
        /// Used as the Name of the first entry in Startmodelle.
        /// </summary>
        public const string NameMetall = "Metallgewerbe 38,5 Gleitzeit";

        [Category("1 Allgemein")]
        [DisplayName("Name")]
        [Description("Unter diesem Namen ordnest du das Modell den Mitarbeitern zu.")]
        public string Name { get; set; }

        [Category("1 Allgemein")]
        [DisplayName("Beschreibung")]
        [Description("Wofür das Modell gedacht ist, etwa: Angestellte Teilzeit mit Gleitzeitkonto. " +
            "Nur zur Übersicht.")]
        public string Beschreibung { get; set; }

        // ------------------------------------------------------------ Gleitzeit

        [Category("2 Gleitzeit")]
        [DisplayName("Gleitzeitvereinbarung")]
        [Description("Ja: Mehrarbeit läuft bis zur Tagesgrenze zuerst ins Gleitzeitkonto. " +
            "Nein: über der Sollzeit beginnt zuerst die Mehrarbeit, soweit der Kollektivvertrag " +
            "sie kennt, dann die Überstunde.")]
        [TypeConverter(typeof(JaNeinKonverter))]
        public bool MitGleitzeit { get; set; }

        [Category("2 Gleitzeit")]
        [DisplayName("Gleitzeit bis Stunden am Tag")]
        [Description("Bis zu dieser Stundenzahl am Tag ist Mehrarbeit Gleitzeitguthaben. Das Arbeitszeitgesetz lässt " +
            "bis zu zehn Stunden zu, bei Verbrauch ganzer Tage auch zwölf.")]
        public decimal GleitzeitTagesgrenze { get; set; }

        [Category("2 Gleitzeit")]
        [DisplayName("Gleitzeitrahmen werktags von")]
        [Description("Ab dieser Uhrzeit liegt die Arbeit an Werktagen im Gleitzeitrahmen. Arbeit davor ist immer " +
            "Überstunde, früh morgens mit dem Zuschlag für Nachtarbeit. 00:00 heißt: ab Tagesbeginn. Üblich ist etwa 06:00.")]
        [TypeConverter(typeof(UhrzeitKonverter))]
        public TimeSpan RahmenVon { get; set; }

        [Category("2 Gleitzeit")]
        [DisplayName("Gleitzeitrahmen werktags bis")]
        [Description("Bis zu dieser Uhrzeit liegt die Arbeit an Werktagen im Gleitzeitrahmen, Arbeit danach ist " +
            "Überstunde. 00:00 heißt: bis Mitternacht, also kein Ende. Üblich ist etwa 20:00.")]
        [TypeConverter(typeof(UhrzeitKonverter))]
        public TimeSpan RahmenBis { get; set; }

        [Category("2 Gleitzeit")]
        [DisplayName("Samstag im Gleitzeitrahmen")]
        [Description("Nein: der ganze Samstag liegt außerhalb des Rahmens, jede Stunde dort ist Überstunde. Der Sonntag liegt nie im Rahmen.")]
        [TypeConverter(typeof(JaNeinKonverter))]
        public bool SamstagImRahmen { get; set; }

        [Category("2 Gleitzeit")]
        [DisplayName("Samstag im Rahmen bis")]
        [Description("Bis zu dieser Uhrzeit liegt der Samstag im Gleitzeitrahmen, üblich 13:00 (§ 3 Abs 2 ARG).")]
        [TypeConverter(typeof(UhrzeitKonverter))]
        public TimeSpan SamstagBis { get; set; }

        // ---------------------------------------------------------- Normalarbeitszeit

        /// <summary>
        /// Die Wochenstunden ergeben sich aus den Stunden der Wochentage. Sind
        /// keine Stunden an Wochentagen gesetzt, gilt der gespeicherte Wert.
        /// </summary>
        [Category("3 Arbeitszeit")]
        [DisplayName("Wochenstunden")]
        [ReadOnly(true)]
        [Description("Die Summe der Stunden von Montag bis Sonntag. Sie ergibt sich aus den Wochentagen darunter.")]
        public decimal Wochenstunden
        {
            // While at least one weekday is above zero, the value is the sum of all seven days
            // rounded to two places: five days of 7:42 give 38.50. The setter writes only the
            // fallback field, so assigning a value has no visible effect while days are set.
            get
            {
                if (!TageGesetzt)
                    return wochenstunden;
                return Math.Round((decimal)Tage.Sum(t => t.TotalHours), 2);
            }
            set { wochenstunden = value; }
        }

        /// <summary>
        /// Hidden from the grid; it is computed from the weekdays unless all of them are zero.
        /// </summary>
        [Browsable(false)]
        public decimal TaeglicheNormalarbeitszeit
        {
            get
            {
                // Divides the weekly hours by the number of days above zero, so days off do not
                // dilute the norm: 20 hours on four days give 5.00. With no working day the stored
                // value is returned.
                int arbeitstage = Tage.Count(t => t > TimeSpan.Zero);
                if (arbeitstage <= 0)
                    return taeglich;
                return Math.Round(Wochenstunden / arbeitstage, 2);
            }
            set { taeglich = value; }
        }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Montag")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Montag { get; set; }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Dienstag")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Dienstag { get; set; }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Mittwoch")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Mittwoch { get; set; }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Donnerstag")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Donnerstag { get; set; }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Freitag")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Freitag { get; set; }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Samstag")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Samstag { get; set; }

        [Category("3 Arbeitszeit")]
        [DisplayName("Stunden Sonntag")]
        [Description(BeschreibungTag)]
        [TypeConverter(typeof(StundenKonverter))]
        public TimeSpan Sonntag { get; set; }

        [Browsable(false)]
        public TimeSpan[] Tage
        {
            get
            {
                // Builds a new array on every read, Monday first. Writing into the returned array
                // changes nothing, so callers must assign a whole array back.
                return new TimeSpan[]
                    { Montag, Dienstag, Mittwoch, Donnerstag, Freitag, Samstag, Sonntag };
            }
            set
            {
                // Expects at least seven entries in Monday-to-Sunday order. A shorter array throws
                // partway through and leaves the earlier days already changed.
                Montag = value[0];
                Dienstag = value[1];
                Mittwoch = value[2];
                Donnerstag = value[3];
                Freitag = value[4];
                Samstag = value[5];
                Sonntag = value[6];
            }
        }

        [Browsable(false)]
        public bool TageGesetzt => Tage.Any(t => t > TimeSpan.Zero);

        /// <summary>
        /// Die Stunden an einem Wochentag, aus den Wochentagen gerechnet.
        /// </summary>
        public decimal StundenAm(DayOfWeek tag)
        {
            // DayOfWeek counts Sunday as 0 and Monday as 1, while Tage starts with Monday. So
            // Sunday maps to index 6 and every other day moves down by one: Wednesday, 3, becomes
            // 2.
            int i = tag == DayOfWeek.Sunday ? 6 : (int)tag - 1;
            return Math.Round((decimal)Tage[i].TotalHours, 2);
        }

        /// <summary>
        /// Verteilt Wochenstunden gleichmäßig auf die fünf Werktage.
        /// </summary>
        public void WochentageAusWochenstunden(decimal stunden)
        {
            // Each day is rounded to whole minutes, so the week can drift slightly: 38.7 hours
            // give 464.4, rounded to 464 minutes or 7:44, and the weekly sum then reads 38.67.
            // Saturday and Sunday are set to zero, overwriting whatever they held.
            TimeSpan jeTag = TimeSpan.FromMinutes(
                Math.Round((double)stunden * 60 / 5));
            Tage = new TimeSpan[] { jeTag, jeTag, jeTag, jeTag, jeTag,
                TimeSpan.Zero, TimeSpan.Zero };
        }

        /// <summary>
        /// Bis zu dieser Wochenstundenzahl ist Arbeit über der Normalarbeitszeit
        /// Mehrarbeit ohne Überstundenzuschlag. Metallgewerbe 40. Gleich wie die
        /// Wochenstunden heißt: keine Mehrarbeit.
        /// </summary>
        [Category("3 Arbeitszeit")]
        [DisplayName("Mehrarbeit bis Wochenstunden")]
        [Description("Bis zu dieser Wochenstundenzahl ist Arbeit über der Normalarbeitszeit Mehrarbeit ohne " +
            "Überstundenzuschlag. Metallgewerbe 40. " +
            "Gleich wie die Wochenstunden heißt: keine Mehrarbeit.")]
        public decimal MehrarbeitBisWochenstunden { get; set; }

        // ------------------------------------------- Abgeltung

        [Category("2 Gleitzeit")]
        [DisplayName("Gleitzeitperiode")]
        [Description("Über welchen Zeitraum das Gleitzeitkonto läuft. Am Ende der Periode wird das Guthaben " +
            "über der Übertragungsgrenze bei All-In zur Überstunde mit 50 Prozent.")]
        public Gleitzeitperiode Gleitzeitperiode { get; set; }

        [Category("2 Gleitzeit")]
        [DisplayName("Übertragungsgrenze Stunden")]
        [Description("So viele Gutstunden dürfen in die nächste Gleitzeitperiode mitgenommen werden. Null heißt: " +
            "keine Grenze eingetragen, dann wird kein Überhang gerechnet.")]
        public decimal Uebertragungsgrenze { get; set; }

        [Category("4 Abgeltung")]
        [DisplayName("All-In-Vertrag, Vorgabe")]
        [Description("Vorgabe beim Zuordnen: Ja heißt, ein Mitarbeiter mit diesem Modell bekommt den Haken All-In. " +
            "Ob All-In gilt, stellst du danach je Mitarbeiter ein, dazu Gehalt und Einstufung.")]
        [TypeConverter(typeof(JaNeinKonverter))]
        public bool AllIn { get; set; }

        [Category("4 Abgeltung")]
        [DisplayName("All-In-Deckung prüfen über, Vorgabe")]
        [Description("Vorgabe beim Zuordnen: über welchen Zeitraum die Überzahlung gegen die Mehrleistungen gestellt " +
            "wird, üblich das Kalenderjahr. Je Mitarbeiter änderbar.")]
        public Deckungszeitraum DeckungZeitraum { get; set; }

        [Category("4 Abgeltung")]
        [DisplayName("Überstunden abgegolten durch")]
        [Description("Nur Zuschläge ausbezahlt: die Grundstunden gehen ins Zeitguthaben. Ganz ausbezahlt: nichts geht ins Zeitguthaben.")]
        [TypeConverter(typeof(AbgeltungKonverter))]
        public Abgeltung UeberstundenAbgeltung { get; set; }

        [Category("4 Abgeltung")]
        [DisplayName("Feiertagsarbeit abgegolten durch")]
        [Description("Wie Arbeit an einem Feiertag abgegolten wird, auch über der Sollzeit. Ob der Feiertag wie ein Sonntag zählt, " +
            "steht im Kollektivvertrag.")]
        [TypeConverter(typeof(AbgeltungKonverter))]
        public Abgeltung FeiertagsarbeitAbgeltung { get; set; }

        /// <summary>
        /// Kopie für die Zuordnung: der Mitarbeiter bekommt keinen Verweis auf
        /// die Vorlage, spätere Änderungen sollen ihn nicht verändern.
        /// </summary>
        public Modellvorlage Kopie()
        {
            // MemberwiseClone copies field by field. The weekday hours live in separate TimeSpan
            // properties, not in a stored array, so the copy shares no day values with the
            // template.
            return (Modellvorlage)MemberwiseClone();
        }

        /// <summary>Setzt alle Werte aus einer anderen Vorlage ein, auch Namen und Beschreibung.</summary>
        public void WerteUebernehmen(Modellvorlage andere)
        {
            // Throws if andere is null. Wochenstunden and TaeglicheNormalarbeitszeit read the
            // other template's effective values and store them as fallbacks. The weekdays follow
            // through Tage, which hands over a fresh array, so both templates end with the same
            // hours and share no array.
            Name = andere.Name;
            Beschreibung = andere.Beschreibung;
            MitGleitzeit = andere.MitGleitzeit;
            GleitzeitTagesgrenze = andere.GleitzeitTagesgrenze;
            RahmenVon = andere.RahmenVon;
            RahmenBis = andere.RahmenBis;
            SamstagImRahmen = andere.SamstagImRahmen;
            SamstagBis = andere.SamstagBis;
            Wochenstunden = andere.Wochenstunden;
            TaeglicheNormalarbeitszeit = andere.TaeglicheNormalarbeitszeit;
            MehrarbeitBisWochenstunden = andere.MehrarbeitBisWochenstunden;
            Tage = andere.Tage;
            AllIn = andere.AllIn;
            DeckungZeitraum = andere.DeckungZeitraum;
            Gleitzeitperiode = andere.Gleitzeitperiode;
            Uebertragungsgrenze = andere.Uebertragungsgrenze;
            UeberstundenAbgeltung = andere.UeberstundenAbgeltung;
            FeiertagsarbeitAbgeltung = andere.FeiertagsarbeitAbgeltung;
        }

        [Browsable(false)]
        public string Kurztext
        {
            get
            {
                // With Name "All-In 40", Gleitzeit on at 10 and 40 weekly hours, a German culture
                // gives "All-In 40: Gleitzeit bis 10,0 Std./Tag, 40,0 Std./Woche, All-In". The
                // decimal separator follows the current culture.
                CultureInfo kultur = CultureInfo.CurrentCulture;
                string gleitzeit = MitGleitzeit
                    ? string.Format(kultur, "Gleitzeit bis {0:0.0} Std./Tag", GleitzeitTagesgrenze)
                    : "ohne Gleitzeit";
                return string.Format(kultur, "{0}: {1}, {2:0.0} Std./Woche{3}",
                    Name, gleitzeit, Wochenstunden, AllIn ? ", All-In" : string.Empty);
            }
        }

        public override string ToString()
        {
            // Returns only Name, so any display that falls back to ToString shows the template's
            // name.
            return Name;
        }

        /// <summary>
        /// Startmodelle für den ersten Lauf. Nach dem Anlegen kann jede
        /// Modellvorlage geändert, dupliziert oder gelöscht werden.
        /// </summary>
        public static List<Modellvorlage> Startmodelle()
        {
            // Each initializer runs after the constructor. So the Wochenstunden set here reach
            // only the fallback field, while the days still hold the constructor's 38.5-hour week
            // and the getter would still report 38.5. The daily values set here likewise land only
            // in the fallback field.
            List<Modellvorlage> modelle = new List<Modellvorlage>
            {
                new Modellvorlage
                {
                    // 38.5m / 5 evaluates to 7.7, stored only as a fallback because the loop below
                    // sets the days.
                    Name = NameMetall,
                    Beschreibung = "Angestellte Vollzeit mit Gleitzeit nach KV Metallgewerbe, " +
                        "Rahmen 06:00 bis 20:00.",
                    RahmenVon = TimeSpan.FromHours(6),
                    RahmenBis = TimeSpan.FromHours(20),
                    Wochenstunden = 38.5m,
                    TaeglicheNormalarbeitszeit = 38.5m / 5,
                    MehrarbeitBisWochenstunden = 40m
                },
                new Modellvorlage
                {
                    Name = "Vollzeit 40 Gleitzeit",
                    Beschreibung = "Angestellte Vollzeit 40 Std. mit Gleitzeitkonto.",
                    Wochenstunden = 40m,
                    TaeglicheNormalarbeitszeit = 8m,          // 40 h / 5 Tage
                    MehrarbeitBisWochenstunden = 40m
                },
                new Modellvorlage
                {
                    Name = "Teilzeit Gleitzeit",
                    Beschreibung = "Angestellte Teilzeit mit Gleitzeitkonto. " +
                        "Sollstunden je Tag laut Zeitnachweis.",
                    Wochenstunden = 20m,
                    TaeglicheNormalarbeitszeit = 4m,
                    MehrarbeitBisWochenstunden = 40m
                },
                new Modellvorlage
                {
                    Name = "All-In 40",
                    Beschreibung = "\"Alles Inklusive\": Überstunden mit dem Gehalt abgegolten, " +
                        "Deckung über das Kalenderjahr.",
                    Wochenstunden = 40m,
                    TaeglicheNormalarbeitszeit = 8m,
                    MehrarbeitBisWochenstunden = 40m,
                    AllIn = true
                },
                new Modellvorlage
                {
                    Name = "Teilzeit Überstunden-Auszahlung",
                    Beschreibung = "Angestellte Teilzeit, Überstunden werden zur Gänze ausbezahlt. " +
                        "Sollstunden je Tag laut Zeitnachweis.",
                    Wochenstunden = 35m,
                    TaeglicheNormalarbeitszeit = 7m,
                    MehrarbeitBisWochenstunden = 40m,
                    UeberstundenAbgeltung = Abgeltung.GanzAuszahlen
                }
            };
            // Reads the private field, not the property, because the property would still return
            // the days' sum of 38.5. For the part-time model, 20 hours become 240 minutes, 4:00 on
            // each weekday, and the daily norm then reads 4.00.
            foreach (Modellvorlage m in modelle)
                m.WochentageAusWochenstunden(m.wochenstunden);
            return modelle;
        }
    }

    /// <summary>
    /// Zeigt die Abgeltung in der Eigenschaftentabelle als Text.
    /// </summary>
    public class AbgeltungKonverter : EnumConverter
    {
        /// <summary>
        /// Display texts for the two Abgeltung values. ConvertFrom compares against them exactly,
        /// so changing one also changes what the grid accepts back.
        /// </summary>
        private const string Zuschlaege =
            "Zuschläge auszahlen, Grundstunden ins Zeitguthaben";
        private const string Ganz =
            "Grundstunden und Zuschläge auszahlen";

        /// <summary>
        /// The base EnumConverter is bound to Abgeltung, so fallback conversions print and parse
        /// its member names.
        /// </summary>
        public AbgeltungKonverter() : base(typeof(Abgeltung)) { }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context,
            CultureInfo culture, object value, Type destinationType)
        {
            // Any Abgeltung other than GanzAuszahlen is shown with the Zuschlaege text.
            if (destinationType == typeof(string) && value is Abgeltung)
                return (Abgeltung)value == Abgeltung.GanzAuszahlen ? Ganz : Zuschlaege;
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context,
            CultureInfo culture, object value)
        {
            string text = value as string;
            // Only an exact, case-sensitive match on one of the two texts is recognised here; any
            // other input, such as a member name, goes to EnumConverter.
            if (text == Ganz)
                return Abgeltung.GanzAuszahlen;
            if (text == Zuschlaege)
                return Abgeltung.ZuschlagAuszahlenGrundstundenGutschreiben;
            return base.ConvertFrom(context, culture, value);
        }
    }
}
