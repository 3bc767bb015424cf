/*
 * Storage round trips for Aktenspeicher. One test writes a model, a client and an employee record,
 * then reads them back through a second instance that uses the same key. Another shows that a
 * store opened with a different key reads nothing and refuses to write. A third drives the
 * password flow through the main window: Beantworten answers the password dialogs in order, and
 * Hauptfenster(false) keeps the file written by the previous window.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;
using Xunit;

namespace TalraRio.Tests
{
    public class Speicher
    {
        static string NeuerPfad()
        {
            // Datei is called only for its fresh temp folder; the store goes there under the file
            // name that Hauptfenster clears, in a folder no other test uses.
            return Path.Combine(Path.GetDirectoryName(Hilfen.Datei("x", string.Empty)), "arbeitszeitmodelle.csv");
        }

        [Fact]
        public void KlientModellUndMitarbeiterKommenZurueck()
        {
            string pfad = NeuerPfad();
            var speicher = new Aktenspeicher(pfad, Hilfen.Schluessel);
            // Lies runs on the new store before anything is added or written.
            speicher.Lies(null);
            var modell = new Modellvorlage { Name = "Vier Tage", MitGleitzeit = false, DeckungZeitraum = Deckungszeitraum.Quartal, UeberstundenAbgeltung = Abgeltung.GanzAuszahlen };
            // The template is registered in the store's model table under its name, which the
            // read-back later uses to find it.
            speicher.Modelle[modell.Name] = modell;
            speicher.KlientenErsetzen(new[] { new Klient { Name = "Muster Bau GmbH", Ordner = "Muster", Format = Leseformat.Monatsjournal } });
            var akte = new Mitarbeiterakte { Klient = "Muster Bau GmbH", Mitarbeiter = "Max Mustermann", Personalnummer = "10234" };
            akte.Modell.ModellZuordnen(modell);
            // Schreibe reports success with true; the next check shows the employee name is not
            // kept as plain text in the file.
            Assert.True(speicher.Schreibe(new[] { akte }));
            Assert.DoesNotContain("Mustermann", File.ReadAllText(pfad));

            // A separate instance with the same key, so everything asserted below comes from the
            // file.
            var wieder = new Aktenspeicher(pfad, Hilfen.Schluessel);
            var akten = wieder.Lies(null);
            // Single throws unless exactly one record comes back.
            var gelesen = akten.Values.Single();
            Assert.Equal("10234", gelesen.Personalnummer);
            // The record's model resolves back to the stored template, together with that
            // template's settings.
            Assert.Equal("Vier Tage", gelesen.Modell.Vorlage.Name);
            Assert.False(gelesen.Modell.MitGleitzeit);
            Assert.Equal(Deckungszeitraum.Quartal, wieder.Modelle["Vier Tage"].DeckungZeitraum);
            Assert.Equal(Abgeltung.GanzAuszahlen, wieder.Modelle["Vier Tage"].UeberstundenAbgeltung);
            Assert.Equal("Muster", wieder.KlientZu("Muster Bau GmbH").Ordner);
            Assert.Equal(Leseformat.Monatsjournal, wieder.KlientZu("Muster Bau GmbH").Format);
        }

        [Fact]
        public void DateiEinesAnderenSchluesselsBleibtZu()
        {
            string pfad = NeuerPfad();
            var speicher = new Aktenspeicher(pfad, Hilfen.Schluessel);
            speicher.Lies(null);
            Assert.True(speicher.Schreibe(new[] { new Mitarbeiterakte { Klient = "K", Mitarbeiter = "M" } }));
            // The bytes are kept so the end of the test can show that the refused write left the
            // file untouched.
            byte[] vorher = File.ReadAllBytes(pfad);

            var fremd = new Aktenspeicher(pfad, new byte[32]);
            // Opened with a different key, the store returns no records even though a password
            // callback is supplied.
            Assert.Empty(fremd.Lies(_ => "egal"));
            // The store then marks itself Gesperrt and puts a message about another licence into
            // Fehler.
            Assert.True(fremd.Gesperrt);
            Assert.Contains("anderen Lizenz", fremd.Fehler);
            // A locked store refuses even an empty write, and the byte comparison shows the file
            // was not replaced.
            Assert.False(fremd.Schreibe(new Mitarbeiterakte[0]));
            Assert.Equal(vorher, File.ReadAllBytes(pfad));
        }

        /// <summary>Das Kennwort über den Weg des Programms: festlegen im Zahnrad, beim nächsten Start abfragen.</summary>
        [Fact]
        public void DatenMitKennwortOeffnenNurMitDemRichtigen()
        {
            using (var fenster = Hilfen.Hauptfenster())
            {
                // A record is placed straight into the window's private table so the saved data is
                // not empty.
                Hilfen.Feld<System.Collections.Generic.Dictionary<string, Mitarbeiterakte>>(fenster, "akten")["x"] = new Mitarbeiterakte { Klient = "K", Mitarbeiter = "M" };
                // The first step fills the first two text boxes of the password dialog with the
                // same word and clicks OK; the second closes the next modal form that appears
                // after it.
                using (Hilfen.Beantworten(Kennwort(null, "geheim", "geheim"), f => f.Close()))
                    Hilfen.Rufe(fenster, "KennwortFestlegen");
                Assert.True(Hilfen.Feld<Aktenspeicher>(fenster, "speicher").MitKennwort);
            }
            // A wrong password is asked again; the right one opens the data.
            var fragen = new System.Collections.Generic.List<string>();
            // Both answerers exist before the window is built, because the password is asked
            // during construction; fragen collects the label text of each prompt.
            using (Hilfen.Beantworten(Kennwort(fragen, "falsch"), Kennwort(fragen, "geheim")))
            using (var fenster = Hilfen.Hauptfenster(false))
            {
                // The second prompt follows the wrong password, so its labels must carry the
                // mismatch message.
                Assert.Contains("stimmt nicht", fragen[1]);
                Assert.EndsWith("Daten mit Kennwort", Hilfen.Feld<ToolStripStatusLabel>(fenster, "leisteLizenz").Text);
                Assert.Equal("M", Hilfen.Feld<System.Collections.Generic.Dictionary<string, Mitarbeiterakte>>(fenster, "akten").Values.Single().Mitarbeiter);
            }
            // Cancel leaves the data locked.
            using (Hilfen.Beantworten(f => Hilfen.Klicke(f, "Abbrechen")))
            using (var fenster = Hilfen.Hauptfenster(false))
            {
                // After the cancelled prompt the window's store stays locked, and the hint box
                // carries a message about the password.
                var speicher = Hilfen.Feld<Aktenspeicher>(fenster, "speicher");
                Assert.True(speicher.Gesperrt);
                Assert.Contains("Ohne Kennwort", Hilfen.Feld<TextBox>(fenster, "feldHinweise").Text);
            }
        }

        /// <summary>
        /// Builds one dialog step. It records the joined text of all labels when fragen is not
        /// null, writes the inputs into the text boxes in control order, and clicks OK. More inputs
        /// than text boxes throws an index error.
        /// </summary>
        static System.Action<Form> Kennwort(System.Collections.Generic.List<string> fragen, params string[] eingaben)
        {
            return fenster =>
            {
                // Labels are joined with spaces in the depth-first order that Alle yields.
                fragen?.Add(string.Join(" ", Hilfen.Alle(fenster).OfType<Label>().Select(l => l.Text)));
                var felder = Hilfen.Alle(fenster).OfType<TextBox>().ToList();
                for (int i = 0; i < eingaben.Length; i++) felder[i].Text = eingaben[i];
                Hilfen.Klicke(fenster, "OK");
            };
        }
    }
}
