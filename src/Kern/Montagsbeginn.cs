using System;

namespace TalraRio.Kern
{
    /// <summary>
    /// Beginn einer Arbeitswoche.
    /// </summary>
    public class Montagsbeginn
    {
        /// <summary>
        /// Wann die Woche beginnt: ein Montag samt Arbeitsbeginn.
        /// </summary>
        public DateTime Beginn { get; private set; }

        /// <summary>
        /// Wahr, wenn der Beginn nicht im Nachweis steht, sondern mit dem üblichen
        /// Arbeitsbeginn angenommen wurde.
        /// </summary>
        public bool Angenommen { get; private set; }

        /// <summary>
        /// Both values are set once here, and the private setters keep them fixed.
        /// </summary>
        public Montagsbeginn(DateTime beginn, bool angenommen)
        {
            Beginn = beginn;
            Angenommen = angenommen;
        }
    }
}
