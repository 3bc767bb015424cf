/*
 * Models one recorded work day and turns its raw times into concrete working intervals with the
 * break cut out. Arbeitsabschnitte first checks IstArbeitstag. It then either places the explicit
 * Bloecke on a running timeline and hands them to PauseAbziehen, or splits the single Von/Bis span
 * itself. In both paths the break starts after six hours of work and moves to the end when six
 * hours plus the break do not fit. Zeitabschnitt is the shared interval type, with a duration and
 * an intersection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern {
    public class Zeitzeile {

        public DateTime Datum { get; set; }

        public string Beschreibung { get; set; }

        public TimeSpan? Von { get; set; }
        public TimeSpan? Bis { get; set; }

        public decimal PauseStunden { get; set; }

        public decimal StundenLautNachweis { get; set; }

        // Netto-Anwesenheit nach Pausenabzug
        public decimal NettoAnwesenheit { get; set; }

        public decimal SollStunden { get; set; }

        // Abwesenheit (Krankenstand, Urlaub etc.)
        public decimal AbwesenheitStunden { get; set; }

        // Gleitzeit positiv/negativ
        public decimal GleitzeitStunden { get; set; }

        // Einzelne Arbeitsblöcke (Von/Bis) des Tages
        public List<KeyValuePair<TimeSpan, TimeSpan>> Bloecke { get; private set; }

        /// <summary>
        /// Beschreibung starts empty and Bloecke as an empty list, so a line without blocks falls
        /// through to the single Von/Bis span in Arbeitsabschnitte.
        /// </summary>
        public Zeitzeile() {
            Beschreibung = String.Empty;
            Bloecke = new List<KeyValuePair<TimeSpan, TimeSpan>>();
        }

        // Hat der Tag eine Arbeitszeit (Von/Bis nicht gleich)?
        public bool HatArbeitszeit {
            get {
                if (!Von.HasValue || !Bis.HasValue)
                    return false;

                // Equal start and end, e.g. 08:00 to 08:00, count as no working time rather than
                // as a full 24-hour shift.
                return Von.Value != Bis.Value;
            }
        }

        // Ist ein Arbeitstag (mit Arbeitszeit und Tagesstunden > 0)
        public bool IstArbeitstag {
            get { return HatArbeitszeit && StundenLautNachweis > 0M; }
        }

        // Ersatzruhe-Verbrauch: kein Arbeitstag und Beschreibung enthält "Ersatzruhe"
        public bool IstErsatzruheVerbrauch {
            get {
                if (IstArbeitstag)
                    return false;

                // The match is a case-insensitive substring search under the current culture, so
                // any description containing the word qualifies, but only on a day that is not a
                // work day.
                return Beschreibung != null && Beschreibung.IndexOf("Ersatzruhe", StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
        }

        // Pause nach 6 Stunden kumulierter Arbeitszeit abziehen;
        // reicht die Restzeit nicht, wird die Pause an das Ende gelegt.
        private static List<Zeitabschnitt> PauseAbziehen(List<Zeitabschnitt> bloecke, TimeSpan pause) {
            // The break position is measured in worked time summed over all blocks, not in clock
            // time, so gaps between blocks do not move it.
            TimeSpan dauer = TimeSpan.FromTicks(bloecke.Sum(b => b.Dauer.Ticks));
            if (pause <= TimeSpan.Zero || dauer <= TimeSpan.Zero)
                return bloecke;

            // A break longer than the work is capped at the total; with the end placement below,
            // every block then falls inside the window and the result is empty.
            if (pause > dauer)
                pause = dauer;

            TimeSpan pausenStartNorm = TimeSpan.FromHours(6);
            if (pausenStartNorm + pause > dauer)
                pausenStartNorm = dauer - pause;

            List<Zeitabschnitt> ergebnis = new List<Zeitabschnitt>();
            TimeSpan kumuliert = TimeSpan.Zero;
            TimeSpan pausenEnde = pausenStartNorm + pause;

            foreach (Zeitabschnitt b in bloecke) {
                TimeSpan vorher = kumuliert;
                TimeSpan nachher = kumuliert + b.Dauer;
                kumuliert = nachher;

                // Example: blocks 08:00-12:00 and 13:00-17:00 with a 0.5 h break give a window
                // from 6 h to 6.5 h of worked time; the first block ends at 4 h and is kept whole,
                // and the second is cut into 13:00-15:00 and 15:30-17:00.
                if (nachher <= pausenStartNorm || vorher >= pausenEnde) {
                    ergebnis.Add(b);
                    continue;
                }

                if (vorher < pausenStartNorm) {
                    ergebnis.Add(new Zeitabschnitt(b.Beginn, b.Beginn + (pausenStartNorm - vorher)));
                }
                if (nachher > pausenEnde) {
                    ergebnis.Add(new Zeitabschnitt(b.Beginn + (pausenEnde - vorher), b.Ende));
                }
            }

            return ergebnis;
        }

        // Abgeleitete Zeitabschnitte (Von/Bis sind Rohmodell, Pause gilt als eigenes Zeitfenster)
        public List<Zeitabschnitt> Arbeitsabschnitte() {
            List<Zeitabschnitt> bloecke = new List<Zeitabschnitt>();
            // Passing IstArbeitstag also means Von and Bis both have values, which the single-span
            // path below reads with .Value; explicit blocks use Von and Bis for nothing else.
            if (!IstArbeitstag)
                return bloecke;

            if (Bloecke.Count > 0) {
                // Blöcke fortlaufend einordnen; liegt ein Zeitpunkt vor dem vorherigen,
                // geht es über Mitternacht auf den Folgetag.
                DateTime tag = Datum.Date;
                DateTime vorheriges = DateTime.MinValue;
                foreach (KeyValuePair<TimeSpan, TimeSpan> b in Bloecke) {
                    DateTime beginn = tag + b.Key;
                    // A block that starts before the previous block's end is moved to the next
                    // day; e.g. 22:00-02:00 already rolls over at its end, so a following
                    // 03:00-05:00 block is read on the next day as well.
                    if (beginn < vorheriges) {
                        tag = tag.AddDays(1);
                        beginn = beginn.AddDays(1);
                    }
                    DateTime ende = tag + b.Value;
                    if (ende <= beginn) {
                        tag = tag.AddDays(1);
                        ende = ende.AddDays(1);
                    }
                    bloecke.Add(new Zeitabschnitt(beginn, ende));
                    vorheriges = ende;
                }
                return PauseAbziehen(bloecke, TimeSpan.FromHours((double)PauseStunden));
            }

            DateTime eigeneVon = Datum.Date + Von.Value;
            DateTime eigeneBis = Datum.Date + Bis.Value;

            // Über Mitternacht gehender Erfassungsblock? Ende zeitlich nach dem Beginn verschieben
            if (eigeneBis <= eigeneVon) eigeneBis = eigeneBis.AddDays(1);

            TimeSpan pauseFuerBlock = TimeSpan.FromHours((double)PauseStunden);
            if (pauseFuerBlock <= TimeSpan.Zero) {
                bloecke.Add(new Zeitabschnitt(eigeneVon, eigeneBis));
                return bloecke;
            }

            // Example: 08:00-16:00 with a 0.5 h break gives 08:00-14:00 and 14:30-16:00.
            DateTime pausenBeginn = eigeneVon.AddHours(6);

            // Nicht genug Zeit nach dem 6-Stunden-Punkt: Pause an das Ende legen
            if (pausenBeginn + pauseFuerBlock > eigeneBis) {
                // Example: 08:00-12:00 with a 0.5 h break moves the break to 11:30, leaving only
                // 08:00-11:30.
                pausenBeginn = eigeneBis - pauseFuerBlock;
            }

            // A break longer than the span would start before Von; this clamp and the check on
            // nachPause then leave the list empty, e.g. a 5 h break on 08:00-12:00.
            if (pausenBeginn < eigeneVon) pausenBeginn = eigeneVon;

            if (pausenBeginn > eigeneVon) {
                bloecke.Add(new Zeitabschnitt(eigeneVon, pausenBeginn));
            }

            DateTime nachPause = pausenBeginn + pauseFuerBlock;
            if (nachPause < eigeneBis) {
                bloecke.Add(new Zeitabschnitt(nachPause, eigeneBis));
            }

            return bloecke;
        }
    }

    public class Zeitabschnitt {
        public DateTime Beginn { get; private set; }
        public DateTime Ende { get; private set; }

        public Zeitabschnitt(DateTime beginn, DateTime ende) {
            Beginn = beginn;
            Ende = ende;
        }

        public TimeSpan Dauer {
            get { return Ende - Beginn; }
        }

        // Schnittmenge zweier Abschnitte.
        // Gibt es keine Überschneidung, wird null zurückgegeben.
        public Zeitabschnitt Schnitt(Zeitabschnitt anderer) {
            DateTime neuerBeginn = Beginn > anderer.Beginn ? Beginn : anderer.Beginn;
            DateTime neuesEnde = Ende < anderer.Ende ? Ende : anderer.Ende;

            // Touching intervals such as 08:00-12:00 and 12:00-14:00 have no overlap, while
            // 08:00-12:00 and 10:00-14:00 give 10:00-12:00.
            if (neuesEnde <= neuerBeginn)
                return null;

            return new Zeitabschnitt(neuerBeginn, neuesEnde);
        }
    }
}
