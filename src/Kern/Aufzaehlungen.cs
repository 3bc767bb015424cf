// Die Aufzählungen des Rechenkerns. Wo eine Auswahlliste den Wert über ihre Stelle setzt, folgt die Reihenfolge den
// Einträgen dieser Liste.
namespace TalraRio.Kern
{
    /// <summary>Über welchen Zeitraum die All-In-Überzahlung die Mehrleistung deckt (Liste im ModellFenster).</summary>
    public enum Deckungszeitraum { Monat, Quartal, Kalenderjahr }

    /// <summary>Der Durchrechnungszeitraum der Gleitzeit; an seinem Ende zählt der Überhang.</summary>
    public enum Gleitzeitperiode { Monat, Quartal, Halbjahr, Kalenderjahr }

    /// <summary>Wie Überstunden und Feiertagsarbeit abgegolten werden (Liste im ModellFenster).</summary>
    public enum Abgeltung { ZuschlagAuszahlenGrundstundenGutschreiben, GanzAuszahlen }

    /// <summary>Für welche Mitarbeiter die Berichte entstehen.</summary>
    public enum Druckumfang { Gewaehlter, Angehakte, Alle }

    /// <summary>Was die Beträge einer Gehaltstabelle sind.</summary>
    public enum Entgeltart { Monatsgehalt, Stundenlohn, Bruttolohn }

    /// <summary>Das Format der Zeitnachweise eines Klienten.</summary>
    public enum Leseformat { Automatisch, Zeitnachweis, Monatsjournal, Lesemuster, AllgemeinVersion2024 }

    /// <summary>Die Dateiart, für die ein Lesemuster gebaut ist.</summary>
    public enum Musterquelle { Pdf, Tabelle }

    /// <summary>Wie die Zeiten in einer Datei liegen (Liste im MusterFenster).</summary>
    public enum Musteraufbau { JeMitarbeiter, AlleInEinerDatei, JeBuchung }

    /// <summary>Die Bedeutung einer Spalte oder eines Kopffelds; Zusatzspalten zählen ab 100.</summary>
    public enum Musterfeld { Datum, Wochentag, Beschreibung, Beginn, Ende, Pause, Stunden, Soll, Name, Personalnummer, Klient, Monat }

    /// <summary>Wie Stunden und Pausen in der Datei stehen (Liste im MusterFenster).</summary>
    public enum Stundenformat { Automatisch, Dezimal, StundenMinuten }
}
