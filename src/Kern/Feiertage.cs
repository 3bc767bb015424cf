/*
 * Maps a date to the name of an Austrian public holiday, or to nothing. FuerJahr builds the year's
 * table from fixed dates and from offsets to Easter Sunday, which Ostersonntag computes with
 * integer arithmetic. NameOderNull and IstFeiertag look a date up in that table. Nothing is
 * cached, so each lookup rebuilds the table for the date's year.
 */
using System;
using System.Collections.Generic;

namespace TalraRio.Kern
{
    /// <summary>
    /// Österreichische Feiertage (gesetzlicher Entgeltanspruch).
    /// </summary>
    public static class Feiertage
    {
        /// <summary>
        /// Name des Feiertags oder <c>null</c>, wenn der Tag keiner ist.
        /// </summary>
        public static string NameOderNull(DateTime tag)
        {
            string name;
            // tag.Date drops the time of day, so any time on a holiday matches.
            return FuerJahr(tag.Year).TryGetValue(tag.Date, out name) ? name : null;
        }

        public static bool IstFeiertag(DateTime tag)
        {
            return NameOderNull(tag) != null;
        }

        /// <summary>
        /// Alle Feiertage eines Jahres, auf <c>DateTime.Date</c> gerechnet.
        /// </summary>
        public static Dictionary<DateTime, string> FuerJahr(int jahr)
        {
            var ostern = Ostersonntag(jahr);

            // The Easter-based days are +1 Easter Monday, +39 Ascension (a Thursday), +50 Whit
            // Monday and +60 Corpus Christi (a Thursday). The indexer initializer overwrites
            // instead of throwing when two keys coincide: Easter on 23 March puts Ascension on 1
            // May, and that name replaces Staatsfeiertag.
            return new Dictionary<DateTime, string>
            {
                [new DateTime(jahr, 1, 1)] = "Neujahr",
                [new DateTime(jahr, 1, 6)] = "Heilige Drei Könige",
                [ostern.AddDays(1)] = "Ostermontag",
                [new DateTime(jahr, 5, 1)] = "Staatsfeiertag",
                [ostern.AddDays(39)] = "Christi Himmelfahrt",
                [ostern.AddDays(50)] = "Pfingstmontag",
                [ostern.AddDays(60)] = "Fronleichnam",
                [new DateTime(jahr, 8, 15)] = "Mariä Himmelfahrt",
                [new DateTime(jahr, 10, 26)] = "Nationalfeiertag",
                [new DateTime(jahr, 11, 1)] = "Allerheiligen",
                [new DateTime(jahr, 12, 8)] = "Mariä Empfängnis",
                [new DateTime(jahr, 12, 25)] = "Christtag",
                [new DateTime(jahr, 12, 26)] = "Stefanitag"
            };
        }

        /// <summary>
        /// Ostersonntag nach der gregorianischen Osterformel (Anonymous Gregorian algorithm).
        /// </summary>
        public static DateTime Ostersonntag(int jahr)
        {
            // All divisions are integer divisions; the terms combine so that monat comes out as 3
            // or 4 and tag as a valid day of that month.
            var a = jahr % 19;
            var b = jahr / 100;
            var c = jahr % 100;
            var d = b / 4;
            var e = b % 4;
            var f = (b + 8) / 25;
            var g = (b - f + 1) / 3;
            var h = (19 * a + b - d - g + 15) % 30;
            var i = c / 4;
            var k = c % 4;
            var l = (32 + 2 * e + 2 * i - h - k) % 7;
            var m = (a + 11 * h + 22 * l) / 451;
            var monat = (h + l - 7 * m + 114) / 31;
            var tag = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(jahr, monat, tag);
        }
    }
}
