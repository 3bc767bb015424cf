/*
 * Holds the line width for hint texts and a greedy word-wrapping routine; UmbrechenFuer passes a
 * form and its ToolTip on to Tooltipstil.FuerFenster.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using M_Tools;

// Bricht Hilfetexte selbst um, nach höchstens 60 Zeichen je Zeile.
namespace TalraRio
{
    static class Tooltiptext
    {
        public const int Zeilenlaenge = 60;

        public static void UmbrechenFuer(Control wurzel, ToolTip hinweise)
        {
            Tooltipstil.FuerFenster(wurzel, hinweise);
        }

        /// <summary>
        /// Keeps existing line breaks, turning CRLF into LF first, and packs words into lines of at
        /// most Zeilenlaenge characters. Runs of spaces collapse to one because empty words are
        /// skipped. A word longer than the limit stays whole on its own line, and null or empty
        /// text comes back unchanged.
        /// </summary>
        public static string Umbrechen(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var ergebnis = new StringBuilder();
            string[] papierzeilen = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < papierzeilen.Length; i++)
            {
                if (i > 0) ergebnis.Append(Environment.NewLine);
                int genutzt = 0;
                foreach (string wort in papierzeilen[i].Split(' '))
                {
                    if (wort.Length == 0) continue;
                    // With 58 characters used, a 3-letter word needs 58 + 1 + 3 = 62 > 60, so it
                    // starts a new line; the space is counted only when the word stays on the
                    // line.
                    if (genutzt > 0 && genutzt + 1 + wort.Length > Zeilenlaenge)
                    {
                        ergebnis.Append(Environment.NewLine);
                        genutzt = 0;
                    }
                    else if (genutzt > 0)
                    {
                        ergebnis.Append(' ');
                        genutzt++;
                    }
                    ergebnis.Append(wort);
                    genutzt += wort.Length;
                }
            }
            return ergebnis.ToString();
        }

        /// <summary>
        /// Yields every descendant control depth-first, each parent before its children.
        /// </summary>
        static IEnumerable<Control> Alle(Control wurzel)
        {
            foreach (Control kind in wurzel.Controls)
            {
                yield return kind;
                foreach (Control k in Alle(kind)) yield return k;
            }
        }
    }
}
