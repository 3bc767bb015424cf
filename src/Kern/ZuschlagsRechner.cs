/*
 * Computes, for one month of time records, the daily and monthly surcharge hours: Sunday, holiday
 * and night work, hours outside the frame and above the daily limit, Mehrarbeit, part-time extra
 * hours and the split of overtime into Absatz 1 and Absatz 2 at 50 % or 100 %. The main Rechne
 * walks the working days in ascending date order. For each day it builds merged time intervals,
 * cuts them into the categories and fills one Zuschlagstag. Weekly counters keyed by the week's
 * Monday and a monthly counter passed by ref to Einstufen are shared across days, so earlier days
 * use up the weekly and monthly limits first. After the day loop, a second pass books the positive
 * weekly Gleitzeit credit of part-timers as part-time extra hours on the last Gleitzeit day of
 * that week.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>
    /// Rechnet die Zuschlagsminuten eines Monats.
    /// </summary>
    public class ZuschlagsRechner
    {
        /// <summary>
        /// Zeitfenster der Nachtarbeit und die Mindestdauer eines Nachtanteils.
        /// </summary>
        public static readonly TimeSpan NachtVon = TimeSpan.FromHours(19);
        /// <summary>
        /// The window ends at this time on the day after NachtVon, so it crosses midnight.
        /// </summary>
        public static readonly TimeSpan NachtBis = TimeSpan.FromHours(7);
        /// <summary>
        /// Compared in Nachtbloecke against the night portion of a whole deployment including
        /// breaks, not against the worked pieces alone.
        /// </summary>
        public static readonly TimeSpan NachtMindestdauer = TimeSpan.FromHours(3);

        /// <summary>
        /// Nachtzeitfenster nach Kollektivvertrag.
        /// </summary>
        public static readonly TimeSpan NachtKvVon = TimeSpan.FromHours(22);
        public static readonly TimeSpan NachtKvBis = TimeSpan.FromHours(6);

        /// <summary>
        /// Rechnet nach dem festen Arbeitszeitmodell. Ohne <paramref name="modell"/> gilt ein
        /// Standardmodell.
        /// </summary>
        public Zuschlagszeiten Rechne(Monatsdaten daten, Arbeitszeitmodell modell)
        {
            // A null model is replaced by a default model, so the delegate below never returns
            // null.
            Arbeitszeitmodell fest = modell ?? new Arbeitszeitmodell();
            // Every day gets the same model, so this overload differs from the per-day one only in
            // how the model is looked up.
            return Rechne(daten, tag => fest);
        }

        /// <summary>
        /// Rechnet nach einem Arbeitszeitmodell je Tag, etwa wenn im Monat ein Vertrag wechselt.
        /// </summary>
        public Zuschlagszeiten Rechne(Monatsdaten daten, Func<DateTime, Arbeitszeitmodell> modellAm)
        {
            // Only daten is checked; a null modellAm fails at its first call on the next lines.
            if (daten == null) throw new ArgumentNullException("daten");

            Zuschlagszeiten summen = new Zuschlagszeiten();
            // The month's header model, and with it summen.Teilzeit, comes from the first day,
            // even if the per-day model changes later in the month.
            summen.Modell = modellAm(daten.ErsterTag);
            // Normalises to the first calendar day of that month, whatever day ErsterTag is.
            summen.Monat = new DateTime(daten.ErsterTag.Year, daten.ErsterTag.Month, 1);

            // Die begünstigten Überstunden des Monats. Der Zähler läuft über den Monat, nicht
            // über einen einzelnen Tag.
            int gezaehlt = 0;
            // The monthly limit of favoured overtime in minutes; Einstufen counts gezaehlt up to
            // it across all days.
            int grenzeMinuten = summen.BeguenstigteUeberstunden * 60;

            // Die Zähler laufen je Woche, geschlüsselt nach deren Montag.
            Dictionary<DateTime, int> mehrarbeitJeWoche = new Dictionary<DateTime, int>();
            Dictionary<DateTime, int> zuschlagsfreiJeWoche = new Dictionary<DateTime, int>();
            Dictionary<DateTime, int> teilzeitFreiJeWoche = new Dictionary<DateTime, int>();
            Dictionary<DateTime, decimal> gleitzeitJeWoche = new Dictionary<DateTime, decimal>();
            Dictionary<DateTime, Zuschlagstag> gleitzeitTage = new Dictionary<DateTime, Zuschlagstag>();

            // Teilzeit = Wochenstunden des Modells unter der KV-Wochenstundenzahl.
            bool nachweisLeer = daten.Zeilen.Any(z => z.SollStunden > 0);
            // Without a Kollektivvertrag in the model, the Metallgewerbe contract is used, the
            // same fallback as for each day below.
            summen.Teilzeit = IstTeilzeit(summen.Modell, summen.Modell.Kollektivvertrag ?? Kollektivvertrag.Metallgewerbe());

            // Only working-day rows are used, one group per calendar day. The ascending order
            // matters because the weekly dictionaries and the monthly gezaehlt are consumed day by
            // day.
            foreach (IGrouping<DateTime, Zeitzeile> tag in daten.Zeilen.Where(z => z.IstArbeitstag)
                .GroupBy(z => z.Datum.Date).OrderBy(g => g.Key))
            {
                // Alle Einsatzblöcke des Tages in einer gemeinsamen Zeitleiste.
                List<Zeitabschnitt> abschnitte = tag.SelectMany(z => z.Arbeitsabschnitte()).OrderBy(a => a.Beginn).ToList();
                // Days whose rows have no worked intervals produce no Zuschlagstag at all.
                if (abschnitte.Count == 0) continue;

                // One interval per row from Von to the computed end, breaks included, merged into
                // whole deployments; Nachtbloecke uses these to test the night minimum duration.
                List<Zeitabschnitt> schichten = Vereinige(tag.Select(z => new Zeitabschnitt(z.Datum.Date.Add(z.Von.Value), Arbeitsende(z))).ToList());

                Zuschlagstag eintrag = new Zuschlagstag();
                eintrag.Datum = tag.Key;
                eintrag.Beschreibung = String.Join(", ", tag.Select(z => z.Beschreibung).Where(b => b.Length > 0).Distinct());
                eintrag.Gearbeitet = Stunden(abschnitte);
                // Mehrere Zeilen eines Tages sind mehrere Blöcke oder Anzeigen, kein zusätzlicher
                // Dienst über die Regelarbeitszeit hinaus.
                eintrag.Soll = tag.Max(z => z.SollStunden);
                // Earliest start and latest Bis across the day's rows; Bis is taken as a time of
                // day, so a row ending after midnight can give a smaller Bis than an earlier row.
                eintrag.Von = tag.Min(z => z.Von.Value);
                eintrag.Bis = tag.Max(z => z.Bis.Value);
                // Pauses add up across the rows, unlike Soll, which takes the maximum.
                eintrag.Pause = tag.Sum(z => z.PauseStunden);
                // Days without a holiday get an empty name instead of null.
                eintrag.Feiertagsname = Feiertage.NameOderNull(tag.Key) ?? String.Empty;

                // Intervals are cut at midnight first, so a shift Saturday 22:00 to Sunday 02:00
                // counts only 00:00–02:00 as Sunday.
                List<Zeitabschnitt> sonntagsArbeit = Schnitt(abschnitte, a => a.Beginn.DayOfWeek == DayOfWeek.Sunday);
                List<Zeitabschnitt> feiertagsArbeit = Schnitt(abschnitte, a => Feiertage.IstFeiertag(a.Beginn.Date));
                // Night work needs both the whole deployments and the worked intervals; see
                // Nachtbloecke.
                List<Zeitabschnitt> nachtArbeit = Nachtbloecke(schichten, abschnitte);

                // Pro Tag gilt das Modell dieses Tages.
                Arbeitszeitmodell modellTag = modellAm(tag.Key);
                // The day's contract, with the same Metallgewerbe fallback as the monthly header.
                Kollektivvertrag kvTag = modellTag.Kollektivvertrag ?? Kollektivvertrag.Metallgewerbe();

                // Ohne Soll im Nachweis bestimmt die Normalarbeitszeit aus dem Zeitmodell das
                // Soll. Feiertage kommen dabei nicht dazu.
                if (!nachweisLeer && !Feiertage.IstFeiertag(tag.Key))
                {
                    // Replaces the per-row maximum set above; holidays keep the value from the
                    // rows.
                    eintrag.Soll = modellTag.NormalarbeitszeitAm(tag.Key);
                    // Counts the days whose Soll came from the model and is positive.
                    if (eintrag.Soll > 0) summen.SollAusModell++;
                }

                // Part-time is decided per day, so a contract change within the month can switch
                // the treatment.
                bool teilzeit = IstTeilzeit(modellTag, kvTag);
                // Key for all weekly counters of this day.
                DateTime montag = MontagVon(tag.Key);

                eintrag.Sonntag = Stunden(sonntagsArbeit);
                eintrag.Feiertag = Stunden(feiertagsArbeit);
                eintrag.Nacht = Stunden(nachtArbeit);
                eintrag.NachtKollektivvertrag = Stunden(NachtKvAnteile(abschnitte, kvTag));
                // The union of the three categories, so a Sunday night hour is counted once, not
                // twice.
                eintrag.Absatz1Zeit = Stunden(Vereinige(sonntagsArbeit.Concat(feiertagsArbeit).Concat(nachtArbeit).ToList()));

                Zeitabschnitt rahmen = modellTag.Rahmen(tag.Key);
                // Without a frame the list stays empty, so all worked time becomes
                // AusserhalbRahmen and UeberDerGrenze below is 0.
                List<Zeitabschnitt> arbeitAmTag = rahmen == null ? new List<Zeitabschnitt>() : abschnitte.Select(a => a.Schnitt(rahmen)).Where(a => a != null).ToList();
                // Worked hours minus the part inside the frame, rounded to two places and never
                // negative.
                eintrag.AusserhalbRahmen = Math.Max(0, Math.Round(eintrag.Gearbeitet - Stunden(arbeitAmTag), 2));

                // The model's daily limit; for part-timers on weekdays without Gleitzeit it is
                // raised below.
                eintrag.Grenze = modellTag.Tagesgrenze(tag.Key, eintrag.Soll);
                // Only part-timers without Gleitzeit, and only Monday to Friday outside holidays.
                if (teilzeit && !modellTag.MitGleitzeit && Werktag(tag.Key))
                {
                    // Mehrarbeit bis zur täglichen KV-Normalarbeitszeit hebt die Tagesgrenze, soweit
                    // die Woche noch unter der KV-Wochenstundenzahl liegt.
                    decimal einplanung = Math.Max(eintrag.Soll, kvTag.TaeglicheNormalarbeitszeit);
                    // Hours in the frame above Soll, capped at the larger of Soll and the KV daily
                    // normal time. Example: Soll 6, KV daily 8, worked 9 gives min(9, 8) − 6 = 2 h
                    // = 120 minutes.
                    int mehr = (int)Math.Round(Math.Max(0m, Math.Min(Stunden(arbeitAmTag), einplanung) - eintrag.Soll) * 60);
                    int bisher;
                    zuschlagsfreiJeWoche.TryGetValue(montag, out bisher);
                    // Minutes still free this week up to the KV weekly hours. Example: KV 38.5,
                    // weekly Soll 30 gives 510 minutes minus what earlier days of the week already
                    // used.
                    int verbleibend = (int)Math.Round((kvTag.Wochenstunden - Wochensoll(daten, modellAm, montag, nachweisLeer)) * 60) - bisher;
                    int jetzt = Math.Max(0, Math.Min(mehr, verbleibend));
                    zuschlagsfreiJeWoche[montag] = bisher + jetzt;
                    // The limit grows only by the minutes granted, so anything above it stays
                    // overtime.
                    eintrag.Grenze = Math.Round(eintrag.Soll + jetzt / 60m, 2);
                    // The granted minutes are then split into zuschlagsfrei and 25 % against the
                    // KV weekly Mehrarbeit limit.
                    TeilzeitAufteilen(eintrag, jetzt, kvTag, teilzeitFreiJeWoche, montag);
                }
                // Time in the frame above the limit, never negative.
                eintrag.UeberDerGrenze = Math.Max(0m, Math.Round(Stunden(arbeitAmTag) - eintrag.Grenze, 2));

                eintrag.FeiertagWieSonntag = kvTag.FeiertagWieSonntag && Feiertage.IstFeiertag(tag.Key);

                // Mit Gleitzeit wird die Zeit bis zur Tagesgrenze dem Gleitzeitkonto zugerechnet.
                if (modellTag.MitGleitzeit && !eintrag.FeiertagWieSonntag)
                {
                    // Can be negative when less than Soll was worked in the frame; time above the
                    // limit is not credited.
                    eintrag.Gleitzeit = Math.Round(Math.Min(Stunden(arbeitAmTag), eintrag.Grenze) - eintrag.Soll, 2);
                    if (teilzeit)
                    {
                        // Das Wochenguthaben sammelt die Gleitzeit und die Abwesenheit des Tages,
                        // ohne die Zeit über der täglichen KV-Normalarbeitszeit.
                        decimal bisher;
                        gleitzeitJeWoche.TryGetValue(montag, out bisher);
                        // Hours between the larger of Soll and KV daily normal time and the limit;
                        // these are taken out of the weekly credit.
                        decimal teilzeitMinute = Math.Max(0, Math.Min(Stunden(arbeitAmTag), eintrag.Grenze) - Math.Max(eintrag.Soll, kvTag.TaeglicheNormalarbeitszeit));
                        // Absences from non-working rows of the same date, but only rows whose
                        // Gleitzeit is not negative.
                        decimal abwesenheit = daten.Zeilen.Where(z => z.Datum.Date == tag.Key && !z.IstArbeitstag && z.GleitzeitStunden >= 0).Sum(z => z.AbwesenheitStunden);
                        gleitzeitJeWoche[montag] = bisher + eintrag.Gleitzeit + abwesenheit - teilzeitMinute;
                        // Overwritten by each later Gleitzeit day of the week, so the week's last
                        // such day receives the part-time booking after the loop.
                        gleitzeitTage[montag] = eintrag;
                    }
                }

                List<Zeitabschnitt> ueber = Ueberstundenzeiten(abschnitte, rahmen, eintrag.Grenze);
                // Part-timers get no Mehrarbeit here; their extra time goes through
                // TeilzeitAufteilen instead.
                int mehrarbeitMinuten = teilzeit ? 0 : MehrarbeitMinuten(modellTag, kvTag, tag.Key, eintrag.Grenze, ueber, mehrarbeitJeWoche);
                // Mehrarbeit takes the earliest overtime minutes, so Einstufen sees only the rest.
                ueber = OhneErsteMinuten(ueber, mehrarbeitMinuten);

                eintrag.Mehrarbeit = Math.Round(mehrarbeitMinuten / 60m, 2);
                // Overtime hours are the time outside the frame plus the time above the limit,
                // less Mehrarbeit, never negative.
                eintrag.Ueberstunden = Math.Max(0m, Math.Round(eintrag.AusserhalbRahmen + eintrag.UeberDerGrenze - eintrag.Mehrarbeit, 2));

                // The same union as for Absatz1Zeit, used by Einstufen for the per-minute lookup.
                List<Zeitabschnitt> kvZeiten = Vereinige(sonntagsArbeit.Concat(feiertagsArbeit).Concat(nachtArbeit).ToList());
                // gezaehlt is passed by ref so the monthly limit carries over into later days.
                Einstufen(eintrag, ueber, kvZeiten, kvTag, mehrarbeitMinuten, grenzeMinuten, ref gezaehlt);
                summen.Tage.Add(eintrag);
            }

            // Gleitzeitabbau an freien Tagen mindert das Guthaben der Woche.
            foreach (Zeitzeile zeile in daten.Zeilen.Where(z => !z.IstArbeitstag && !z.IstErsatzruheVerbrauch && z.GleitzeitStunden < 0))
            {
                DateTime montag = MontagVon(zeile.Datum);
                decimal guthaben;
                // Weeks without a part-time Gleitzeit credit are skipped.
                if (!gleitzeitJeWoche.TryGetValue(montag, out guthaben)) continue;
                // Negative Gleitzeit lowers the week's credit only if that day's model has
                // Gleitzeit.
                if (modellAm(zeile.Datum).MitGleitzeit) gleitzeitJeWoche[montag] = guthaben + zeile.GleitzeitStunden;
            }
            foreach (KeyValuePair<DateTime, decimal> woche in gleitzeitJeWoche.Where(w => w.Value > 0))
            {
                // The key always exists, since gleitzeitJeWoche gets its entries only where
                // gleitzeitTage is set for the same Monday.
                Zuschlagstag eintrag = gleitzeitTage[woche.Key];
                Kollektivvertrag kvTag = modellAm(eintrag.Datum).Kollektivvertrag ?? Kollektivvertrag.Metallgewerbe();
                // Free room this week up to the KV weekly hours, never negative.
                decimal verbleibend = Math.Max(0, kvTag.Wochenstunden - Wochensoll(daten, modellAm, woche.Key, nachweisLeer));
                // The smaller of the remaining credit and the free room, in minutes.
                int minuten = (int)Math.Round(Math.Min(woche.Value, verbleibend) * 60);
                TeilzeitAufteilen(eintrag, minuten, kvTag, teilzeitFreiJeWoche, woche.Key);
                // Marks the day and the month when part-time hours came from Gleitzeit.
                if (minuten > 0) { eintrag.TeilzeitAusGleitzeit = true; summen.TeilzeitNurKandidat = true; }
            }

            // The same rows and filter as the loop above, summed over the month and rounded to two
            // places.
            summen.GleitzeitAbbau = Math.Round(daten.Zeilen.Where(z => !z.IstArbeitstag && !z.IstErsatzruheVerbrauch && z.GleitzeitStunden < 0 && modellAm(z.Datum).MitGleitzeit).Sum(z => z.GleitzeitStunden), 2);
            // All rows count here, working days included, without the model check.
            summen.GleitzeitLautNachweis = Math.Round(daten.Zeilen.Sum(z => z.GleitzeitStunden), 2);

            return summen;
        }

        /// <summary>
        /// Teilzeit liegt vor, wenn die Wochenstunden des Arbeitszeitmodells unter denen des
        /// Kollektivvertrags liegen.
        /// </summary>
        public static bool IstTeilzeit(Arbeitszeitmodell modell, Kollektivvertrag kv)
        {
            // A difference up to 0.01 h does not count, so 38.49 against 38.5 is not part-time;
            // zero or missing hours on either side never are.
            return modell != null && kv != null && modell.Wochenstunden > 0
                && kv.Wochenstunden > 0
                && modell.Wochenstunden < kv.Wochenstunden - 0.01m;
        }

        private static DateTime MontagVon(DateTime tag)
        {
            // Sunday (0) goes back 6 days and Monday (1) goes back 0. Example: Thursday (4) goes
            // back (4 + 6) % 7 = 3 days.
            return tag.Date.AddDays(-(((int)tag.DayOfWeek + 6) % 7));
        }

        private static bool Werktag(DateTime tag)
        {
            // Monday to Friday that is not a holiday.
            return tag.DayOfWeek != DayOfWeek.Saturday && tag.DayOfWeek != DayOfWeek.Sunday && !Feiertage.IstFeiertag(tag);
        }

        /// <summary>
        /// Das Soll der Woche ab <paramref name="montag"/>: mit Soll im Nachweis das größte Soll
        /// je Tag des Monats, sonst die Normalarbeitszeit des Modells an Tagen ohne Feiertag.
        /// </summary>
        private static decimal Wochensoll(Monatsdaten daten, Func<DateTime, Arbeitszeitmodell> modellAm, DateTime montag, bool sollImNachweis)
        {
            decimal summe = 0;
            for (int i = 0; i < 7; i++)
            {
                DateTime tag = montag.AddDays(i);
                // Days of the week outside the month use the model even when the record has Soll.
                if (sollImNachweis && tag >= daten.ErsterTag && tag <= daten.LetzterTag)
                {
                    // DefaultIfEmpty(0) keeps Max from failing on days without rows.
                    summe += daten.Zeilen.Where(z => z.Datum.Date == tag).Select(z => z.SollStunden).DefaultIfEmpty(0).Max();
                }
                else if (!Feiertage.IstFeiertag(tag))
                {
                    // A holiday outside the record adds nothing to the weekly Soll.
                    summe += modellAm(tag).NormalarbeitszeitAm(tag);
                }
            }
            return summe;
        }

        /// <summary>
        /// Teilt die Mehrarbeitsminuten eines Teilzeitmitarbeiters: zuerst zuschlagsfrei bis zur
        /// Mehrarbeitsgrenze der Woche nach Kollektivvertrag, der Rest mit 25 %.
        /// </summary>
        private static void TeilzeitAufteilen(Zuschlagstag eintrag, int minuten, Kollektivvertrag kv,
            Dictionary<DateTime, int> freiJeWoche, DateTime montag)
        {
            // Zero or negative minutes change nothing.
            if (minuten <= 0) return;
            int bisher;
            freiJeWoche.TryGetValue(montag, out bisher);
            // Example: KV weekly limit 10 h is 600 minutes; with 540 already used, 90 new minutes
            // give 60 zuschlagsfrei and 30 at 25 % (0.5 h).
            int frei = Math.Max(0, Math.Min(minuten, (int)Math.Round(kv.MehrarbeitProWoche * 60) - bisher));
            freiJeWoche[montag] = bisher + frei;
            // The values add onto what the day already has, because the day loop and the weekly
            // Gleitzeit pass can both book on the same day.
            eintrag.TeilzeitMehrarbeit = Math.Round(eintrag.TeilzeitMehrarbeit + minuten / 60m, 2);
            eintrag.TeilzeitZuschlagsfrei = Math.Round(eintrag.TeilzeitZuschlagsfrei + frei / 60m, 2);
            eintrag.TeilzeitMit25 = Math.Round(eintrag.TeilzeitMit25 + (minuten - frei) / 60m, 2);
        }

        /// <summary>
        /// Die Zeiten außerhalb des Rahmens und die Zeiten im Rahmen nach der Tagesgrenze.
        /// </summary>
        private static List<Zeitabschnitt> Ueberstundenzeiten(List<Zeitabschnitt> abschnitte, Zeitabschnitt rahmen, decimal grenze)
        {
            List<Zeitabschnitt> ueber = new List<Zeitabschnitt>();
            // Despite the name, this holds hours, since it is compared against TotalHours below.
            double sollMinuten = (double)grenze;

            foreach (Zeitabschnitt abschnitt in abschnitte.OrderBy(a => a.Beginn))
            {
                // Zeit außerhalb des Rahmens ist immer Überstunde.
                foreach (Zeitabschnitt ausserhalb in AusserhalbDes(abschnitt, rahmen)) ueber.Add(ausserhalb);

                Zeitabschnitt innen = rahmen == null ? null : abschnitt.Schnitt(rahmen);
                if (innen == null) continue;
                // Example: frame 06–20, limit 8 h, worked 07–12 and 12:30–17:00. The first block
                // uses 5 h and leaves 3, so the second block's overtime starts at 15:30.
                if (sollMinuten >= innen.Dauer.TotalHours)
                {
                    sollMinuten -= innen.Dauer.TotalHours;
                    continue;
                }

                DateTime grenzpunkt = innen.Beginn.AddHours(Math.Max(0, sollMinuten));
                // After the limit point, every later block inside the frame is overtime in full.
                sollMinuten = 0;
                if (grenzpunkt < innen.Ende) ueber.Add(new Zeitabschnitt(grenzpunkt, innen.Ende));
            }

            // Merged so that pieces outside the frame and above the limit form continuous
            // intervals.
            return Vereinige(ueber);
        }

        private static int MehrarbeitMinuten(Arbeitszeitmodell modell, Kollektivvertrag kv, DateTime tag, decimal grenze,
            List<Zeitabschnitt> ueberstunden, Dictionary<DateTime, int> jeWoche)
        {
            // No Mehrarbeit with Gleitzeit or without weekly or daily limits.
            if (modell.MitGleitzeit || modell.MehrarbeitProWoche <= 0 || kv.MehrarbeitTagesgrenze <= 0) return 0;
            // Am Wochenende und am Feiertag gibt es keine Mehrarbeit.
            if (tag.DayOfWeek == DayOfWeek.Saturday || tag.DayOfWeek == DayOfWeek.Sunday || Feiertage.IstFeiertag(tag)) return 0;

            // The same Monday as MontagVon.
            DateTime woche = tag.Date.AddDays(-(((int)tag.DayOfWeek + 6) % 7));
            int schon;
            jeWoche.TryGetValue(woche, out schon);
            int verbleibend = (int)Math.Round(modell.MehrarbeitProWoche * 60) - schon;

            // Minutes from the day's limit up to the KV Mehrarbeit daily limit. Example: 10 − 8
            // gives 120.
            int regulaer = (int)Math.Round(Math.Max(0, kv.MehrarbeitTagesgrenze - grenze) * 60);
            int ueberstundenMinuten = (int)Math.Round(ueberstunden.Sum(a => a.Dauer.TotalMinutes));
            // The smallest of the overtime, the weekly remainder and the daily room, never
            // negative.
            int anzahl = Math.Max(0, Math.Min(ueberstundenMinuten, Math.Min(verbleibend, regulaer)));
            // The week's counter grows by the granted minutes.
            jeWoche[woche] = schon + anzahl;
            return anzahl;
        }

        /// <summary>
        /// Entfernt die ersten Minuten, die als Mehrarbeit gelten.
        /// </summary>
        private static List<Zeitabschnitt> OhneErsteMinuten(List<Zeitabschnitt> abschnitte, int minuten)
        {
            List<Zeitabschnitt> rest = new List<Zeitabschnitt>();
            double bleibt = minuten;

            foreach (Zeitabschnitt abschnitt in abschnitte.OrderBy(a => a.Beginn))
            {
                // Once the minutes are used up, the remaining blocks pass unchanged.
                if (bleibt <= 0) { rest.Add(abschnitt); continue; }
                double dauer = abschnitt.Dauer.TotalMinutes;
                // A block that fits completely is dropped.
                if (dauer <= bleibt) { bleibt -= dauer; continue; }
                // Example: blocks 17–18 and 19–20 with 90 minutes: the first is dropped, and the
                // second starts at 19:30.
                rest.Add(new Zeitabschnitt(abschnitt.Beginn.AddMinutes(bleibt), abschnitt.Ende));
                bleibt = 0;
            }

            return rest;
        }

        /// <summary>
        /// Teile eines Abschnitts, die außerhalb des Rahmens liegen. Ohne Rahmen oder ohne
        /// Überschneidung ist das der ganze Abschnitt.
        /// </summary>
        private static IEnumerable<Zeitabschnitt> AusserhalbDes(Zeitabschnitt abschnitt, Zeitabschnitt rahmen)
        {
            // Whether there is an overlap is decided by Schnitt; null is treated as none.
            if (rahmen == null || abschnitt.Schnitt(rahmen) == null) { yield return abschnitt; yield break; }
            // The part before the frame.
            if (abschnitt.Beginn < rahmen.Beginn) yield return new Zeitabschnitt(abschnitt.Beginn, rahmen.Beginn);
            // The part after the frame; a block can yield both parts.
            if (abschnitt.Ende > rahmen.Ende) yield return new Zeitabschnitt(rahmen.Ende, abschnitt.Ende);
        }

        /// <summary>
        /// Stuft die Überstunden des Tages nach der Mehrarbeit ein: Minuten in Sonntags-, Feiertags- oder
        /// Nachtarbeit nach § 68 Abs 1 EStG, alle anderen nach Abs 2, je mit 50 % oder erhöht mit 100 %.
        /// Abs-2-Minuten sind begünstigt, solange der Monat die Grenze noch nicht erreicht hat.
        /// </summary>
        private static void Einstufen(Zuschlagstag eintrag, List<Zeitabschnitt> ueber, List<Zeitabschnitt> kvZeiten,
            Kollektivvertrag kvTag, int mehrarbeitMinuten, int grenzeMinuten, ref int gezaehlt)
        {
            // Minutes by Absatz 1 / Absatz 2 / begünstigt, each split into 50 % [0] and 100 % [1].
            int[] absatz1 = new int[2], absatz2 = new int[2], beguenstigt = new int[2];
            // Overtime minutes of this day already counted before the current minute; Erhoeht uses
            // it for the overtime-number threshold.
            int vorher = 0;
            foreach (Zeitabschnitt abschnitt in ueber.OrderBy(a => a.Beginn))
            {
                // Counts minute by minute, so the cost grows with the overtime minutes.
                for (DateTime minute = abschnitt.Beginn; minute < abschnitt.Ende; minute = minute.AddMinutes(1), vorher++)
                {
                    int satz = Erhoeht(minute, vorher, kvTag) ? 1 : 0;
                    // Minutes in Sunday, holiday or night time go to Absatz 1 and do not count
                    // toward the monthly limit.
                    if (kvZeiten.Any(k => k.Beginn <= minute && minute < k.Ende))
                    {
                        absatz1[satz]++;
                        continue;
                    }
                    absatz2[satz]++;
                    // The counter runs across the month, so earlier days use up the limit first.
                    if (gezaehlt < grenzeMinuten)
                    {
                        beguenstigt[satz]++;
                        gezaehlt++;
                    }
                }
            }
            // Capped at the day's overtime, because the minutes counted here exclude Mehrarbeit
            // but can deviate from the rounded hours.
            eintrag.UeberstundenAbsatz1 = Math.Min(eintrag.Ueberstunden, Math.Round((absatz1[0] + absatz1[1]) / 60m, 2));
            // Absatz 2 is the rest, so both together are exactly the day's Überstunden.
            eintrag.UeberstundenAbsatz2 = eintrag.Ueberstunden - eintrag.UeberstundenAbsatz1;
            // The rate columns are the uncapped minute counts, rounded to two places.
            eintrag.Absatz1Mit50 = Math.Round(absatz1[0] / 60m, 2);
            eintrag.Absatz1Mit100 = Math.Round(absatz1[1] / 60m, 2);
            eintrag.Absatz2Mit50 = Math.Round(absatz2[0] / 60m, 2);
            eintrag.Absatz2Mit100 = Math.Round(absatz2[1] / 60m, 2);
            eintrag.BeguenstigtMit50 = Math.Round(beguenstigt[0] / 60m, 2);
            eintrag.BeguenstigtMit100 = Math.Round(beguenstigt[1] / 60m, 2);
        }

        /// <summary>
        /// Erhöhter Satz am Sonntag und Feiertag, im Zeitfenster des Kollektivvertrags, am 24.
        /// und 31. Dezember sowie ab der im Kollektivvertrag genannten Überstunde und Uhrzeit.
        /// </summary>
        private static bool Erhoeht(DateTime minute, int vorher, Kollektivvertrag kv)
        {
            DateTime datum = minute.Date;
            // Time of day for the KV window: a window from 20:00 to 06:00 has Von greater than
            // Bis, so it matches 21:00 and 05:00 but not 12:00.
            TimeSpan uhr = minute.TimeOfDay;
            // Every Sunday or holiday minute has the higher rate.
            if (datum.DayOfWeek == DayOfWeek.Sunday || Feiertage.IstFeiertag(datum)) return true;

            // Zeitfenster des Kollektivvertrags, auch über Mitternacht.
            if (kv.HundertVon > kv.HundertBis ? (uhr >= kv.HundertVon || uhr < kv.HundertBis) : (uhr >= kv.HundertVon && uhr < kv.HundertBis)) return true;

            // Der 24. und 31. Dezember.
            if (kv.HundertAm24Und31 && datum.Month == 12 && (datum.Day == 24 || datum.Day == 31)) return true;

            // Example: with HundertAbUeberstunde 3, a minute qualifies from the 121st overtime
            // minute of the day, and only from HundertAbUhrzeit onward.
            return kv.HundertAbUeberstunde > 0 && vorher >= (kv.HundertAbUeberstunde - 1) * 60 && uhr >= kv.HundertAbUhrzeit;
        }

        /// <summary>
        /// Keeps those pieces of the day, after cutting at midnight, that match the condition.
        /// </summary>
        private static List<Zeitabschnitt> Schnitt(List<Zeitabschnitt> abschnitte, Func<Zeitabschnitt, bool> gilt)
        {
            List<Zeitabschnitt> ergebnis = new List<Zeitabschnitt>();
            foreach (Zeitabschnitt a in abschnitte)
                foreach (Zeitabschnitt teil in NachTagenZerlegen(a))
                    if (gilt(teil)) ergebnis.Add(teil);
            return ergebnis;
        }

        /// <summary>
        /// Zerlegt einen Zeitabschnitt an den Tagesgrenzen, damit Sonntag und Feiertag
        /// tageweise beurteilt werden.
        /// </summary>
        private static IEnumerable<Zeitabschnitt> NachTagenZerlegen(Zeitabschnitt abschnitt)
        {
            DateTime beginn = abschnitt.Beginn;
            while (beginn < abschnitt.Ende)
            {
                // The next midnight after the current start.
                DateTime naechster = beginn.Date.AddDays(1);
                DateTime ende = naechster < abschnitt.Ende ? naechster : abschnitt.Ende;
                // Example: 22:00 Saturday to 02:00 Sunday gives 22:00–00:00 and 00:00–02:00.
                yield return new Zeitabschnitt(beginn, ende);
                beginn = ende;
            }
        }

        /// <summary>
        /// Nachtarbeit zwischen 19:00 und 07:00 Uhr. Die Mindestdauer gilt für den Nachtanteil
        /// eines ganzen Einsatzes samt Pausen; gezählt werden die gearbeiteten Abschnitte darin.
        /// </summary>
        private static List<Zeitabschnitt> Nachtbloecke(List<Zeitabschnitt> einsaetze, List<Zeitabschnitt> abschnitte)
        {
            // The minimum is checked against each night window of a whole deployment; then only
            // the worked parts inside it are counted.
            List<Zeitabschnitt> ergebnis = new List<Zeitabschnitt>();
            foreach (Zeitabschnitt einsatz in einsaetze)
            {
                foreach (Zeitabschnitt fenster in NachtAnteile(einsatz))
                {
                    // Example: deployment 17–21 gives 2 h of night and is dropped. Deployment
                    // 18–23 with a break 20–20:30 gives 4 h, so 19–20 and 20:30–23 count.
                    if (fenster.Dauer < NachtMindestdauer) continue;
                    foreach (Zeitabschnitt abschnitt in abschnitte)
                    {
                        Zeitabschnitt anteil = abschnitt.Schnitt(fenster);
                        if (anteil != null) ergebnis.Add(anteil);
                    }
                }
            }
            return Vereinige(ergebnis);
        }

        private static IEnumerable<Zeitabschnitt> NachtAnteile(Zeitabschnitt abschnitt)
        {
            // Fenster 19:00 – 07:00 mit dem Abschnitt schneiden.
            return Fensteranteile(abschnitt, NachtVon, NachtBis);
        }

        private static List<Zeitabschnitt> NachtKvAnteile(List<Zeitabschnitt> abschnitte, Kollektivvertrag kv)
        {
            List<Zeitabschnitt> ergebnis = new List<Zeitabschnitt>();
            // Uses the contract's Nachtzulage times, not the class fields.
            foreach (Zeitabschnitt abschnitt in abschnitte) ergebnis.AddRange(Fensteranteile(abschnitt, kv.NachtzulageVon, kv.NachtzulageBis));
            return Vereinige(ergebnis);
        }

        private static List<Zeitabschnitt> Fensteranteile(Zeitabschnitt abschnitt, TimeSpan von, TimeSpan bis)
        {
            List<Zeitabschnitt> ergebnis = new List<Zeitabschnitt>();
            // Starts one day earlier so that a window opened the previous evening covers
            // early-morning work. Example: 05–09 gives 05–07.
            for (DateTime tag = abschnitt.Beginn.Date.AddDays(-1); tag <= abschnitt.Ende.Date; tag = tag.AddDays(1))
            {
                // The window runs from von on one day to bis on the following day.
                Zeitabschnitt fenster = new Zeitabschnitt(tag + von, tag.AddDays(1) + bis);
                Zeitabschnitt anteil = abschnitt.Schnitt(fenster);
                if (anteil != null) ergebnis.Add(anteil);
            }
            return Vereinige(ergebnis);
        }

        private static List<Zeitabschnitt> Vereinige(List<Zeitabschnitt> abschnitte)
        {
            List<Zeitabschnitt> ergebnis = new List<Zeitabschnitt>();
            foreach (Zeitabschnitt a in abschnitte.OrderBy(a => a.Beginn))
            {
                Zeitabschnitt letzter = ergebnis.LastOrDefault();
                // Touching intervals merge too: 08–10, 10–12 and 13–14 give 08–12 and 13–14.
                if (letzter != null && a.Beginn <= letzter.Ende)
                    ergebnis[ergebnis.Count - 1] = new Zeitabschnitt(letzter.Beginn, a.Ende > letzter.Ende ? a.Ende : letzter.Ende);
                else
                    ergebnis.Add(a);
            }
            return ergebnis;
        }

        private static DateTime Arbeitsende(Zeitzeile zeile)
        {
            DateTime beginn = zeile.Datum.Date.Add(zeile.Von.Value);
            DateTime ende = zeile.Datum.Date.Add(zeile.Bis.Value);
            // An end at or before the start is on the next day; 22:00–06:00 ends at 06:00 the day
            // after, and equal times count as 24 h.
            return ende <= beginn ? ende.AddDays(1) : ende;
        }

        private static decimal Stunden(IEnumerable<Zeitabschnitt> abschnitte)
        {
            // Sums the interval hours as they are, without merging, and rounds to two places.
            return Math.Round((decimal)abschnitte.Sum(a => a.Dauer.TotalHours), 2);
        }
    }
}
