using System.Collections.Generic;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>Die Mitarbeiterakten des Hauptfensters, wie das Mitarbeiterfenster sie liest und ändert.</summary>
    public interface IMitarbeiterBestand
    {
        IEnumerable<Mitarbeiterakte> Akten { get; }
        bool Belegt(Mitarbeiterakte ausser, string klient, string name);
        void Hinzufuegen(Mitarbeiterakte akte);
        void Entfernen(Mitarbeiterakte akte);
        void Anwenden();
        int Eingelesen(Mitarbeiterakte akte);
    }
}
