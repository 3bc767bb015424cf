using System;
using System.Collections.Generic;

namespace TalraRio.Kern
{
    /// <summary>Ein Handzettel eines Monats: Klient, Mitarbeiter, Personalnummer und je Tag die geleistete Zeit.</summary>
    public class Handzettel
    {
        public string Klient { get; set; }
        public string Mitarbeiter { get; set; }
        public string Personalnummer { get; set; }
        public DateTime Monat { get; set; }
        public List<Handtag> Tage { get; private set; }

        public Handzettel()
        {
            // Text fields start empty, never null.
            Klient = string.Empty;
            Mitarbeiter = string.Empty;
            Personalnummer = string.Empty;
            // Only the list's contents change; the list itself is never replaced.
            Tage = new List<Handtag>();
        }
    }

    /// <summary>Ein Tag des Handzettels: die geleistete Zeit in bis zu zwei Spannen, die Pausen und ein Kürzel.</summary>
    public class Handtag
    {
        public DateTime Datum { get; set; }

        /// <summary>Die geleistete Zeit als Uhrzeit, in bis zu zwei Spannen mit Beginn und Ende; leer ohne Arbeitszeit.</summary>
        public TimeSpan? Von { get; set; }
        public TimeSpan? Bis { get; set; }
        public TimeSpan? Von2 { get; set; }
        public TimeSpan? Bis2 { get; set; }

        /// <summary>Die Pausen des Tages in Stunden.</summary>
        public decimal Pause { get; set; }

        /// <summary>Kürzel des Tages, etwa für Urlaub, Krankenstand oder Feiertag.</summary>
        public string Kuerzel { get; set; }

        public Handtag()
        {
            Kuerzel = string.Empty;
        }

        /// <summary>
        /// A day with only a Kürzel, such as leave, is not empty. A pause of 0 counts as no entry.
        /// </summary>
        public bool Leer => !Von.HasValue && !Bis.HasValue && !Von2.HasValue && !Bis2.HasValue && Pause == 0m && string.IsNullOrEmpty(Kuerzel);
    }
}
