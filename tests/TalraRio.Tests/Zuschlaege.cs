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

        static Monatsdaten Handzettel(string tage)
        {
            string datei = Hilfen.Datei("Max.zeitnachweis", "Klient;Muster Bau GmbH\nMitarbeiter;Max Mustermann\nTag;Von;Bis;Von2;Bis2;Pause;Kuerzel\n" + tage);
            return Zeitnachweise.Lies(datei, Leseformat.Automatisch).Single().Daten;
        }

        /// <summary>
        /// Metallgewerbe Arbeiter: die dritte Überstunde des Tages bekommt 100 % nur nach 19 Uhr, 06–19 Uhr sind
        /// also drei Überstunden zu 50 %.
        /// </summary>
        [Fact]
        public void VorlageMitDritterUeberstundeErhoehtErstNach19Uhr()
        {
            var kv = Kollektivvertrag.Mitgeliefert().Single(k => k.Name == "Metallgewerbe Arbeiter");
            var z = new ErsatzruheRechner().Rechne(Handzettel("Monat;2026-03\n2026-03-02;06:00;19:00;;;0.00;\n"),
                new Arbeitszeitmodell { Kollektivvertrag = kv }).Zuschlag;

            Assert.Equal(3m, z.Absatz2Mit50);
            Assert.Equal(0m, z.Absatz2Mit100);
            Assert.Contains("nach 19:00 Uhr", kv.Zuschlagsregel);
        }

        /// <summary>
        /// Samstag 18 bis 4 Uhr mit einer Stunde Pause um Mitternacht: alle 9 Std. liegen vor dem Wochenbeginn
        /// Montag 6 Uhr und zählen zum Samstag, auch der Teil nach der Pause.
        /// </summary>
        [Fact]
        public void ArbeitUeberMitternachtZaehltZumTagDerZeile()
        {
            var ergebnis = new ErsatzruheRechner().Rechne(Handzettel("Monat;2026-03\n2026-03-07;18:00;04:00;;;1.00;\n2026-03-09;06:00;14:00;;;0.00;\n"));

            var erklaerung = ergebnis.Erklaerungen.Single();
            Assert.Equal(9m, erklaerung.Anerkannt);
            Assert.Contains("zur Gänze in diesen 36 Stunden", erklaerung.Text);
            Assert.Equal(9m, ergebnis.Tage.Single(t => t.Datum.Day == 7).Stunden);
        }

        /// <summary>Krank an einem Feiertag, der wie ein Sonntag zählt: das Soll ist einmal gedeckt, nicht zweimal.</summary>
        [Fact]
        public void KrankAmFeiertagDecktDasSollEinmal()
        {
            var kv = Kollektivvertrag.Metallgewerbe();
            kv.FeiertagWieSonntag = true;
            // Ostermontag, 6. April 2026.
            var probe = new ErsatzruheRechner().Rechne(Handzettel("Monat;2026-04\n2026-04-06;08:00;10:00;;;0.00;K\n"),
                new Arbeitszeitmodell { Kollektivvertrag = kv }).Gegenprobe;

            Assert.True(probe.SollMonat > 0m);
            Assert.Equal(0m, probe.SollOffen);
        }
    }
}
