/*
 * Builds the text sections printed with the output, each a heading with its paragraphs, in print
 * order. Three fixed sections on weekly rest and replacement rest are always added, then an
 * optional section on daily rest and an optional section on tax-free surcharges, chosen by two
 * flags. A collective agreement object supplies the titles, section references, hours, percentages
 * and time windows that are formatted into the optional sections. Each call builds a new list.
 */
using System.Collections.Generic;

namespace TalraRio.Kern
{
    /// <summary>
    /// Die Gesetzestexte und Erläuterungen, die mit dem Ausdruck gedruckt werden,
    /// also § 6 Abs 1 ARG, wahlweise § 12 AZG und § 68 EStG.
    /// </summary>
    public static class Rechtsgrundlage
    {
        /// <summary>
        /// A heading with its paragraphs; the setters are private, so the values are fixed by the
        /// constructor.
        /// </summary>
        public class Abschnitt
        {
            public string Ueberschrift { get; private set; }

            public string[] Absaetze { get; private set; }

            /// <summary>
            /// The array is stored as passed, so later changes the caller makes to it show up in
            /// the section.
            /// </summary>
            public Abschnitt(string ueberschrift, string[] absaetze)
            {
                Ueberschrift = ueberschrift;
                Absaetze = absaetze;
            }
        }

