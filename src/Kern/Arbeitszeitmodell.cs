using System;

namespace TalraRio.Kern
{
   /// <summary>
   /// Ein Arbeitszeitmodell: Vereinbarung, kollektivvertragliche Einstufung, ob das
   /// Gehalt All-In ist, und ab wann das Modell gilt.
   /// </summary>
   public class Arbeitszeitmodell
   {
      public Modellvorlage Vorlage { get; set; }
      /// <summary>
      /// While Vorlage is set, these getters read from it and setters write only the private field.
      /// That value takes effect again once Vorlage is null.
      /// </summary>
      private decimal _wochenstunden; public decimal Wochenstunden { get => Vorlage?.Wochenstunden ?? _wochenstunden; set => _wochenstunden = value; }
      private bool _mitGleitzeit; public bool MitGleitzeit { get => Vorlage?.MitGleitzeit ?? _mitGleitzeit; set => _mitGleitzeit = value; }
      private decimal _gleitzeitTagesgrenze; public decimal GleitzeitTagesgrenze { get => Vorlage?.GleitzeitTagesgrenze ?? _gleitzeitTagesgrenze; set => _gleitzeitTagesgrenze = value; }
      private decimal _taeglicheNormalarbeitszeit; public decimal TaeglicheNormalarbeitszeit { get => Vorlage?.TaeglicheNormalarbeitszeit ?? _taeglicheNormalarbeitszeit; set => _taeglicheNormalarbeitszeit = value; }
      private decimal _mehrarbeitBisWochenstunden; public decimal MehrarbeitBisWochenstunden { get => Vorlage?.MehrarbeitBisWochenstunden ?? _mehrarbeitBisWochenstunden; set => _mehrarbeitBisWochenstunden = value; }

      // Der Rahmen der Normalarbeitszeit.
      private System.TimeSpan _rahmenVon; public System.TimeSpan RahmenVon { get => Vorlage?.RahmenVon ?? _rahmenVon; set => _rahmenVon = value; }
      private System.TimeSpan _rahmenBis; public System.TimeSpan RahmenBis { get => Vorlage?.RahmenBis ?? _rahmenBis; set => _rahmenBis = value; }
      private bool _samstagImRahmen; public bool SamstagImRahmen { get => Vorlage?.SamstagImRahmen ?? _samstagImRahmen; set => _samstagImRahmen = value; }
      private System.TimeSpan _samstagBis; public System.TimeSpan SamstagBis { get => Vorlage?.SamstagBis ?? _samstagBis; set => _samstagBis = value; }
      /// <summary>
      /// Rahmen always returns null on a Sunday.
      /// </summary>
      public static bool SonntagImRahmen => false;

      /// <summary>Das Modell gilt ab diesem Tag (inklusiv); <see cref="DateTime.MinValue"/> = von Anfang an.</summary>
      public System.DateTime GueltigAb { get; set; }

      /// <summary>Der Kollektivvertrag, der die Mindestentlohnung und die Zuschlagssätze stellt.</summary>
      public Kollektivvertrag Kollektivvertrag { get; set; }

      /// <summary>Das Gehalt ist ein All-In-Gehalt.</summary>
      public bool AllIn { get; set; }

      /// <summary>
      /// Only a different template copies AllIn and DeckungZeitraum, so reassigning the same one
      /// keeps manual changes. Null clears the template but keeps both values.
      /// </summary>
      public void ModellZuordnen(Modellvorlage vorlage) { if (vorlage != null && !ReferenceEquals(vorlage, Vorlage)) { AllIn = vorlage.AllIn; DeckungZeitraum = vorlage.DeckungZeitraum; } Vorlage = vorlage; }

      /// <summary>Das monatliche All-In-Gehalt (brutto).</summary>
      public decimal AllInGehalt { get; set; }

      /// <summary>Die von Hand eingetragene kollektivvertragliche Mindestentlohnung, falls die Gehaltstabelle keinen Wert liefert.</summary>
      public decimal KvMindestgehalt { get; set; }

      /// <summary>Gruppe und Stufe nach der Einstufung: Aus der hinterlegten Tabelle ergibt sich die
      /// Mindestentlohnung am Stichtag.</summary>
      public string Gruppe { get; set; }
      public string Stufe { get; set; }

      /// <summary>Das All-In-Gehalt deckt laut Erklärung des Dienstgebers auch die Mehrarbeit.</summary>
      public bool DecktMehrarbeit { get; set; }
      /// <summary>Das All-In-Gehalt deckt laut Erklärung des Dienstgebers auch die Nachtzulage.</summary>
      public bool DecktNachtzulage { get; set; }
      /// <summary>Das All-In-Gehalt deckt laut Erklärung des Dienstgebers auch den Sonn- und Feiertagszuschlag.</summary>
      public bool DecktSonnFeiertag { get; set; }

