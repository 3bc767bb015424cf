/*
 * Sends a PrintDocument as a PDF file through the Windows PDF printer, turns free text into a
 * usable file name, and copies content to the clipboard as both HTML and plain text. The HTML goes
 * through a helper that wraps the fragment in the header the clipboard's HTML format requires.
 */
using System.Data.Common;
using System.Text;
using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using M_Tools;
using System.Windows.Forms;

namespace TalraRio
{
    internal static class Ausgabe
    {
        public const string PdfDrucker = "Microsoft Print to PDF";

        public static bool PdfMoeglich
        {
            get
            {
                // The printer name is matched without regard to case.
                return PrinterSettings.InstalledPrinters.Cast<string>().Any(n =>
                    string.Equals(n, PdfDrucker, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static void PdfSchreiben(PrintDocument dokument, string pfad)
        {
            // An existing file at the path is deleted before printing.
            if (File.Exists(pfad)) { File.Delete(pfad); }
            dokument.PrinterSettings.PrinterName = PdfDrucker;
            dokument.PrinterSettings.PrintToFile = true;
            dokument.PrinterSettings.PrintFileName = pfad;

            dokument.PrintController = new StandardPrintController();
            dokument.Print();
        }

        public static string Dateiname(string text)
        {
            char[] verboten = Path.GetInvalidFileNameChars();
            // Each character that is invalid in file names becomes '_', so "Mai/Juni?" turns into
            // "Mai_Juni_".
            string sauber = new string((text ?? string.Empty)
                .Select(z => verboten.Contains(z) ? '_' : z).ToArray()).Trim();
            // A name that is empty after trimming falls back to "TalraRio".
            return sauber.Length == 0 ? "TalraRio" : sauber;
        }

        // Wird in die Zwischenablage kopiert
        public static void Kopieren(string html, string text)
        {
            DataObject daten = new DataObject();
            daten.SetData(DataFormats.Html, new MemoryStream(Encoding.UTF8.GetBytes(HtmlFuerZwischenablage(html))));
            daten.SetData(DataFormats.UnicodeText, text);
            // Passing true keeps the data on the clipboard after the program exits.
            Clipboard.SetDataObject(daten, true);
        }

        // Das Format der Zwischenablage verlangt ein festes Gerüst aus Zeilen mit Versatzangaben.
        private static string HtmlFuerZwischenablage(string fragment)
        {
            Encoding utf8 = Encoding.UTF8;
            const string Vorlage = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            // D10 always gives ten digits, so a header formatted with zeros has the same length as
            // the final one: 105 characters.
            int kopf = string.Format(Vorlage, 0, 0, 0, 0).Length;
            // All offsets are UTF-8 byte counts, not character counts; the opening markup is 67
            // bytes, so the fragment starts at byte 172.
            int anfang = kopf + utf8.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->");
            int ende = anfang + utf8.GetByteCount(fragment);
            // For the fragment "<b>ä</b>", 9 bytes long because ä takes two, EndFragment is 181
            // and EndHTML, after the 32-byte closing markup, is 213.
            int gesamt = ende + utf8.GetByteCount("<!--EndFragment--></body></html>");
            return string.Format(Vorlage, kopf, gesamt, anfang, ende)
                + "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->"
                + fragment + "<!--EndFragment--></body></html>";
        }
    }
}
