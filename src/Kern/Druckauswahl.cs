namespace TalraRio.Kern
{
    /// <summary>
    /// Was gedruckt wird.
    /// </summary>
    public class Druckauswahl
    {
        /// <summary>
        /// Ersatzruhe nach § 6 Abs 1 letzter Satz ARG.
        /// </summary>
        public bool Ersatzruhe { get; set; }

        /// <summary>
        /// Wahr, wenn mindestens ein Teil gewählt ist.
        /// </summary>
        public bool HatBlatt
        {
            get
            {
                // Querformat, Personalverrechnung, PdfJeMitarbeiter, Bearbeiter and Umfang do not
                // count as parts. A new printable part must be added here, in the constructor and
                // in Kopie.
                return Ersatzruhe || Hinweise || Erklaerungen || Tagesruhe || Zuschlagszeiten
                    || Arbeitszeitmodell || Rechtsgrundlage
                    || Nichtleistungen || Gleitzeit || Gegenprobe;
            }
        }

        /// <summary>
        /// Hinweise, z. B. zur Feiertagsarbeit.
        /// </summary>
        public bool Hinweise { get; set; }

        /// <summary>
        /// Erklärungen zur Arbeit in der wöchentlichen Ruhezeit (§ 6 Abs 1 letzter Satz ARG).
        /// </summary>
        public bool Erklaerungen { get; set; }

        public bool Tagesruhe { get; set; }

        /// <summary>
        /// Mehr- und Überstunden, All‑In.
        /// </summary>
        public bool Zuschlagszeiten { get; set; }

        public bool Arbeitszeitmodell { get; set; }

        public bool Rechtsgrundlage { get; set; }

        public bool Nichtleistungen { get; set; }

        public bool Gleitzeit { get; set; }

        public bool Gegenprobe { get; set; }

        /// <summary>
        /// Querformat statt Hochformat.
        /// </summary>
        public bool Querformat { get; set; }

        /// <summary>
        /// Auch eine Aufstellung für die Personalverrechnung.
        /// </summary>
        public bool Personalverrechnung { get; set; }

        /// <summary>
        /// Eine eigene PDF-Datei je Mitarbeiter.
        /// </summary>
        public bool PdfJeMitarbeiter { get; set; }

        public string Bearbeiter { get; set; }

        public Druckumfang Umfang { get; set; }

        /// <summary>
        /// All parts and Personalverrechnung start on. Querformat and PdfJeMitarbeiter start off,
        /// and Bearbeiter starts as null.
        /// </summary>
        public Druckauswahl()
        {
            Ersatzruhe = true;
            Hinweise = true;
            Erklaerungen = true;
            Tagesruhe = true;
            Zuschlagszeiten = true;
            Arbeitszeitmodell = true;
            Rechtsgrundlage = true;
            Nichtleistungen = true;
            Gleitzeit = true;
            Gegenprobe = true;
            Personalverrechnung = true;
            Umfang = Druckumfang.Alle;
        }

        public Druckauswahl Kopie()
        {
            // This copies field by field. A property left out here gets the constructor default in
            // the copy.
            return new Druckauswahl
            {
                Umfang = Umfang,
                Ersatzruhe = Ersatzruhe,
                Hinweise = Hinweise,
                Erklaerungen = Erklaerungen,
                Tagesruhe = Tagesruhe,
                Zuschlagszeiten = Zuschlagszeiten,
                Arbeitszeitmodell = Arbeitszeitmodell,
                Rechtsgrundlage = Rechtsgrundlage,
                Nichtleistungen = Nichtleistungen,
                Gleitzeit = Gleitzeit,
                Gegenprobe = Gegenprobe,
                Querformat = Querformat,
                Personalverrechnung = Personalverrechnung,
                PdfJeMitarbeiter = PdfJeMitarbeiter,
                Bearbeiter = Bearbeiter
            };
        }
    }
}
