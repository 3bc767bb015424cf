using System.Windows.Forms;
using M_Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalraRio.Tests
{
    public class Start
    {
        [Fact]
        public void OhneLizenzEndetDerStart()
        {
            var optionen = (Portabeloptionen)typeof(HauptFenster).Assembly.GetType("TalraRio.Program").GetField("Lizenzoptionen").GetValue(null);
            Assert.Null(PortabelLizenzstart.Pruefe(optionen));
        }

        [Fact]
        public void HauptfensterZeigtDenLeerenZustand()
        {
            using (var fenster = Hilfen.Hauptfenster())
            {
                Assert.StartsWith("Noch nichts eingelesen", Hilfen.Feld<TextBox>(fenster, "feldHinweise").Text);
                Assert.Equal("Ersatzruhe gesamt: 0,00 Std.", Hilfen.Feld<Label>(fenster, "schriftSumme").Text);
                Assert.Equal(0, Hilfen.Feld<DataGridView>(fenster, "gitterMitarbeiter").Rows.Count);
                Assert.Contains("Test", fenster.Text);
            }
        }
    
        [Fact]
        public void HilfeWirdAusDemProgrammGeschrieben()
        {
            string ziel = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalraRio", "hilfe.html");
            if (System.IO.File.Exists(ziel)) System.IO.File.Delete(ziel);
            using (var fenster = Hilfen.Hauptfenster())
            using (Hilfen.Beantworten())
                Hilfen.Rufe(fenster, "HilfeOeffnen");
            string html = System.IO.File.ReadAllText(ziel);
            Assert.Contains("<html lang=\"de\" class=\"hell\">", html);
            Assert.Contains("Ersatzruhe", html);
        }
    }
}
