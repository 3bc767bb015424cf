namespace TalraRio.Kern
{
    /// <summary>
    /// Summen eines Arbeitszeitjournals.
    /// </summary>
    public class Journalsummen
    {
        /// <summary>Sollstunden.</summary>
        public decimal Soll { get; set; }

        /// <summary>Geleistete Stunden.</summary>
        public decimal Ist { get; set; }

        /// <summary>Gleitzeitstunden bei Teilzeit.</summary>
        public decimal GleitzeitTeilzeit { get; set; }

        /// <summary>
        /// Unlike the two Ersatzruhe values, these three are not nullable, so a missing value reads
        /// as 0.
        /// </summary>
        public decimal GleitzeitVollzeit { get; set; }
        public decimal Ueberstunden50 { get; set; }
        public decimal Ueberstunden100 { get; set; }

        /// <summary>Ersatzruhe aus dem Vormonat, falls vorhanden.</summary>
        public decimal? ErsatzruheVormonat { get; set; }

        /// <summary>Ersatzruhe des laufenden Monats, falls vorhanden.</summary>
        public decimal? ErsatzruheAktuell { get; set; }

        /// <summary>
        /// Gibt an, ob das Journal vollständig ist.
        /// </summary>
        public bool Vollstaendig { get; set; }
    }
}
