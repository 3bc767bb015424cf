using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>
    /// Ein Klient, für den die Lieferdateien ausgewertet werden. Zu
    /// einem Klient gehören seine Kollektivverträge.
    /// </summary>
    public class Klient
    {
        public Klient()
        {
            // Non-null defaults let HatKollektivvertrag and PasstZuOrdner run on a new client
            // without null checks.
            Name = string.Empty;
            Kollektivvertraege = new List<string>();
            Ordner = string.Empty;
            Format = Leseformat.Automatisch;
            Muster = string.Empty;
        }

        /// <summary>
        /// Der Name des Klienten.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Die Kollektivverträge des Klienten.
        /// </summary>
        public List<string> Kollektivvertraege { get; set; }

        /// <summary>
        /// Der Name des Ordners, in dem die Dateien des Klienten liegen.
        /// </summary>
        public string Ordner { get; set; }

        /// <summary>
        /// Das Format, in dem die Dateien des Klienten gelesen werden.
        /// </summary>
        public Leseformat Format { get; set; }

        /// <summary>
        /// Das Muster der Dateinamen des Klienten.
        /// </summary>
        public string Muster { get; set; }

        /// <summary>
        /// Prüft, ob der Klient den genannten Kollektivvertrag anzuwenden hat. Groß- und Kleinschreibung spielen keine Rolle.
        /// </summary>
        public bool HatKollektivvertrag(string name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   Kollektivvertraege.Any(k => string.Equals(k, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Sucht im Pfad der Datei den Ordner des Klienten.
        /// </summary>
        /// <param name="datei">Der Pfad der Datei.</param>
        /// <returns>Die Stelle des Ordners im Pfad, von hinten gesucht, oder -1, wenn er nicht vorkommt.</returns>
        public int PasstZuOrdner(string datei)
        {
            // Without a folder name the client matches no path.
            if (string.IsNullOrWhiteSpace(Ordner) || string.IsNullOrEmpty(datei))
                return -1;
            // Trennzeichen können Schrägstrich oder Rückstrich sein.
            string[] ordner = (System.IO.Path.GetDirectoryName(datei) ?? string.Empty)
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Searching from the end makes the deepest match win: for C:\Daten\A\Jan\x.xlsx and
            // folder "A" the segments are C:, Daten, A, Jan, giving 2.
            for (int von = ordner.Length - 1; von >= 0; von--)
                if (string.Equals(ordner[von].Trim(), Ordner.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    return von;
            return -1;
        }

        /// <summary>
        /// Eine Kopie des Klienten mit einer eigenen Liste der Kollektivverträge.
        /// </summary>
        public Klient Kopie()
        {
            return new Klient
            {
                Name = Name,
                Kollektivvertraege = new List<string>(Kollektivvertraege),
                Ordner = Ordner,
                Format = Format,
                Muster = Muster
            };
        }

        public override string ToString()
        {
            // List controls show an object's ToString, so they display the name.
            return Name;
        }
    }
}