      // Zeitkonto
      private Gleitzeitperiode _gleitzeitperiode; public Gleitzeitperiode Gleitzeitperiode { get => Vorlage?.Gleitzeitperiode ?? _gleitzeitperiode; set => _gleitzeitperiode = value; }
      private decimal _uebertragungsgrenze;

      /// <summary>Die Grenze, bis zu der der Gleitzeitsaldo übertragen werden darf.</summary>
      public decimal Uebertragungsgrenze { get => Vorlage?.Uebertragungsgrenze ?? _uebertragungsgrenze; set => _uebertragungsgrenze = value; }

      /// <summary>Die kollektivvertragliche Mindestentlohnung für die Stelle: die Gehaltstabelle des
      /// KV zur Einstufung am Stichtag; sonst der von Hand eingetragene Wert.</summary>
      public decimal Mindestgehalt(System.DateTime stichtag, out string herkunft)
      {
         var kv = Kollektivvertrag;
         // The table is used only with a group, otherwise the hand-entered value is used.
         if (kv?.Gehaltstabelle is not null && !string.IsNullOrWhiteSpace(Gruppe))
         {
            var zeile = kv.Gehaltstabelle.Zeile(Gruppe, Stufe, stichtag);
            var monat = kv.Gehaltstabelle.Monatswert(Gruppe, Stufe, stichtag, kv.Wochenstunden);
            // The row and the monthly value must both exist, since the row supplies the valid-from
            // date in herkunft.
            if (zeile is not null && monat.HasValue)
            {
               var kultur = System.Globalization.CultureInfo.CurrentCulture;
               herkunft = string.Format(kultur, "Tabelle {0}, {1}{2}, gültig ab {3:dd.MM.yyyy}", kv.Name, Gruppe.Trim(), string.IsNullOrWhiteSpace(Stufe) ? string.Empty : ", " + Stufe.Trim(), zeile.GueltigAb);
               // Only scales down. Hours above the agreement's weekly hours keep the full table
               // value. Example: 2,800 × 20 / 38.5 = 1,454.55.
               if (kv.Wochenstunden > 0m && Wochenstunden > 0m && Wochenstunden < kv.Wochenstunden)
               {
                  herkunft += string.Format(kultur, ", aliquot {0:0.0} von {1:0.0} Std.", Wochenstunden, kv.Wochenstunden);
                  // Math.Round without a mode rounds a midpoint to even.
                  return System.Math.Round(monat.Value * Wochenstunden / kv.Wochenstunden, 2);
               }
               return monat.Value;
            }
         }

         // A value of 0 is returned with "fehlt".
         herkunft = KvMindestgehalt > 0m ? "von Hand eingetragen" : "fehlt";
         return KvMindestgehalt;
      }

      /// <summary>Über welche Spanne die Überstundendeckung ausgewiesen wird.</summary>
      public Deckungszeitraum DeckungZeitraum { get; set; }

      // Die Abgeltung von Überstunden und Feiertagsarbeit.
      private Abgeltung _ueberstundenAbgeltung; public Abgeltung UeberstundenAbgeltung { get => Vorlage?.UeberstundenAbgeltung ?? _ueberstundenAbgeltung; set => _ueberstundenAbgeltung = value; }
      private Abgeltung _feiertagsarbeitAbgeltung; public Abgeltung FeiertagsarbeitAbgeltung { get => Vorlage?.FeiertagsarbeitAbgeltung ?? _feiertagsarbeitAbgeltung; set => _feiertagsarbeitAbgeltung = value; }

      public Arbeitszeitmodell() : this(Kollektivvertrag.Metallgewerbe()) { }
      public Arbeitszeitmodell(Kollektivvertrag kollektivvertrag)
      {
         // Null falls back to the metal-trade agreement.
         Kollektivvertrag = kollektivvertrag ?? Kollektivvertrag.Metallgewerbe();
         GueltigAb = System.DateTime.MinValue;
         // Vorlage is still null here, so these assignments land in the private fields.
         Wochenstunden = Kollektivvertrag.Wochenstunden;
         MitGleitzeit = true;
         GleitzeitTagesgrenze = 10m;
         TaeglicheNormalarbeitszeit = Kollektivvertrag.TaeglicheNormalarbeitszeit;
         MehrarbeitBisWochenstunden = Kollektivvertrag.Wochenstunden + Kollektivvertrag.MehrarbeitProWoche;
         SamstagImRahmen = true;
         SamstagBis = System.TimeSpan.FromHours(13);
         DeckungZeitraum = Deckungszeitraum.Kalenderjahr;
         Gleitzeitperiode = Gleitzeitperiode.Kalenderjahr;
         Gruppe = string.Empty; Stufe = string.Empty;
         DecktMehrarbeit = true; DecktNachtzulage = true; DecktSonnFeiertag = true;
      }
      /// <summary>
      /// A shallow copy: Vorlage and Kollektivvertrag stay shared with the original.
      /// </summary>
      public Arbeitszeitmodell Kopie() => (Arbeitszeitmodell)MemberwiseClone();

