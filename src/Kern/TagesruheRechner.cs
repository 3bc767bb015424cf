using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern
{
    /// <summary>
    /// Eine Tagesruhe unter dem gesetzlichen Mindestmaß.
    /// </summary>
    public class Tagesruhe
    {
        public DateTime Beginn { get; set; }

        public DateTime Ende { get; set; }

        public decimal Stunden { get; set; }

        /// <summary>
        /// The shortfall is always measured against eleven hours, even when the agreement allows a
        /// shorter rest.
        /// </summary>
        public decimal Fehlend { get; set; }

        /// <summary>
        /// The day the rest ends plus ten calendar days, without a time of day.
        /// </summary>
        public DateTime AusgleichBis { get; set; }

        public string Text { get; set; }

        public Tagesruhe()
        {
            Text = string.Empty;
        }

        /// <summary>
        /// Der Tag, an dem die zu kurze Ruhe endet. Diesem Tag ist der
        /// Hinweis zugeordnet, auch wenn der Ausgleich erst im Folgemonat stehen muss.
        /// </summary>
        public DateTime Tag { get { return Ende.Date; } }

        public string TagText { get { return Ende.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture); } }
    }

    /// <summary>
    /// Prüft die Tagesruhe aus dem Zeitnachweis. Die tägliche Ruhezeit ist eine
    /// ununterbrochene Ruhezeit von mindestens elf Stunden nach § 12 Abs 1 AZG,
    /// die der Kollektivvertrag verkürzen kann.
    ///
    /// Gewertet wird der Abstand vom Ende eines Einsatzes bis zum Beginn
    /// des nächsten. Eine Verkürzung ist nach § 12 Abs 2 AZG innerhalb der nächsten
    /// zehn Kalendertage auszugleichen; das wird zum Hinweis vermerkt.
    /// </summary>
    public class TagesruheRechner
    {
        public static readonly TimeSpan Mindestruhe = TimeSpan.FromHours(11);

        /// <summary>
        /// Die Untergrenze, auf die ein Kollektivvertrag die Ruhezeit verkürzen kann.
        /// </summary>
        public static readonly TimeSpan Untergrenze = TimeSpan.FromHours(8);

        public const int AusgleichstageKalender = 10;

        /// <summary>
        /// Without a model, the notice names no agreement and treats the rest as not shortenable.
        /// </summary>
        public List<Tagesruhe> Pruefe(Monatsdaten daten)
        {
            return Pruefe(daten, null);
        }

        /// <summary>
        /// Der Kollektivvertrag am Tag, an dem die Ruhe endet, bestimmt den Text des Hinweises.
        /// </summary>
        public List<Tagesruhe> Pruefe(Monatsdaten daten, Func<DateTime, Arbeitszeitmodell> modellAm)
        {
            List<Tagesruhe> ergebnis = new List<Tagesruhe>();

            List<Zeitabschnitt> einsaetze = Einsaetze(daten);

            // Only gaps between consecutive merged deployments in this data are checked. A rest of
            // exactly eleven hours passes. Example: end 22:00, next start 06:00 gives Stunden 8.00
            // and Fehlend 3.00.
            for (int i = 0; i + 1 < einsaetze.Count; i++)
            {
                DateTime ende = einsaetze[i].Ende;
                DateTime beginn = einsaetze[i + 1].Beginn;
                TimeSpan ruhe = beginn - ende;
                if (ruhe >= Mindestruhe)
                {
                    continue;
                }

                Tagesruhe hinweis = new Tagesruhe()
                {
                    Beginn = ende,
                    Ende = beginn,
                    Stunden = Math.Round((decimal)ruhe.TotalHours, 2),
                    Fehlend = Math.Round((decimal)(Mindestruhe - ruhe).TotalHours, 2),
                    AusgleichBis = beginn.Date.AddDays(AusgleichstageKalender)
                };
                // modellAm is called with the date on which the rest ends and must return a model
                // for that date.
                Kollektivvertrag kvAmEnde = modellAm == null ? null : modellAm(beginn.Date).Kollektivvertrag;
                hinweis.Text = TextFuer(hinweis, kvAmEnde);
                ergebnis.Add(hinweis);
            }

            return ergebnis;
        }

        /// <summary>
        /// Die Arbeitszeiten der Arbeitstage, nach Beginn sortiert. Einsätze, die
        /// einander berühren oder überlappen, etwa über Mitternacht, werden zu einem
        /// durchgehenden Einsatz zusammengefasst.
        /// </summary>
        private static List<Zeitabschnitt> Einsaetze(Monatsdaten daten)
        {
            // Every working-day row needs both Von and Bis. Value throws otherwise.
            List<Zeitabschnitt> alle = (from z in daten.Zeilen
                                        where z.IstArbeitstag
                                        select new Zeitabschnitt(z.Datum.Date + z.Von.Value, Arbeitsende(z)))
                                       .OrderBy(a => a.Beginn)
                                       .ToList();

            List<Zeitabschnitt> zusammengefasst = new List<Zeitabschnitt>();
            foreach (Zeitabschnitt einsatz in alle)
            {
                Zeitabschnitt letzter = zusammengefasst.LastOrDefault();
                // Deployments that touch (start equals previous end) are also merged, so a gap of
                // zero is never reported. Of two overlapping deployments, the later end is kept.
                if (letzter != null && einsatz.Beginn <= letzter.Ende)
                {
                    zusammengefasst[zusammengefasst.Count - 1] = new Zeitabschnitt(
                        letzter.Beginn, einsatz.Ende > letzter.Ende ? einsatz.Ende : letzter.Ende);
                    continue;
                }
                zusammengefasst.Add(einsatz);
            }
            return zusammengefasst;
        }

        private static DateTime Arbeitsende(Zeitzeile zeile)
        {
            DateTime beginn = zeile.Datum.Date + zeile.Von.Value;
            DateTime ende = zeile.Datum.Date + zeile.Bis.Value;
            // An end at or before the start lies on the next day. Example: 22:00 to 06:00 ends at
            // 06:00 the next day. Equal times give 24 hours.
            return ende <= beginn ? ende.AddDays(1) : ende;
        }

        private static string TextFuer(Tagesruhe eintrag, Kollektivvertrag kv)
        {
            System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.CurrentCulture;
            string teil = string.Format(kultur,
                "{0:dddd, dd.MM.yyyy} {1:HH:mm} bis {2:dddd, dd.MM.yyyy} {3:HH:mm}: {4:0.00} Std. Ruhezeit. Nach § 12 Abs 1 AZG stehen elf Stunden zu, es fehlen {5:0.00} Std..",
                eintrag.Beginn, eintrag.Beginn, eintrag.Ende, eintrag.Ende, eintrag.Stunden, eintrag.Fehlend);

            string name = kv == null || string.IsNullOrEmpty(kv.Titel) ? "Der Kollektivvertrag" : "Der " + kv.Titel;
            decimal untergrenze = kv == null ? 0 : kv.RuhezeitVerkuerzbarAuf;

            // Without a permitted shortening, the deadline is still printed, but only as what
            // would have applied.
            if (untergrenze <= 0)
            {
                return teil + string.Format(
                    kultur,
                    " {0} sieht keine Verkürzung nach § 12 Abs 2 AZG vor. Die Ruhezeit war damit zu kurz. Ein Ausgleich wäre bis {1:dd.MM.yyyy} zu gewähren, wenn eine Verkürzung zulässig gewesen wäre.",
                    name, eintrag.AusgleichBis);
            }

            // A rest below the agreement's floor is unlawful, so no compensation deadline is
            // given.
            if (eintrag.Stunden < untergrenze)
            {
                return teil + string.Format(
                    kultur,
                    " {0} lässt eine Verkürzung auf {1:0.#} Std. zu, diese Ruhezeit lag darunter und war damit unzulässig (§ 12 Abs 2 AZG).",
                    name, untergrenze);
            }

            return teil + string.Format(
                kultur,
                " {0} lässt eine Verkürzung auf {1:0.#} Std. zu. Sie ist bis {2:dd.MM.yyyy} durch Verlängerung einer anderen täglichen oder wöchentlichen Ruhezeit auszugleichen (§ 12 Abs 2 AZG).",
                name, untergrenze, eintrag.AusgleichBis);
        }
    }
}
