/*
 * Holds plain data for one employee's month and for a single day of replacement rest. Neither type
 * computes anything beyond dates and display text derived from its own properties.
 */
namespace TalraRio.Kern
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Die Daten eines Mitarbeiters für einen Monat.
    /// </summary>
    public class Monatsdaten
    {
        /// <summary>
        /// Every string starts empty and the line list starts empty, so readers need no null
        /// checks. Journal is not set here and stays null until assigned.
        /// </summary>
        public Monatsdaten()
        {
            Klient = string.Empty;
            Mitarbeiter = string.Empty;
            Personalnummer = string.Empty;
            Beschaeftigung = string.Empty;
            Zeilen = new List<Zeitzeile>();
        }

        public string Klient { get; set; }

        public string Mitarbeiter { get; set; }

        public string Personalnummer { get; set; }

        public DateTime Monat { get; set; }

        /// <summary>
        /// The setter is private, so the list instance stays fixed and callers add or remove lines
        /// in place.
        /// </summary>
        public List<Zeitzeile> Zeilen { get; private set; }

        public string Beschaeftigung { get; set; }

        public Journalsummen Journal { get; set; }

        public bool VonHand { get; set; }

        /// <summary>Die Sollstunden kommen aus dem Stundenmodell.</summary>
        public bool SollAusModell { get; set; }

        public DateTime ErsterTag
        {
            // Only the year and month of Monat count; its day and time of day are dropped.
            get { return new DateTime(Monat.Year, Monat.Month, 1); }
        }

        public DateTime LetzterTag
        {
            // Goes one month past the first day, then back one day: a month of 30 days ends on day
            // 30, and February in a leap year ends on day 29.
            get { return ErsterTag.AddMonths(1).AddDays(-1); }
        }

        public string MonatText
        {
            get { return Monat.ToString("MMMM yyyy", CultureInfo.CurrentCulture); }
        }
    }

    /// <summary>
    /// Ein Tag der Ersatzruhe.
    /// </summary>
    public class ErsatzruheTag
    {
        public DateTime Datum { get; set; }
        public decimal Stunden { get; set; }

        public DateTime FensterBeginn { get; set; }

        public DateTime Wochenbeginn { get; set; }

        public bool Vorlaeufig { get; set; }
        public string Beschreibung { get; set; }

        /// <summary>Wann gearbeitet wurde.</summary>
        public TimeSpan GearbeitetVon { get; set; }
        public TimeSpan GearbeitetBis { get; set; }

        public string TagText
        {
            get { return Datum.ToString("ddd", CultureInfo.CurrentCulture); }
        }
    }
}
