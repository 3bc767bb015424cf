/*
 * Shared helpers that build a licensed main window, reach private fields and methods by
 * reflection, write scratch files and PDFs, and answer modal dialogs. Beantworten polls the open
 * forms on a WinForms timer and hands each newly shown modal form to the next queued step. This
 * means a test must create the answerer before the call that opens the dialog, and dispose it
 * after that call returns. Lizenz and the window both use the one fixed Schluessel, so a later
 * Aktenspeicher built with the same key can read back what a window wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using M_Tools;
using TalraRio.Kern;

namespace TalraRio.Tests
{
    /// <summary>Was die Tests mit dem Programm gemeinsam brauchen: Lizenzdaten, Zugriff auf Privates, Antworten auf Dialoge.</summary>
    static class Hilfen
    {
        /// <summary>
        /// Fixed 32-byte key holding the bytes 1 through 32; data stored under it can only be read
        /// back by a store given this same array.
        /// </summary>
        public static readonly byte[] Schluessel = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        /// <summary>
        /// A null argument falls back to Schluessel, so Lizenz() carries the shared key.
        /// </summary>
        public static PortabelLizenzDaten Lizenz(byte[] schluessel = null)
        {
            return new PortabelLizenzDaten("Test", "test@beispiel.invalid", "tester", schluessel ?? Schluessel);
        }

        /// <summary>Ein Hauptfenster hinter der Lizenzprüfung, mit leerem Datenbereich neben dem Programm.</summary>
        public static HauptFenster Hauptfenster(bool leer = true)
        {
            // As Program.Main sets it before the window.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-AT");
            // Deletes the store file and every file whose name begins with it in the default data
            // folder, so the window starts with no saved records; pass false to open what an
            // earlier window wrote.
            if (leer)
                foreach (string datei in Directory.GetFiles(Path.GetDirectoryName(Aktenspeicher.StandardPfad()), "arbeitszeitmodelle.csv*"))
                    File.Delete(datei);
            return new HauptFenster(Lizenz(), new string[0]);
        }

        public static T Feld<T>(object objekt, string name)
        {
            // The field is looked up on the object's exact runtime type, so private fields
            // declared in a base class are not found and GetValue is then called on null.
            return (T)objekt.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objekt);
        }

        public static object Rufe(object objekt, string name, params object[] werte)
        {
            // GetMethod throws when the name has several overloads, and an exception from the
            // invoked method arrives wrapped in TargetInvocationException.
            return objekt.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(objekt, werte);
        }

        public static string Datei(string name, string inhalt)
        {
            // Each call gets its own GUID-named folder under the temp directory, so equal file
            // names from different tests never collide.
            string ordner = Path.Combine(Path.GetTempPath(), "TalraRio.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            string pfad = Path.Combine(ordner, name);
            File.WriteAllText(pfad, inhalt);
            return pfad;
        }

        /// <summary>
        /// Beantwortet die nächsten modalen Fenster der Reihe nach, so wie ein Mensch es täte: jeder Schritt
        /// bekommt das nächste neu geöffnete Fenster.
        /// </summary>
        public static IDisposable Beantworten(params Action<Form>[] schritte)
        {
            var offen = new Queue<Action<Form>>(schritte);
            // Forms already open when the answerer is created count as seen and are never
            // answered.
            var gesehen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            // A System.Windows.Forms timer ticks on the UI thread's message loop, which keeps
            // running while a modal dialog is shown.
            var uhr = new Timer { Interval = 50 };
            uhr.Tick += (s, e) =>
            {
                foreach (Form fenster in Application.OpenForms.Cast<Form>().ToList())
                {
                    // HashSet.Add returns false for a form handled before, so each modal form gets
                    // one step, on the first tick it is visible.
                    if (!fenster.Visible || !fenster.Modal || !gesehen.Add(fenster)) continue;
                    // Once the steps run out, any further modal form is closed so it cannot block
                    // the caller.
                    if (offen.Count > 0) offen.Dequeue()(fenster);
                    else fenster.Close();
                }
            };
            uhr.Start();
            // Disposing the returned timer stops further answers at the end of the caller's using
            // block.
            return uhr;
        }

        /// <summary>Ein Text-PDF mit einer Seite, jede Zeile auf ihrer eigenen Grundlinie.</summary>
        public static string Pdf(string name, params string[] zeilen)
        {
            var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            var seite = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            var schrift = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            for (int i = 0; i < zeilen.Length; i++)
                seite.AddText(zeilen[i], 9, new UglyToad.PdfPig.Core.PdfPoint(40, 800 - 14 * i), schrift);
            // Datei only supplies a fresh unique path here; its empty text is overwritten with the
            // PDF bytes.
            string pfad = Datei(name, string.Empty);
            File.WriteAllBytes(pfad, builder.Build());
            return pfad;
        }

        /// <summary>
        /// Depth first: each control is yielded before its own children, at any nesting depth.
        /// </summary>
        public static IEnumerable<Control> Alle(Control wurzel)
        {
            foreach (Control kind in wurzel.Controls)
            {
                yield return kind;
                foreach (Control k in Alle(kind)) yield return k;
            }
        }

        /// <summary>Klickt den Knopf mit dieser Beschriftung.</summary>
        public static void Klicke(Form fenster, string text)
        {
            // First throws when no button has exactly this caption, so a changed caption stops the
            // caller at this point.
            Alle(fenster).OfType<Button>().First(k => k.Text == text).PerformClick();
        }
    }
}
