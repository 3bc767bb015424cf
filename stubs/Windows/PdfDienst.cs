// Stand-in für den PDF-Dienst der Windows-Laufzeit (Windows.Storage, Windows.Data.Pdf und die Brücken AsTask und
// AsStreamForRead aus System.Runtime.WindowsRuntime). Hier gibt es diesen Dienst nicht: schon das Öffnen der Datei
// meldet, dass er fehlt. PdfSeiten nimmt dann, wie vorgesehen, die in der PDF eingebetteten Bilder.
using System.Threading.Tasks;

namespace Windows
{
    internal static class Dienst
    {
        internal static System.PlatformNotSupportedException Fehlt()
        {
            return new System.PlatformNotSupportedException("Der PDF-Dienst von Windows ist hier nicht verfügbar.");
        }
    }
}

namespace Windows.Foundation
{
    public interface IAsyncAction { }
    public interface IAsyncOperation<T> { }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream { }
    public interface IRandomAccessStream : IInputStream, System.IDisposable
    {
        void Seek(ulong position);
    }

    // Leer, denn das Zeichnen, das ihn füllen würde, gibt es hier nicht.
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        /// <summary>
        /// Seek does nothing in this stub, whereas the Windows stream moves its position.
        /// </summary>
        public void Seek(ulong position) { }
        public void Dispose() { }
    }
}

namespace Windows.Storage
{
    using Windows.Foundation;

    public interface IStorageFile { }

    public sealed class StorageFile : IStorageFile
    {
        private StorageFile() { }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            // Throws at once in this stub, whereas Windows returns an operation that opens the
            // file.
            throw global::Windows.Dienst.Fehlt();
        }
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    public sealed class PdfPage : System.IDisposable
    {
        private PdfPage() { }
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream ziel, PdfPageRenderOptions optionen) { throw Dienst.Fehlt(); }
        public void Dispose() { }
    }

    public sealed class PdfDocument
    {
        private PdfDocument() { }
        /// <summary>
        /// Always 0 in this stub, whereas Windows returns the document's page count.
        /// </summary>
        public uint PageCount { get { return 0; } }
        public PdfPage GetPage(uint index) { throw Dienst.Fehlt(); }
        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(IStorageFile datei) { throw Dienst.Fehlt(); }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> vorgang)
        {
            throw global::Windows.Dienst.Fehlt();
        }

        public static Task AsTask(this global::Windows.Foundation.IAsyncAction vorgang)
        {
            throw global::Windows.Dienst.Fehlt();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IInputStream strom)
        {
            throw global::Windows.Dienst.Fehlt();
        }
    }
}
