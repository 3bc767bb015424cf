using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using UglyToad.PdfPig;

// Die Seiten einer PDF als Bild, in dieser Reihenfolge.
namespace TalraRio
{
    public static class PdfSeiten
    {
        // Erst die vom Windows-PDF-Dienst gezeichneten Seiten; kommt dabei nichts heraus, je Seite das größte in der
        // Datei eingebettete Bild.
        public static List<Image> Bilder(string datei, int hoechstens = 20)
        {
            try
            {
                List<Image> seiten = Zeichnen(datei, hoechstens);
                if (seiten.Count > 0) return seiten;
            }
            catch (Exception) { }
            return Eingebettet(datei, hoechstens);
        }

        // Die Seiten, gezeichnet vom Windows-PDF-Dienst, 1400 Bildpunkte breit.
        static List<Image> Zeichnen(string datei, int hoechstens)
        {
            var seiten = new List<Image>();
            // The storage API needs an absolute path.
            Windows.Storage.StorageFile dateiobjekt = Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(datei))
                .AsTask().GetAwaiter().GetResult();
            Windows.Data.Pdf.PdfDocument pdf = Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(dateiobjekt)
                .AsTask().GetAwaiter().GetResult();
            for (uint i = 0; i < pdf.PageCount && i < hoechstens; i++)
            {
                using (Windows.Data.Pdf.PdfPage seite = pdf.GetPage(i))
                using (var datenstrom = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    // Nur die Breite vorgeben; die Höhe folgt dem Seitenverhältnis.
                    Windows.Data.Pdf.PdfPageRenderOptions optionen = new Windows.Data.Pdf.PdfPageRenderOptions();
                    optionen.DestinationWidth = 1400;
                    seite.RenderToStreamAsync(datenstrom, optionen).AsTask().GetAwaiter().GetResult();
                    // Das Zeichnen lässt den Datenstrom an seinem Ende stehen.
                    datenstrom.Seek(0);
                    using (Stream strom = datenstrom.AsStreamForRead())
                    using (var ram = new MemoryStream())
                    {
                        // Rewind after copying, or Image.FromStream would read from the end.
                        strom.CopyTo(ram); ram.Position = 0;
                        using (Image bild = Image.FromStream(ram))
                            seiten.Add(new Bitmap(bild)); // vom Datenstrom unabhängig
                    }
                }
            }
            return seiten;
        }

        // Die eingebetteten Bilder, je Seite das größte.
        static List<Image> Eingebettet(string datei, int hoechstens)
        {
            var seiten = new List<Image>();
            using (PdfDocument pdf = PdfDocument.Open(datei, null))
            {
                // Pages without any image are skipped, so the list can be shorter than the page
                // count and indices need not match page numbers.
                foreach (var seite in pdf.GetPages().Take(hoechstens))
                {
                    // Largest by sample count, width × height.
                    var bild = seite.GetImages().OrderByDescending(b => b.WidthInSamples * b.HeightInSamples).FirstOrDefault();
                    if (bild == null) continue;
                    byte[] daten;
                    // Without a PNG form the raw bytes are tried. Only formats GDI+ can decode,
                    // such as JPEG, come through; the rest end in the ArgumentException below.
                    if (!bild.TryGetPng(out daten)) daten = bild.RawBytes.ToArray();
                    try
                    {
                        using (var ram = new MemoryStream(daten))
                        using (Image i = Image.FromStream(ram)) seiten.Add(new Bitmap(i));
                    }
                    catch (ArgumentException) { }  // ein Bild, das Windows nicht darstellen kann
                }
            }
            return seiten;
        }
    }
}
