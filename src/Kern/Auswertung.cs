using System.Collections.Generic;
using System.IO;

namespace TalraRio.Kern
{
   public class Auswertung
   {
      // Die Auswertung einer Monatsdatei: die eingelesenen Daten, das Ergebnis, die Warnungen
      // und die Mitarbeiterakte.
      public string Datei { get; set; }
      public string Dateiname =>  string.IsNullOrEmpty(Datei) ? string.Empty : Path.GetFileName(Datei);
      public Monatsdaten Daten { get; set; }
      /// <summary>
      /// Empty, not null, when no data has been read.
      /// </summary>
      public string Mitarbeiter => Daten is null ? string.Empty : Daten.Mitarbeiter;
      public Ergebnis Ergebnis { get; set; }
      /// <summary>
      /// Reads 0 when there is no result yet.
      /// </summary>
      public decimal Summe => Ergebnis?.Summe ?? 0m;
      public List<string> Warnungen { get; private set; }
      /// <summary>
      /// Without a file, Modell builds a new default model on every read, so changes to it are not
      /// kept.
      /// </summary>
      public Mitarbeiterakte Akte { get; set; }

      public Auswertung()
      {
         Datei = string.Empty;
         Warnungen = new List<string>();
      }

      /// <summary>Das Arbeitszeitmodell, das am ersten Tag des Monats gilt.</summary>
      /// <remarks>Ohne Akte ein Standardmodell.</remarks>
      public Arbeitszeitmodell Modell
         => Akte is null
            ? new Arbeitszeitmodell()
            : (Daten is not null ? Akte.ModellAm(Daten.ErsterTag) : Akte.Modell);
   }
}
