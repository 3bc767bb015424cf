/*
 * Splits a flexitime reconciliation into credit categories, keeping holiday work apart from
 * ordinary overtime, and derives the net time credit. Rechne builds each instance: it copies
 * values from the reconciliation, the result and the requested payout, then fills in the fully
 * paid amount last because that amount depends on fields set just before.
 */
using System;

namespace TalraRio.Kern;

/// <summary>
/// Die Aufteilung eines Guthabens auf die Arten.
/// </summary>
public class Zeitguthaben
{
    public bool UeberstundenGanz { get; private set; }
    public bool FeiertagGanz { get; private set; }
    /// <summary>Überstunden zeitlich (Normalfall).</summary>
    public decimal Ueberstunden { get; private set; }
    /// <summary>Überstunden mit 50 %.</summary>
    public decimal Mit50 { get; private set; }
    /// <summary>Überstunden mit 100 %.</summary>
    public decimal Mit100 { get; private set; }
    public decimal Feiertag { get; private set; }
    public decimal FeiertagBisSoll { get; private set; }
    public decimal FeiertagMit50 { get; private set; }
    public decimal FeiertagMit100 { get; private set; }
    public decimal LautNachweis { get; private set; }
    public decimal ZurGaenzeAusbezahlt { get; private set; }
    public decimal AufWunschAusbezahlt { get; private set; }
    public decimal ErsatzruheNeu { get; private set; }
    public decimal ErsatzruheNeuVorlaeufig { get; private set; }
    /// <summary>Verbrauchte Ersatzruhe.</summary>
    public decimal ErsatzruheVerbrauchAusserhalb { get; private set; }

    /// <summary>
    /// Example: 10 hours per record, 4 paid in full, 1 paid on request, 2 new substitute rest and
    /// 0.5 used gives 10 − 4 − 1 + 2 − 0.5 = 6.5, rounded to two decimals.
    /// </summary>
    public decimal Gutschrift => Math.Round(LautNachweis -
        ZurGaenzeAusbezahlt - AufWunschAusbezahlt + ErsatzruheNeu - ErsatzruheVerbrauchAusserhalb, 2);

    public static Zeitguthaben Rechne(Ergebnis ergebnis, Arbeitszeitmodell modell, decimal aufWunschAusbezahlt)
    {
        // Any missing input gives null rather than a partial split.
        if (ergebnis == null || ergebnis.GleitzeitAbgleich == null || modell == null)
            return null;

        GleitzeitAbgleich a = ergebnis.GleitzeitAbgleich;
        // Ordinary overtime fields subtract the holiday share, so each hour lands in exactly one
        // category; used substitute rest is clamped at zero.
        Zeitguthaben z = new Zeitguthaben
        {
            UeberstundenGanz = modell.UeberstundenAbgeltung == Abgeltung.GanzAuszahlen,
            FeiertagGanz = modell.FeiertagsarbeitAbgeltung == Abgeltung.GanzAuszahlen,
            Ueberstunden = a.Ueberstunden - a.FeiertagUeberstunden,
            Mit50 = a.Mit50 - a.FeiertagMit50,
            Mit100 = a.Mit100 - a.FeiertagMit100,
            Feiertag = a.FeiertagBisSoll + a.FeiertagUeberstunden,
            FeiertagBisSoll = a.FeiertagBisSoll,
            FeiertagMit50 = a.FeiertagMit50,
            FeiertagMit100 = a.FeiertagMit100,
            LautNachweis = a.LautNachweis,
            AufWunschAusbezahlt = aufWunschAusbezahlt,
            ErsatzruheNeu = ergebnis.Summe,
            ErsatzruheNeuVorlaeufig = ergebnis.SummeVorlaeufig,
            ErsatzruheVerbrauchAusserhalb = Math.Max(0m, ergebnis.ErsatzruheVerbraucht + a.ErsatzruheVerbrauch),
        };
        // Set after the initializer because it reads Ueberstunden and Feiertag; a category counts
        // only when its model pays it out in full.
        z.ZurGaenzeAusbezahlt = (z.UeberstundenGanz ? z.Ueberstunden : 0m) + (z.FeiertagGanz ? z.Feiertag : 0m);
        return z;
    }
}
