using System.Runtime.Serialization;

namespace TalraRio.Kern
{
    /// <summary>
    /// Zuordnung einer Beschreibung oder eines Kürzels zu einer besoldeten Abwesenheit,
    /// etwa U oder URL zu Urlaub und K, KRK zu Krankheit.
    /// </summary>
    [DataContract]
    public class Kuerzelzuordnung
    {
        [DataMember(Order = 1)]
        public string Text { get; set; }

        /// <summary>
        /// In the defaults this holds one of Lesemuster.Arten; other values are not checked here.
        /// </summary>
        [DataMember(Order = 2)]
        public string Art { get; set; }
    }
}
