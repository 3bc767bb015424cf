/*
 * Tests of the program start and the main window's first state. They run one at a time because the
 * assembly attribute below turns off xUnit's parallel runs, and the tests share static settings,
 * the default data file and ansicht.txt. Starten calls the program's entry point directly. The
 * view test sets options in the gear menu and resets their static values with Zuruecksetzen. It
 * then writes ansicht.txt back, clears the view values by reflection, and starts again to see the
 * options loaded from the file.
 */
using System.Linq;
using System.Windows.Forms;
using M_Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalraRio.Tests
{
    public class Start
    {
        /// <summary>Der Start des Programms: ohne Lizenz endet er ohne Hauptfenster.</summary>
        static void Starten()
        {
            // Invoke with null arguments only fits a parameterless Main; with a string[] parameter
            // it would throw.
            typeof(HauptFenster).Assembly.EntryPoint.Invoke(null, null);
        }

        [Fact]
        public void OhneLizenzEndetDerStart()
        {
            Starten();
            // After Main returns, no form may be left in Application.OpenForms.
            Assert.Empty(Application.OpenForms);
        }

        /// <summary>
        /// Farbschema, Stundenformat und Schriftgröße aus dem Zahnrad stehen in ansicht.txt und gelten beim nächsten Start.
        /// </summary>
        [Fact]
        public void AnsichtAusDemZahnradGiltBeimNaechstenStart()
        {
            // Private static field werte of TalraRio.Ansicht; it is set to null before each start
            // so that start cannot reuse values held in memory.
            var ansicht = typeof(HauptFenster).Assembly.GetType("TalraRio.Ansicht").GetField("werte", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            string datei = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ansicht.txt");
            // Deleted first, so the first start finds no saved view.
            System.IO.File.Delete(datei);
            ansicht.SetValue(null, null);
            Starten();
            try
            {
                using (var fenster = Hilfen.Hauptfenster())
                {
                    // The gear button's context menu is shown so its items behave as when opened
                    // by hand.
                    var menue = Hilfen.Feld<Button>(fenster, "zahnrad").ContextMenuStrip;
                    menue.Show(fenster, System.Drawing.Point.Empty);
                    var punkte = menue.Items.OfType<ToolStripMenuItem>().ToList();
                    punkte.Single(p => p.Text == "Dunkles Farbschema").PerformClick();
                    punkte.Single(p => p.Text.StartsWith("Stunden als Dezimalzahl")).PerformClick();
                    // The first entry of the font size submenu; the file check below expects it to
                    // be 110.
                    punkte.Single(p => p.Text.StartsWith("Schriftgröße")).DropDownItems[0].PerformClick();
                    menue.Close();
                }
                string gemerkt = System.IO.File.ReadAllText(datei);
                Assert.Contains("Design=dunkel", gemerkt);
                Assert.Contains("Schriftgroesse=110", gemerkt);
                Assert.Contains("Stundenformat=Dezimal", gemerkt);

                // The static settings go back to their defaults before the file is restored, so
                // the second start has to load them from disk.
                Zuruecksetzen();
                System.IO.File.WriteAllText(datei, gemerkt);
                ansicht.SetValue(null, null);
                Starten();
                // Each setting must come back from the file: dark scheme, 110 percent, decimal
                // hours.
                Assert.True(Farbschema.Dunkel);
                Assert.Equal(110, Lesehilfe.Prozent);
                Assert.True(TalraRio.Kern.StundenKonverter.Dezimal);

                // Ein dunkel gebautes Fenster hat auch dunkle Zeilen für Samstag und Sonntag.
                using (var fenster = Hilfen.Hauptfenster())
                {
                    using (Hilfen.Beantworten(Einlesen.NeuerMitarbeiter, Einlesen.NeuerMitarbeiter))
                        Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { Hilfen.Datei("Max.zeitnachweis", Einlesen.Handzettel) } });
                    // Rows that got their own background colour; exactly two are expected, each
                    // with brightness below 0.5.
                    var ruhetage = Hilfen.Feld<DataGridView>(fenster, "gitterZeiten").Rows.Cast<DataGridViewRow>().Where(r => !r.DefaultCellStyle.BackColor.IsEmpty).ToList();
                    Assert.Equal(2, ruhetage.Count);
                    Assert.All(ruhetage, r => Assert.True(r.DefaultCellStyle.BackColor.GetBrightness() < 0.5f));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so later tests find default static settings
                // and no ansicht.txt.
                Zuruecksetzen();
                System.IO.File.Delete(datei);
            }
        }

        /// <summary>
        /// Back to defaults: dark scheme off, font size 100, decimal hours off.
        /// </summary>
        static void Zuruecksetzen()
        {
            Farbschema.Aktivieren(false);
            Lesehilfe.Setze(100);
            TalraRio.Kern.StundenKonverter.Dezimal = false;
        }

        [Fact]
        public void HauptfensterZeigtDenLeerenZustand()
        {
            using (var fenster = Hilfen.Hauptfenster())
            {
                // A fresh window with an emptied store: hint text, a zero total formatted under
                // de-AT, an empty employee grid, and the licence name Test in the title.
                Assert.StartsWith("Noch nichts eingelesen", Hilfen.Feld<TextBox>(fenster, "feldHinweise").Text);
                Assert.Equal("Ersatzruhe gesamt: 0,00 Std.", Hilfen.Feld<Label>(fenster, "schriftSumme").Text);
                Assert.Equal(0, Hilfen.Feld<DataGridView>(fenster, "gitterMitarbeiter").Rows.Count);
                Assert.Contains("Test", fenster.Text);
            }
        }
    
        [Fact]
        public void HilfeWirdAusDemProgrammGeschrieben()
        {
            // The help page is expected in a TalraRio folder under the temp directory; an old copy
            // is deleted so only a newly written file can pass.
            string ziel = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalraRio", "hilfe.html");
            if (System.IO.File.Exists(ziel)) System.IO.File.Delete(ziel);
            // Beantworten with no steps closes any modal form HilfeOeffnen shows.
            using (var fenster = Hilfen.Hauptfenster())
            using (Hilfen.Beantworten())
                Hilfen.Rufe(fenster, "HilfeOeffnen");
            string html = System.IO.File.ReadAllText(ziel);
            Assert.Contains("<html lang=\"de\" class=\"hell\">", html);
            Assert.Contains("Ersatzruhe", html);
        }
    }
}
