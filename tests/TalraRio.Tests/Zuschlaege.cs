using System.Linq;
using TalraRio.Kern;
using Xunit;

namespace TalraRio.Tests
{
    public class Zuschlaege
    {
        /// <summary>
        /// Gleitzeit bis 10 Std. (Metallgewerbe): werktags 06–18 Uhr sind 2 Überstunden zu 50 %, 07–20 Uhr
        /// 3 Überstunden, die dritte nach 19 Uhr zu 100 %; der Sonntag 08–12 Uhr ist Abs 1 zu 100 %.
        /// </summary>
        [Fact]
        public void UeberstundenNachAbsatzUndSatzEingestuft()
        {
            string datei = Hilfen.Datei("Muster Bau GmbH Max Mustermann 2026-03.zeitnachweis",
                "Klient;Muster Bau GmbH\nMitarbeiter;Max Mustermann\nMonat;2026-03\nTag;Von;Bis;Von2;Bis2;Pause;Kuerzel\n"
                + "2026-03-02;06:00;18:00;;;0.00;\n2026-03-03;07:00;20:00;;;0.00;\n"
                + "2026-03-04;06:00;18:00;;;0.00;\n2026-03-05;06:00;18:00;;;0.00;\n2026-03-06;06:00;18:00;;;0.00;\n"
                + "2026-03-08;08:00;12:00;;;0.00;\n"
                + "2026-03-09;06:00;18:00;;;0.00;\n2026-03-10;06:00;18:00;;;0.00;\n2026-03-11;06:00;18:00;;;0.00;\n");
            var daten = Zeitnachweise.Lies(datei, Leseformat.Automatisch).Single().Daten;
            var z = new ErsatzruheRechner().Rechne(daten).Zuschlag;

            Assert.Equal(21m, z.Ueberstunden);
            Assert.Equal(4m, z.UeberstundenAbsatz1);
            Assert.Equal(0m, z.Absatz1Mit50);
            Assert.Equal(4m, z.Absatz1Mit100);
            Assert.Equal(17m, z.UeberstundenAbsatz2);
            Assert.Equal(16m, z.Absatz2Mit50);
            Assert.Equal(1m, z.Absatz2Mit100);
            // 2026: 15 favoured hours, taken by the earliest days.
            Assert.Equal(15m, z.BeguenstigtMit50 + z.BeguenstigtMit100);
            Assert.Equal(1m, z.BeguenstigtMit100);
            Assert.Equal(0m, z.Tage.Single(t => t.Datum.Day == 11).BeguenstigtMit50);
            Assert.All(z.Tage, t => Assert.Equal(t.Ueberstunden, t.UeberstundenAbsatz1 + t.UeberstundenAbsatz2));
        }
    }
}