        /// <summary>
        /// The result always has three, four or five sections. With mitTagesruhe true and
        /// mitZuschlag false it has four: the three fixed ones, then daily rest. With both flags
        /// true, the surcharge section comes last as the fifth.
        /// </summary>
        public static List<Abschnitt> FuerAusdruck(bool mitTagesruhe, bool mitZuschlag = false, Kollektivvertrag kv = null)
        {
            List<Abschnitt> ergebnis = new List<Abschnitt>();
            // A null agreement falls back to Metallgewerbe. This happens even when neither flag is
            // set and no section reads it.
            kv = kv ?? Kollektivvertrag.Metallgewerbe();
            // Numbers are formatted with the current culture. Under a German culture, 8.5 hours
            // with the format 0.# prints as "8,5", and 8 prints as "8".
            System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.CurrentCulture;

            // These three sections do not depend on the flags or on the agreement; their texts are
            // fixed.
            ergebnis.Add(new Abschnitt(
                "Was das Gesetz sagt",
                new string[]
                {
                    "§ 6 Abs 1 Arbeitsruhegesetz: „Der Arbeitnehmer, der während seiner wöchentlichen Ruhezeit (§ 2 Abs. 1 Z 3) beschäftigt wird, hat in der folgenden Arbeitswoche Anspruch auf Ersatzruhe, die auf seine Wochenarbeitszeit anzurechnen ist. Die Ersatzruhe ist im Ausmaß der während der wöchentlichen Ruhezeit geleisteten Arbeit zu gewähren, die innerhalb von 36 Stunden vor dem Arbeitsbeginn in der nächsten Arbeitswoche erbracht wurde.“",
                    "Die wöchentliche Ruhezeit ist nach § 2 Abs 1 Z 1 bis 3 ARG eine ununterbrochene Ruhezeit von 36 Stunden: die Wochenendruhe, in die der Sonntag fällt, oder die Wochenruhe, wenn nach der Arbeitszeiteinteilung am Wochenende gearbeitet wird."
                }));

            ergebnis.Add(new Abschnitt(
                "Worauf die 36 Stunden zurückgerechnet werden",
                new string[]
                {
                    "Der Oberste Gerichtshof hat das am 18.12.2014 zu 9 ObA 123/14z festgehalten: „Die Arbeitswoche im Sinne dieser Bestimmung beginnt nicht am Montag um 0:00 Uhr, sondern mit der Wiederaufnahme der Arbeit nach Ende der vorgesehenen Wochenruhezeit.“",
                    "Maßgeblich ist dabei der vorgesehene, nicht der tatsächliche Arbeitsbeginn. Auf den tatsächlichen kommt es nach derselben Entscheidung nur an, wenn der Arbeitsbeginn generell verschoben wurde. Deshalb wird hier der Arbeitsbeginn aus der Wochenanfangszeile des Zeitnachweises genommen, auch wenn an diesem Tag Urlaub, Krankheit oder Gleitzeitausgleich eingetragen ist."
                }));

            ergebnis.Add(new Abschnitt(
                "Wie gerechnet wurde",
                new string[]
                {
                    "Für jede Arbeitswoche wird vom Arbeitsbeginn 36 Stunden zurückgerechnet. Nur Arbeit, die in diesen 36 Stunden liegt, ergibt Ersatzruhe. Arbeit in der Ruhezeit, die davor liegt, ergibt nach § 6 Abs 1 letzter Satz ARG keine.",
                    "Gezählt wird die reine Arbeitszeit ohne Pause. Fällt nur ein Teil eines Einsatzes in die 36 Stunden, wird auch nur dieser Teil gezählt, minutengenau.",
                    "Arbeit an einem gesetzlichen Feiertag ergibt keine Ersatzruhe. Dafür gebührt Feiertagsarbeitsentgelt nach § 9 ARG. Solche Tage sind unter den Hinweisen gesondert angeführt.",
                    "Die Ersatzruhe ist auf die Wochenarbeitszeit anzurechnen und im Ausmaß der geleisteten Arbeit zu gewähren (§ 6 Abs 1 ARG)."
                }));

            if (mitTagesruhe)
            {
                // The third paragraph depends on RuhezeitVerkuerzbarAuf. A value of 8 names a
                // reduction to "8 Std."; zero or a negative value gives the sentence saying that
                // eleven hours apply.
                ergebnis.Add(new Abschnitt(
                    "Tägliche Ruhezeit",
                    new string[]
                    {
                        "§ 12 Abs 1 Arbeitszeitgesetz: „Nach Beendigung der Tagesarbeitszeit ist den Arbeitnehmern eine ununterbrochene Ruhezeit von mindestens elf Stunden zu gewähren.“",
                        "Ein Kollektivvertrag kann diese Ruhezeit auf mindestens acht Stunden verkürzen. Eine solche Verkürzung ist nach § 12 Abs 2 AZG innerhalb der nächsten zehn Kalendertage durch Verlängerung einer anderen täglichen oder wöchentlichen Ruhezeit auszugleichen.",
                        kv.RuhezeitVerkuerzbarAuf > 0
                            ? string.Format(kultur, "Der {0} lässt eine Verkürzung auf {1:0.#} Std. zu.", kv.Titel, kv.RuhezeitVerkuerzbarAuf)
                            : string.Format(kultur, "Der {0} sieht keine Verkürzung vor, es gelten die elf Stunden.", kv.Titel)
                    }));
            }

            // The surcharge paragraphs use placeholders whose numbers do not follow their order in
            // the text, so check the argument list when editing a sentence.
            if (mitZuschlag)
            {
                // In the overtime sentence, {2} is the overtime section reference, {0} the
                // genitive title, and {1} adds " samt der Mehrarbeit" only when MehrarbeitProWoche
                // is above zero. In the Sunday sentence, {3} is the section, {1} the percentage,
                // and {2} a sentence chosen by FeiertagWieSonntag. The night sentence depends on
                // NachtzulageBetrag: above zero, it names ParagrafNachtzulage; otherwise the
                // window is shown only for information. Both print the window times with hh\:mm.
                ergebnis.Add(new Abschnitt(
                    "Zuschläge nach § 68 EStG",
                    new string[]
                    {
                        "§ 68 Abs 1 EStG 1988: Zuschläge für Sonntags-, Feiertags- und Nachtarbeit und die mit diesen Arbeiten zusammenhängenden Überstundenzuschläge sind zusammen mit den Schmutz-, Erschwernis- und Gefahrenzulagen bis 400 Euro monatlich steuerfrei.",
                        "§ 68 Abs 2 EStG 1988: Zusätzlich sind die Zuschläge für die ersten zehn Überstunden im Monat steuerfrei, höchstens im Ausmaß von 50 Prozent des Grundlohns und höchstens 120 Euro monatlich. Abweichend davon nach § 124b Z 440 EStG 1988: für Lohnzahlungszeiträume 2024 und 2025 die ersten 18 Überstunden bis 200 Euro, für 2026 die ersten 15 Überstunden bis 170 Euro.",
                        "Als Nachtarbeit gelten nach § 68 Abs 6 EStG zusammenhängende Arbeitszeiten von mindestens drei Stunden zwischen 19 und 7 Uhr. Ob ein Block lang genug ist, wird am Einsatz gemessen: eine Pause mitten im Einsatz unterbricht den Zusammenhang nicht. Gezählt wird danach nur die Arbeitszeit, die Pause selbst bleibt draußen.",
                        string.Format(kultur,
                            "Als Überstunde gilt nach § 68 Abs 4 EStG jede über die Normalarbeitszeit hinaus geleistete Arbeitsstunde. {2} des {0} regelt, wann eine Stunde Überstunde ist, und verlangt die Anordnung; maßgeblich ist die festgelegte tägliche Arbeitszeit{1}. Bei Gleitzeit läuft Mehrarbeit bis zur vereinbarten Tagesgrenze zuerst in das Gleitzeitkonto.",
                            kv.TitelGenitiv,
                            kv.MehrarbeitProWoche > 0 ? " samt der Mehrarbeit" : string.Empty,
                            kv.ParagrafUeberstunden),
                        string.Format(kultur,
                            "Der Sonntag liegt nie im Gleitzeitrahmen. Arbeit an einem Sonntag ist deshalb Arbeit außerhalb der vereinbarten Normalarbeitszeit und nach {3} des {0} mit {1:0.#} Prozent Zuschlag zu entlohnen. {2}",
                            kv.TitelGenitiv,
                            kv.SonntagZuschlag,
                            kv.FeiertagWieSonntag
                                ? string.Format(kultur, "Nach der Vereinbarung wird jede Stunde Arbeit an einem Feiertag wie Sonntagsarbeit mit {0:0.#} Prozent Zuschlag abgegolten, ohne Teilung an der Normalarbeitszeit des Wochentags.", kv.FeiertagZuschlag)
                                : "An einem Feiertag sind nur jene Stunden Überstunden, die über die für diesen Wochentag vereinbarte Normalarbeitszeit hinausgehen; für die Stunden davor gebührt das Feiertagsarbeitsentgelt nach § 9 ARG.",
                            kv.ParagrafUeberstunden),
                        kv.NachtzulageBetrag > 0
                            ? string.Format(kultur,
                                "Neben der steuerlichen Nachtarbeit gibt es die Nachtzulage nach {3} des {0} für jede Arbeitsstunde zwischen {1:hh\\:mm} und {2:hh\\:mm} Uhr. Die beiden Fenster sind deshalb getrennt ausgewiesen.",
                                kv.TitelGenitiv, kv.NachtzulageVon, kv.NachtzulageBis, kv.ParagrafNachtzulage)
                            : string.Format(kultur,
                                "Eine allgemeine Nachtzulage für die Normalarbeitszeit sieht die Vorlage des {0} nicht vor. Die Stunden zwischen {1:hh\\:mm} und {2:hh\\:mm} Uhr stehen nur zur Information da.",
                                kv.TitelGenitiv, kv.NachtzulageVon, kv.NachtzulageBis)
                    }));
            }

            return ergebnis;
        }
    }
}
