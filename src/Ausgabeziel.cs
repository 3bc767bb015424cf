namespace TalraRio
{
    /// <summary>Wohin der Bericht geht: Drucker oder Seitenansicht, PDF-Datei oder Zwischenablage.</summary>
    public enum Ausgabeziel { Drucken, Pdf, Kopieren }
}
