using System;

namespace TalraRio.Kern
{
    /// <summary>
    /// Arbeit am Wochenende im gemeldeten Monat.
    /// </summary>
    public class Erklaerung
    {
        /// <summary>
        /// Der Tag am Wochenende, an dem gearbeitet wurde.
        /// </summary>
        public DateTime Datum { get; set; }

        /// <summary>
        /// Was gearbeitet wurde, so wie gemeldet.
        /// </summary>
        public string Beschreibung { get; set; }

        /// <summary>
        /// So viele Stunden wurden in dieser Zeile gearbeitet.
        /// </summary>
        public decimal Gearbeitet { get; set; }

        /// <summary>
        /// So viele davon liegen in den 36 Stunden vor dem Beginn der Folgewoche
        /// und ergeben Ersatzruhe.
        /// </summary>
        public decimal Anerkannt { get; set; }

        /// <summary>
        /// Beginn der 36 Stunden vor dem Wochenbeginn, in denen Arbeit Ersatzruhe ergibt.
        /// </summary>
        public DateTime FensterBeginn { get; set; }

        /// <summary>
        /// Beginn der Folgewoche, auf den sich das bezieht.
        /// </summary>
        public DateTime Wochenbeginn { get; set; }

        /// <summary>
        /// Wahr, wenn der Beginn der Folgewoche noch nicht im Nachweis steht und mit dem
        /// üblichen Arbeitsbeginn gerechnet wurde.
        /// </summary>
        public bool Vorlaeufig { get; set; }

        /// <summary>
        /// Die fertig formulierte Erklärung, wie sie auch im Ausdruck steht.
        /// </summary>
        public string Text { get; set; }

        public Erklaerung()
        {
            // The strings start empty rather than null, so texts can be joined and printed without
            // null checks.
            Beschreibung = string.Empty;
            Text = string.Empty;
        }

        /// <summary>
        /// Wochentag in der aktuellen Kultur, aus dem Datum gebildet.
        /// </summary>
        public string TagText
        {
            // The day name follows CurrentCulture at the time of reading, not at creation.
            get { return Datum.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture); }
        }
    }
}
