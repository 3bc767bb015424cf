/*
 * Collects one Zuschlagstag per day of a month and exposes monthly totals, each summed over Tage
 * and then rounded to two decimals. The year-dependent cap on favoured overtime comes from a
 * static lookup keyed on Monat. Gleitzeit is split into positive and negative day sums, which
 * combine with the separately set GleitzeitAbbau into the balance. Zuschlagstag itself only holds
 * per-day figures; the totals read whatever values were filled into it.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern {
    /// <summary>
    /// Summenrechner über die Zuschlagstage eines Monats:
    /// Sonntag, Feiertag, Nacht, Überstunden (gesamt, Absatz 1 / Absatz 2),
    /// Mehrarbeit, Teilzeitmehrarbeit, Teilzeit zuschlagsfrei,
    /// Teilzeit 25 %, begünstigte Stunden und Gleitzeit.
    /// </summary>
    public class Zuschlagszeiten {
        /// <summary>
        /// Begünstigungsfähige Überstunden je Kalendermonat: 2024/2025 18, 2026 15, sonst 10.
        /// </summary>
        public static int BeguenstigteUeberstundenIm(System.DateTime monat) {
            // Only the calendar year of the argument is read, so the month within the year makes
            // no difference.
            if (monat.Year == 2024 || monat.Year == 2025) return 18;
            if (monat.Year == 2026) return 15;
            return 10;
        }

        /// <summary>
        /// Höchstbetrag Absatz 2: 2024/2025 200, 2026 170, sonst 120.
        /// </summary>
        public static decimal Absatz2HoechstbetragIm(System.DateTime monat) {
            if (monat.Year == 2024 || monat.Year == 2025) return 200M;
            if (monat.Year == 2026) return 170M;
            return 120M;
        }

        /// <summary>
        /// Only its year is read, by BeguenstigteUeberstunden; if left unset its year is 1, which
        /// gives the fallback of 10.
        /// </summary>
        public System.DateTime Monat { get; set; }

        /// <summary>
        /// Anzahl begünstigungsfähiger Überstunden je Monat (2024/2025: 18).
        /// </summary>
        public int BeguenstigteUeberstunden { get { return BeguenstigteUeberstundenIm(Monat); } }

        /// <summary>Höchstbetrag Absatz 1.</summary>
        public const decimal Absatz1Hoechstbetrag = 400M;

        public List<Zuschlagstag> Tage { get; private set; }

        public Arbeitszeitmodell Modell { get; set; }

        /// <summary>
        /// Tage starts empty, so every total is 0 until days are added; Modell starts as a fresh
        /// Arbeitszeitmodell.
        /// </summary>
        public Zuschlagszeiten() {
            Tage = new List<Zuschlagstag>();
            Modell = new Arbeitszeitmodell();
        }

        /// <summary>
        /// Each total is summed unrounded over all days and rounded once, so rounding happens a
        /// single time per total rather than once per day.
        /// </summary>
        public decimal Sonntag { get { return Runde(Tage.Sum(t => t.Sonntag)); } }
        public decimal Feiertag { get { return Runde(Tage.Sum(t => t.Feiertag)); } }
        public decimal Nacht { get { return Runde(Tage.Sum(t => t.Nacht)); } }
        public decimal NachtKollektivvertrag { get { return Runde(Tage.Sum(t => t.NachtKollektivvertrag)); } }
        public decimal Ueberstunden { get { return Runde(Tage.Sum(t => t.Ueberstunden)); } }
        public decimal UeberstundenAbsatz1 { get { return Runde(Tage.Sum(t => t.UeberstundenAbsatz1)); } }
        public decimal UeberstundenAbsatz2 { get { return Runde(Tage.Sum(t => t.UeberstundenAbsatz2)); } }
        /// <summary>
        /// Caps the rounded Absatz 2 total at the monthly count, e.g. 20.5 hours in a 2025 month
        /// give 18, while 6.25 hours stay 6.25.
        /// </summary>
        public decimal UeberstundenAbsatz2Beguenstigt { get { return System.Math.Min(UeberstundenAbsatz2, BeguenstigteUeberstunden); } }
        public decimal Mehrarbeit { get { return Runde(Tage.Sum(t => t.Mehrarbeit)); } }
        public decimal TeilzeitMehrarbeit { get { return Runde(Tage.Sum(t => t.TeilzeitMehrarbeit)); } }
        public decimal TeilzeitZuschlagsfrei { get { return Runde(Tage.Sum(t => t.TeilzeitZuschlagsfrei)); } }
        public decimal TeilzeitMit25 { get { return Runde(Tage.Sum(t => t.TeilzeitMit25)); } }

        /// <summary>Vereinbarte Teilzeit.</summary>
        public bool Teilzeit { get; set; }

        public bool TeilzeitNurKandidat { get; set; }

        /// <summary>Monatliche Soll-Stunden aus dem Arbeitszeitmodell.</summary>
        public int SollAusModell { get; set; }
        /// <summary>
        /// Days with zero Gleitzeit fall in neither sum, and GleitzeitMinus is therefore zero or
        /// negative.
        /// </summary>
        public decimal GleitzeitPlus { get { return Runde(Tage.Where(t => t.Gleitzeit > 0).Sum(t => t.Gleitzeit)); } }
        public decimal GleitzeitMinus { get { return Runde(Tage.Where(t => t.Gleitzeit < 0).Sum(t => t.Gleitzeit)); } }

        /// <summary>
        /// Set from outside and added unchanged in GleitzeitSaldo, so its sign decides the
        /// direction: plus 3.5, minus -1.25 and Abbau -2 give a balance of 0.25.
        /// </summary>
        public decimal GleitzeitAbbau { get; set; }

        /// <summary>
        /// Saldo aus Gleitzeit plus, Gleitzeit minus und Gleitzeitabbau.
        /// </summary>
        public decimal GleitzeitSaldo { get { return Runde(GleitzeitPlus + GleitzeitMinus + GleitzeitAbbau); } }

        /// <summary>
        /// Stored alongside the computed balance; no calculation in this class reads it.
        /// </summary>
        public decimal GleitzeitLautNachweis { get; set; }

        public decimal Absatz1Mit50 { get { return Runde(Tage.Sum(t => t.Absatz1Mit50)); } }
        public decimal Absatz1Mit100 { get { return Runde(Tage.Sum(t => t.Absatz1Mit100)); } }
        public decimal Absatz2Mit50 { get { return Runde(Tage.Sum(t => t.Absatz2Mit50)); } }
        public decimal Absatz2Mit100 { get { return Runde(Tage.Sum(t => t.Absatz2Mit100)); } }
        public decimal BeguenstigtMit50 { get { return Runde(Tage.Sum(t => t.BeguenstigtMit50)); } }
        public decimal BeguenstigtMit100 { get { return Runde(Tage.Sum(t => t.BeguenstigtMit100)); } }

        /// <summary>
        /// Sums Absatz1Zeit per day, not the Absatz 1 overtime summed by UeberstundenAbsatz1.
        /// </summary>
        public decimal Absatz1Gesamt { get { return Runde(Tage.Sum(t => t.Absatz1Zeit)); } }

        /// <summary>
        /// Math.Round on decimal defaults to banker's rounding, so 1.125 becomes 1.12 and 1.135
        /// becomes 1.14.
        /// </summary>
        private static decimal Runde(decimal wert) {
            return System.Math.Round(wert, 2);
        }
    }

    /// <summary>
    /// Zuschlagsrelevante Zeiten eines Tages.
    /// </summary>
    public class Zuschlagstag {
        public System.DateTime Datum { get; set; }
        public string Beschreibung { get; set; }

        public decimal Gearbeitet { get; set; }
        public decimal Soll { get; set; }

        /// <summary>
        /// Non-nullable here, unlike in Zeitzeile, so a day without recorded times holds
        /// TimeSpan.Zero.
        /// </summary>
        public System.TimeSpan Von { get; set; }
        public System.TimeSpan Bis { get; set; }
        public decimal Pause { get; set; }

        public decimal Sonntag { get; set; }
        public decimal Feiertag { get; set; }

        public decimal Nacht { get; set; }
        public decimal NachtKollektivvertrag { get; set; }

        public decimal Absatz1Zeit { get; set; }

        public decimal AusserhalbRahmen { get; set; }

        public decimal Grenze { get; set; }
        public decimal UeberDerGrenze { get; set; }

        public decimal Ueberstunden { get; set; }
        public decimal UeberstundenAbsatz1 { get; set; }
        public decimal UeberstundenAbsatz2 { get; set; }
        public decimal Mehrarbeit { get; set; }
        public decimal TeilzeitMehrarbeit { get; set; }
        public decimal TeilzeitZuschlagsfrei { get; set; }
        public decimal TeilzeitMit25 { get; set; }
        public bool TeilzeitAusGleitzeit { get; set; }

        // Gleitzeit (positiv oder negativ)
        public decimal Gleitzeit { get; set; }

        public decimal Absatz1Mit50 { get; set; }
        public decimal Absatz1Mit100 { get; set; }
        public decimal Absatz2Mit50 { get; set; }
        public decimal Absatz2Mit100 { get; set; }
        public decimal BeguenstigtMit50 { get; set; }
        public decimal BeguenstigtMit100 { get; set; }

        public string Feiertagsname { get; set; }

        public bool FeiertagWieSonntag { get; set; }

        /// <summary>
        /// Both strings start empty rather than null, so a fresh day carries no null text.
        /// </summary>
        public Zuschlagstag() {
            Beschreibung = string.Empty;
            Feiertagsname = string.Empty;
        }

        /// <summary>
        /// Weekday name in the current culture, e.g. "Montag" under German and "Monday" under
        /// English settings.
        /// </summary>
        public string TagText { get { return Datum.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture); } }
    }
}
