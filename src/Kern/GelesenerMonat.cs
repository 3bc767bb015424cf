/*
 * Pairs one month's parsed data with the warnings raised while reading it; a null warning sequence
 * becomes an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalraRio.Kern;

/// <summary>Ein gelesener Monat mit seinen Warnungen.</summary>
public class GelesenerMonat
{
    public GelesenerMonat(Monatsdaten daten, IEnumerable<string> warnungen)
    {
        Daten = daten;
        Warnungen = new List<string>(warnungen ?? Enumerable.Empty<string>());
    }
    public Monatsdaten Daten { get; private set; }
    public List<string> Warnungen { get; private set; }
}