      /// <summary>Wie viele Stunden einer Woche Mehrarbeit sind.</summary>
      public decimal MehrarbeitProWoche => System.Math.Max(0m, MehrarbeitBisWochenstunden - Wochenstunden);

      public string Kurztext
      {
         get
         {
            var kultur = System.Globalization.CultureInfo.CurrentCulture;
            var kopf = (Vorlage is null ? string.Empty : Vorlage.Name + ": ") + (Kollektivvertrag is null ? string.Empty : Kollektivvertrag.Name + ", ");
            var ausgehend = AllIn ? ", All-In" : string.Empty;
            if (!MitGleitzeit)
               return kopf + string.Format(kultur, "ohne Gleitzeit, {0:0.0} Std. pro Woche, {1:0.0} Std. pro Tag{2}", Wochenstunden, TaeglicheNormalarbeitszeit, ausgehend);
            // The backslash escapes the colon, which TimeSpan formats require.
            var samstag = SamstagImRahmen ? string.Format(kultur, "Samstag bis {0:hh\\:mm} im Rahmen", SamstagBis) : "Samstag außerhalb des Rahmens";
            return kopf + string.Format(kultur, "Gleitzeit bis {0:0.0} Std. pro Tag, {1:0.0} Std. pro Woche, {2}{3}", GleitzeitTagesgrenze, Wochenstunden, samstag, ausgehend);
         }
      }

      public string GueltigText => GueltigAb == System.DateTime.MinValue ? "von Anfang an" : "ab " + GueltigAb.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);

      /// <summary>Der Rahmen eines Tages; <c>null</c> am Sonntag, am Feiertag, wenn der Kollektivvertrag
      /// ihn wie einen Sonntag behandelt, und am Samstag außerhalb des Rahmens.</summary>
      public Zeitabschnitt Rahmen(System.DateTime tag)
      {
         var datum = tag.Date;
         if (tag.DayOfWeek == System.DayOfWeek.Sunday)
            return null;
         // A holiday loses its frame only when the agreement treats it like a Sunday. Otherwise it
         // gets the whole day further down.
         if (Kollektivvertrag is not null && Kollektivvertrag.FeiertagWieSonntag && Feiertage.IstFeiertag(tag))
            return null;
         if (tag.DayOfWeek == System.DayOfWeek.Saturday)
         {
            // Example: RahmenVon 06:00 and SamstagBis 13:00 give 06:00 to 13:00. A SamstagBis at
            // or before RahmenVon gives no frame.
            if (!SamstagImRahmen || SamstagBis <= System.TimeSpan.Zero)
               return null;
            return SamstagBis <= RahmenVon ? null : new Zeitabschnitt(datum + RahmenVon, datum + SamstagBis);
         }
         if (Feiertage.IstFeiertag(tag))
            return new Zeitabschnitt(datum, datum.AddDays(1));
         // A RahmenBis of zero means the frame runs to midnight. If the end is not after the
         // start, the whole day counts.
         var bis = RahmenBis > System.TimeSpan.Zero ? datum + RahmenBis : datum.AddDays(1);
         var von = datum + RahmenVon;
         return bis <= von ? new Zeitabschnitt(datum, datum.AddDays(1)) : new Zeitabschnitt(von, bis);
      }

      /// <summary>Die Normalarbeitszeit eines Tages: aus der Vorlage, wenn sie die Tage festlegt,
      /// sonst die tägliche Normalarbeitszeit.</summary>
      public decimal NormalarbeitszeitAm(System.DateTime tag)
         => Vorlage is not null && Vorlage.TageGesetzt ? Vorlage.StundenAm(tag.DayOfWeek) : TaeglicheNormalarbeitszeit;

      /// <summary>Die Tagesgrenze für Überstunden: am Feiertag die Sollstunden, bei Gleitzeit die
      /// Gleitzeit-Tagesgrenze, sonst die Sollstunden bzw. die Normalarbeitszeit des Tages.</summary>
      public decimal Tagesgrenze(System.DateTime tag, decimal sollStunden)
      {
         // Checked before Gleitzeit, so on a holiday the Gleitzeit limit never applies.
         if (Feiertage.IstFeiertag(tag))
            return sollStunden > 0m ? sollStunden : NormalarbeitszeitAm(tag);
         if (MitGleitzeit)
            return GleitzeitTagesgrenze;
         return sollStunden > 0m ? sollStunden : NormalarbeitszeitAm(tag);
      }
   }
}
