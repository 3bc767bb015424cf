using System;

namespace TalraRio.Kern
{
    /// <summary>
    /// Gehaltszeile nach Beginn der Geltung.
    /// </summary>
    public class Gehaltszeile
    {
        /// <summary>
        /// Ab diesem Tag gilt die Zeile.
        /// </summary>
        public DateTime GueltigAb { get; set; }

        /// <summary>
        /// Gehaltsgruppe.
        /// </summary>
        public string Gruppe { get; set; }

        /// <summary>
        /// Stufe innerhalb der Gruppe.
        /// </summary>
        public string Stufe { get; set; }

        /// <summary>
        /// Betrag der Gruppe und Stufe.
        /// </summary>
        public decimal Betrag { get; set; }

        public Gehaltszeile()
        {
            // Gruppe and Stufe start as empty strings, never null.
            Gruppe = string.Empty;
            Stufe = string.Empty;
        }

        public Gehaltszeile Kopie()
        {
            // This is a shallow copy. The fields are value types and immutable strings, so the
            // copy shares no mutable state.
            return (Gehaltszeile)MemberwiseClone();
        }
    }
}
