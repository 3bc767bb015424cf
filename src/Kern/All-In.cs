using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalraRio.Kern
{
   // Die Deckung der Überstunden eines Monats: ob das All-In-Gehalt über der kollektivvertraglichen
   // Mindestentlohnung reicht, um die Überstunden samt Zuschlägen abzugelten.
   public class AllInDeckung
   {
      /// <summary>
      /// Pruefe always sets this to the first of the month. AllInZeitraum compares months with ==,
      /// so any other day would never match.
      /// </summary>
      public System.DateTime Monat { get; set; }
      public Deckungszeitraum Zeitraum { get; set; }

      // Der Zeitraum, zu dem der Monat gehört ("Kalenderjahr 2025", "1. Quartal 2025"),
      // bei der monatlichen Deckung ohne Bedeutung.
      public AllInZeitraum Gesamt { get; set; }

      // Das Arbeitszeitmodell, das für den Monat als Vereinbarung und Aufzeichnung hinterlegt war.
      public Arbeitszeitmodell Modell { get; set; }

      // Das monatliche All-In-Gehalt
      public decimal AllInGehalt { get; set; }

      // Die kollektivvertragliche Mindestentlohnung im Monat ...
      public decimal KvMindestgehalt { get; set; }
      /// <summary>
      /// Written as "Gruppe, Stufe". It stays empty when there is no group, even if a Stufe is set.
      /// </summary>
      public string Einstufung { get; set; }

      // ... und woher sie stammt: aus der Gehaltstabelle am Monatsersten
      // oder von Hand eingetragen.
      public string HerkunftMindestgehalt { get; set; }

      // Was vom All-In-Gehalt nach Abzug der Mindestentlohnung übrig bleibt -
      // der Betrag, mit dem Überstunden gedeckt werden können (auf Cent gerundet).
      public decimal Ueberzahlung => System.Math.Round(AllInGehalt - KvMindestgehalt, 2, System.MidpointRounding.AwayFromZero);

      // Der Teiler für den Stundensatz.
      public decimal Ueberstundenteiler { get; set; }

      // Der Teiler für das Mehrarbeitsentgelt.
      public decimal Mehrarbeitsteiler { get; set; }

      // Die kollektivvertraglichen Zuschläge in Prozent: der Grundzuschlag ...
      public decimal Grundzuschlag { get; set; }

      // ... und der erhöhte Zuschlag.
      public decimal ErhoehterZuschlag { get; set; }

      // Die Überstunden mit 50 % (Absatz 1 und 2) ...
      public decimal StundenGrund { get; set; }

      // ... und die mit 100 % (Absatz 1 und 2).
      public decimal StundenErhoeht { get; set; }

      // Die Stunden Mehrarbeit im Monat.
      public decimal StundenMehrarbeit { get; set; }

      // Der Dienstgeber hat erklärt, dass das All-In-Gehalt auch diese Leistungen deckt;
      // dann zählen sie zu dem Wert, den die Überzahlung decken muss.
      public bool DecktMehrarbeit { get; set; }
      public bool DecktNachtzulage { get; set; }
      public bool DecktSonnFeiertag { get; set; }

      // Die Stunden mit kollektivvertraglicher Nachtzulage und der Betrag je Stunde.
      public decimal NachtzulageStunden { get; set; }
      public decimal NachtzulageBetrag { get; set; }

      // Die Sonn- und Feiertagsstunden, die keine Überstunden sind, und ihre Zuschläge in Prozent.
      public decimal SonntagStunden { get; set; }
      public decimal FeiertagStunden { get; set; }
      public decimal SonntagZuschlag { get; set; }
      public decimal FeiertagZuschlag { get; set; }

      // Die Bewegung des Gleitzeitsaldos im Monat (nur bei Gleitzeit).
      public decimal GleitzeitBewegung { get; set; }

      // Die Gleitzeitstunden, die wie Überstunden zu decken sind.
      public decimal StundenGleitzeitUeberhang { get; set; }

      // Der Gleitzeitsaldo am Monatsende; keine Angabe, wenn er nicht bekannt ist.
      public decimal? GleitzeitStand { get; set; }

      // Alle Überstunden des Monats und die steuerlich begünstigten mit 50 % bzw. 100 %.
      public decimal UeberstundenGesamt { get; set; }
      public decimal BeguenstigtMit50 { get; set; }
      public decimal BeguenstigtMit100 { get; set; }

      // Die Zahl der im Monat steuerlich begünstigten Überstunden.
      public int BeguenstigteUeberstunden { get; set; }

      // Die Überstunden nach Absatz 1 mit 50 % bzw. 100 %.
      public decimal Absatz1Mit50 { get; set; }
      public decimal Absatz1Mit100 { get; set; }

      // Der Stundensatz: die Mindestentlohnung durch den Überstundenteiler, auf vier Stellen gerundet.
      public decimal Stundensatz
      {
         get
         {
            // A zero divisor gives a rate of 0 instead of a division error, so every derived value
            // becomes 0. Example: 2,800.00 / 167 = 16.7665.
            return Ueberstundenteiler > 0m ? System.Math.Round(KvMindestgehalt / Ueberstundenteiler, 4, System.MidpointRounding.AwayFromZero) : 0m;
         }
      }

      // Was eine Überstunde kostet: der Stundensatz samt Grundzuschlag.
      public decimal WertEinerUeberstunde
      {
         // Example: 16.7665 at 50 % gives 16.7665 × 1.5 = 25.14975, rounded to 25.1498.
         get { return System.Math.Round(Stundensatz * (1 + Grundzuschlag / 100m), 4, System.MidpointRounding.AwayFromZero); }
      }

      // Was die Überstunden kosten, die er deckt: die mit dem Grundsatz bezahlten mit dem Grundzuschlag,
      // die erhöhten mit dem erhöhten Zuschlag.
      public decimal WertGrund
      {
         // Rounding happens only after the full product. Example: 10 h × 16.7665 × 1.5 = 251.4975,
         // rounded to 251.50.
         get { return System.Math.Round(StundenGrund * Stundensatz * (1 + Grundzuschlag / 100m), 2, System.MidpointRounding.AwayFromZero); }
      }
      public decimal WertErhoeht
      {
         get { return System.Math.Round(StundenErhoeht * Stundensatz * (1 + ErhoehterZuschlag / 100m), 2, System.MidpointRounding.AwayFromZero); }
      }

      // Der Monatsbetrag für die Mehrarbeit: die Stunden zur Mindestentlohnung durch den Mehrarbeitsteiler.
      public decimal WertMehrarbeit
      {
         // This uses the minimum pay with its own divisor, not the rounded Stundensatz, and adds
         // no premium. Example: 8 h × 2,800 / 173 = 129.48.
         get { return Mehrarbeitsteiler > 0m ? System.Math.Round(StundenMehrarbeit * KvMindestgehalt / Mehrarbeitsteiler, 2, System.MidpointRounding.AwayFromZero) : 0m; }
      }

      // Die Nachtzulage: Stunden mal Betrag je Stunde.
      public decimal WertNachtzulage
      {
         get { return System.Math.Round(NachtzulageStunden * NachtzulageBetrag, 2, System.MidpointRounding.AwayFromZero); }
      }

      // Die Sonn- und Feiertagszuschläge auf den Stundensatz.
      public decimal WertSonnFeiertag
      {
         // Only the premium share is valued here, not the hourly base.
         get { return System.Math.Round((SonntagStunden * Stundensatz * SonntagZuschlag / 100m) + (FeiertagStunden * Stundensatz * FeiertagZuschlag / 100m), 2, System.MidpointRounding.AwayFromZero); }
      }

      // Der Gleitzeitüberhang wird wie Überstunden mit dem Grundzuschlag bewertet.
      public decimal WertGleitzeitUeberhang
      {
         get { return System.Math.Round(StundenGleitzeitUeberhang * WertEinerUeberstunde, 2, System.MidpointRounding.AwayFromZero); }
      }

      // Mehrarbeit, Nacht- und Sonn-/Feiertagszuschlag zählen nur mit, wenn der Dienstgeber
      // ihre Deckung erklärt hat.
      public decimal WertGesamt
      {
         // Every part is already rounded to cents, so the total is a plain sum of cent amounts.
         get { return WertGrund + WertErhoeht + WertGleitzeitUeberhang + (DecktMehrarbeit ? WertMehrarbeit : 0m) + (DecktNachtzulage ? WertNachtzulage : 0m) + (DecktSonnFeiertag ? WertSonnFeiertag : 0m); }
      }

      // Was bleibt: positiv, wenn der All-In-Überschuss deckt, negativ, wenn er nicht reicht.
      public decimal Deckung => System.Math.Round(Ueberzahlung - WertGesamt, 2, System.MidpointRounding.AwayFromZero);

      // Die steuerfreien Zuschläge: nach Absatz 2 höchstens 50 % auf die begünstigten Überstunden bis zum
      // Monatshöchstbetrag, nach Absatz 1 samt Nacht- und Sonn-/Feiertagszuschlägen bis 400.
      public decimal SteuerfreiAbsatz2
      {
         get
         {
            // Each premium counts at no more than 50 %, even when the raised premium is 100 %.
            // Example: 5 h × 16.7665 × 0.5 = 41.92.
            var an50Grund = System.Math.Min(Grundzuschlag, 50m) / 100m;
            var an50Erhoeht = System.Math.Min(ErhoehterZuschlag, 50m) / 100m;
            // The monthly maximum comes from Zuschlagszeiten for this month.
            return System.Math.Round(System.Math.Min(BeguenstigtMit50 * Stundensatz * an50Grund + BeguenstigtMit100 * Stundensatz * an50Erhoeht, Zuschlagszeiten.Absatz2HoechstbetragIm(Monat)), 2, MidpointRounding.AwayFromZero);
         }
      }
      public decimal SteuerfreiAbsatz1
      {
         get
         {
            // Capped at 400 per month, however many hours there are.
            return System.Math.Round(System.Math.Min(Absatz1Mit50 * Stundensatz * Grundzuschlag / 100m + Absatz1Mit100 * Stundensatz * ErhoehterZuschlag / 100m + WertNachtzulage + WertSonnFeiertag, Zuschlagszeiten.Absatz1Hoechstbetrag), 2, MidpointRounding.AwayFromZero);
         }
      }

      // Liegen All-In-Gehalt, Mindestentlohnung und Überstundenteiler vor?
      public bool Vollstaendig => AllInGehalt > 0m && KvMindestgehalt > 0m && Ueberstundenteiler > 0m;

      // Hinweise zur Gleitzeit.
      public List<string> GleitzeitHinweise { get; set; } = new List<string>();

      // Prüft die Deckung eines Monats. Ohne Modell, ohne All-In-Vereinbarung oder ohne Zeiten
      // bleibt die Prüfung aus.
      public static AllInDeckung Pruefe(Arbeitszeitmodell modell, Zuschlagszeiten zeiten, System.DateTime monat)
      {
         // Callers get null rather than an empty result. Zusammenstellen skips null entries.
         if (modell is null || !modell.AllIn || zeiten is null)
            return null;
         // Without a collective agreement on the model, the metal-trade agreement supplies the
         // divisors and premiums.
         var kv = modell.Kollektivvertrag ?? Kollektivvertrag.Metallgewerbe();
         var modellMonat = new System.DateTime(monat.Year, monat.Month, 1);
         // This is 0 when neither the table nor a hand-entered value exists, and then Vollstaendig
         // is false.
         var mindest = modell.Mindestgehalt(modellMonat, out var herkunft);
         decimal sonn = 0m, feiertag = 0m;
         foreach (var tag in zeiten.Tage)
         {
            // A holiday is checked before Sunday, so a holiday on a Sunday counts only as a
            // holiday. The day's overtime is subtracted so those hours are not valued twice, and
            // Max keeps the result from going below zero. Example: 8 Sunday hours with 3 overtime
            // hours count as 5.
            if (tag.Feiertag > 0m)
               feiertag += System.Math.Max(0m, tag.Feiertag - tag.Ueberstunden);
            else if (tag.Sonntag > 0m)
               sonn += System.Math.Max(0m, tag.Sonntag - tag.Ueberstunden);
         }
         return new AllInDeckung
         {
            Monat = modellMonat,
            Zeitraum = modell.DeckungZeitraum,
            Modell = modell,
            AllInGehalt = modell.AllInGehalt,
            KvMindestgehalt = mindest,
            HerkunftMindestgehalt = herkunft,
            Einstufung = string.IsNullOrWhiteSpace(modell.Gruppe) ? string.Empty : modell.Gruppe.Trim() + (string.IsNullOrWhiteSpace(modell.Stufe) ? string.Empty : ", " + modell.Stufe.Trim()),
            Ueberstundenteiler = kv.Ueberstundenteiler,
            Mehrarbeitsteiler = kv.Mehrarbeitsteiler,
            Grundzuschlag = kv.Grundzuschlag,
            ErhoehterZuschlag = kv.NachtZuschlag,
            StundenGrund = zeiten.Absatz1Mit50 + zeiten.Absatz2Mit50,
            StundenErhoeht = zeiten.Absatz1Mit100 + zeiten.Absatz2Mit100,
            StundenMehrarbeit = zeiten.Mehrarbeit,
            DecktMehrarbeit = modell.DecktMehrarbeit,
            DecktNachtzulage = modell.DecktNachtzulage,
            DecktSonnFeiertag = modell.DecktSonnFeiertag,
            NachtzulageStunden = zeiten.NachtKollektivvertrag,
            NachtzulageBetrag = kv.NachtzulageBetrag,
            SonntagStunden = System.Math.Round(sonn, 2, System.MidpointRounding.AwayFromZero),
            FeiertagStunden = System.Math.Round(feiertag, 2, System.MidpointRounding.AwayFromZero),
            SonntagZuschlag = kv.SonntagZuschlag,
            FeiertagZuschlag = kv.FeiertagZuschlag,
            GleitzeitBewegung = modell.MitGleitzeit ? zeiten.GleitzeitSaldo : 0m,
            UeberstundenGesamt = zeiten.Ueberstunden,
            BeguenstigtMit50 = zeiten.BeguenstigtMit50,
            BeguenstigtMit100 = zeiten.BeguenstigtMit100,
            BeguenstigteUeberstunden = Zuschlagszeiten.BeguenstigteUeberstundenIm(modellMonat),
            Absatz1Mit50 = zeiten.Absatz1Mit50,
            Absatz1Mit100 = zeiten.Absatz1Mit100,
         };
      }
   }

   // Die Deckung der Überstunden eines Quartals oder Kalenderjahres aus den Monatswerten.
   public class AllInZeitraum
   {
      public Deckungszeitraum Art { get; set; }
      public System.DateTime Von { get; set; }
      public System.DateTime Bis { get; set; }
      /// <summary>
      /// Filled by Zusammenstellen with at most one entry per month.
      /// </summary>
      public List<AllInDeckung> Monate { get; private set; }

      public AllInZeitraum()
      {
         Monate = new List<AllInDeckung>();
      }

      // Die Summen über die Monate des Zeitraums.
      public decimal Ueberzahlung => Monate.Sum(m => m.Ueberzahlung);
      public decimal WertGesamt => Monate.Sum(m => m.WertGesamt);
      public decimal Deckung => System.Math.Round(Ueberzahlung - WertGesamt, 2, System.MidpointRounding.AwayFromZero);
      /// <summary>
      /// Converts each month's surplus into hours at that month's overtime value. Months with a
      /// value of 0 are skipped. Example: 500.00 / 25.1498 = 19.88 h.
      /// </summary>
      public decimal UeberstundenGedeckt => System.Math.Round(Monate.Where(m => m.WertEinerUeberstunde > 0m).Sum(m => m.Ueberzahlung / m.WertEinerUeberstunde), 2, System.MidpointRounding.AwayFromZero);
      public decimal UeberstundenVerbraucht => System.Math.Round(Monate.Where(m => m.WertEinerUeberstunde > 0m).Sum(m => m.WertGesamt / m.WertEinerUeberstunde), 2, System.MidpointRounding.AwayFromZero);
      /// <summary>
      /// The difference of two totals that are each rounded to two places.
      /// </summary>
      public decimal UeberstundenFrei => System.Math.Round(UeberstundenGedeckt - UeberstundenVerbraucht, 2, System.MidpointRounding.AwayFromZero);

      // Der erste Monat, ab dem die fortlaufend aufsummierte Deckung negativ wird.
      public Nullable<DateTime> KipptAb
      {
         get
         {
            decimal gesamt = 0m;
            // Sorted by month so the running sum follows the calendar. A later surplus cannot hide
            // the first month in which the sum went negative.
            foreach (var m in Monate.OrderBy(x => x.Monat))
            {
               gesamt += m.Deckung;
               if (gesamt < 0m)
                  return m.Monat;
            }
            return null;
         }
      }

      /// <summary>
      /// The shortfall as a positive amount, or 0 when the period is covered.
      /// </summary>
      public decimal Fehlbetrag => Deckung < 0m ? -Deckung : 0m;

      // Die Monate des Zeitraums, für die keine Deckung vorliegt - damit nicht still ein Monat fehlt.
      public List<DateTime> FehlendeMonate
      {
         get
         {
            var fehlen = new List<DateTime>();
            // Both bounds are included, so a quarter yields three months. This only works if Von,
            // Bis and every Monat are the first of a month.
            for (var monat = Von; monat <= Bis; monat = monat.AddMonths(1))
               if (!Monate.Any(m => m.Monat == monat))
                  fehlen.Add(monat);
            return fehlen;
         }
      }

      public string Bezeichnung
      {
         get
         {
            switch (Art)
            {
               case Deckungszeitraum.Quartal:
                  // Example: Von in August gives (8 - 1) / 3 + 1 = 3.
                  return ((Von.Month - 1) / 3 + 1) + ". Quartal " + Von.Year;
               case Deckungszeitraum.Kalenderjahr:
                  return "Kalenderjahr " + Von.Year;
               default:
                  return Von.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            }
         }
      }

      // Der Deckungszeitraum, in dem der angegebene Monat liegt.
      public static void Grenzen(Deckungszeitraum art, System.DateTime monat, out System.DateTime von, out System.DateTime bis)
      {
         var m = new System.DateTime(monat.Year, monat.Month, 1);
         switch (art)
         {
            case Deckungszeitraum.Quartal:
               // Example: May gives (5 - 1) / 3 × 3 + 1 = 4, so the period runs from April 1 to
               // June 1.
               von = new System.DateTime(m.Year, (m.Month - 1) / 3 * 3 + 1, 1);
               bis = von.AddMonths(2);
               break;
            case Deckungszeitraum.Kalenderjahr:
               von = new System.DateTime(m.Year, 1, 1);
               // Bis is December 1, not December 31, to match the month-first values in Monat.
               bis = new System.DateTime(m.Year, 12, 1);
               break;
            default:
               von = m;
               bis = m;
               break;
         }
      }

      // Ordnet je Mitarbeiter jeder Monatsdeckung ihren Gesamtzeitraum mit allen Monaten zu,
      // die in ihn fallen.
      public static void Zusammenstellen(System.Collections.Generic.IEnumerable<System.Linq.IGrouping<object, AllInDeckung>> jeMitarbeiter)
      {
         foreach (var gruppe in jeMitarbeiter)
         {
            // Drops null entries and those with an unset Monat. For a duplicated month, only the
            // first entry is kept.
            var monate = gruppe.Where(d => d != null && d.Monat != System.DateTime.MinValue).GroupBy(d => d.Monat).Select(g => g.First()).OrderBy(d => d.Monat).ToList();
            // Every entry, including duplicates, gets a Gesamt, but its months come from the
            // de-duplicated list.
            foreach (var d in gruppe.Where(d => d != null))
            {
               // Bei monatlicher Deckung gibt es keinen Gesamtzeitraum.
               if (d.Zeitraum == Deckungszeitraum.Monat)
               {
                  d.Gesamt = null;
                  continue;
               }
               Grenzen(d.Zeitraum, d.Monat, out var von, out var bis);
               // Each month gets its own instance, even when several months share the same period.
               var gesamt = new AllInZeitraum { Art = d.Zeitraum, Von = von, Bis = bis };
               gesamt.Monate.AddRange(monate.Where(x => x.Monat >= von && x.Monat <= bis));
               d.Gesamt = gesamt;
            }
         }
      }
   }
}
