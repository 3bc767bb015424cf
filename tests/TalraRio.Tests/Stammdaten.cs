/*
 * UI tests that open each management dialog from the main window through its private handler, fill
 * the dialog through its private fields, and then check what Aktenspeicher wrote to the default
 * path. Each test starts from Hauptfenster(), which clears that store. Once the window is
 * disposed, the test reads the file back through Gespeichert or a new Aktenspeicher with the
 * shared key. A dialog opened from inside another dialog is answered by a nested Beantworten,
 * created within the outer step before the click that opens it. Einlesen.Handzettel supplies the
 * content of the time sheet files, and Einlesen.NeuerMitarbeiter answers the new-employee prompt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;
using Xunit;

namespace TalraRio.Tests
{
    /// <summary>Die Fenster für Klienten, Mitarbeiter, Modelle, Monatsangaben, Lesemuster und Kollektivverträge, wie das Hauptfenster sie öffnet.</summary>
    public class Stammdaten
    {
        /// <summary>
        /// Opens a second store on the default path with the shared key and reads it without a
        /// password callback, so the checks see only what reached the file.
        /// </summary>
        static Aktenspeicher Gespeichert()
        {
            var speicher = new Aktenspeicher(Aktenspeicher.StandardPfad(), Hilfen.Schluessel);
            speicher.Lies(null);
            return speicher;
        }

        /// <summary>Ein neuer Klient mit Ordner und Leseformat wird gespeichert; ein Blatt aus dem Ordner bekommt ihn ohne Rückfrage.</summary>
        [Fact]
        public void KlientMitOrdnerWirdOhneRueckfrageZugeordnet()
        {
            // The sheet lies in a fresh GUID-named folder; that folder name becomes the client's
            // Ordner below, which is what lets the read match the client without asking.
            string datei = Hilfen.Datei("Max.zeitnachweis", Einlesen.Handzettel);
            string ordner = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(datei));
            var gefragt = new List<string>();
            using (var fenster = Hilfen.Hauptfenster())
            {
                // Client dialog step: add a client, type the name and folder, pick format index 2
                // and apply; the final assertions expect that index to store Monatsjournal.
                using (Hilfen.Beantworten(klienten =>
                {
                    Hilfen.Klicke(klienten, "Neuer Klient");
                    Hilfen.Feld<TextBox>(klienten, "feldName").Text = "Bau Ost GmbH";
                    Hilfen.Feld<TextBox>(klienten, "feldOrdner").Text = ordner;
                    Hilfen.Feld<ComboBox>(klienten, "auswahlFormat").SelectedIndex = 2;
                    Hilfen.Klicke(klienten, "Übernehmen");
                }))
                    Hilfen.Rufe(fenster, "KlientenVerwalten");
                // Collects the type name of every modal form shown during the read; only the
                // new-employee prompt may appear, so any client question adds an entry and breaks
                // the equality check.
                using (Hilfen.Beantworten(frage => { gefragt.Add(frage.GetType().Name); Einlesen.NeuerMitarbeiter(frage); }))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { datei } });

                Assert.Equal(new[] { "NeuerMitarbeiterFenster" }, gefragt);
                // The single evaluation must carry the client found through the folder name.
                Assert.Equal("Bau Ost GmbH", Hilfen.Feld<List<Auswertung>>(fenster, "auswertungen").Single().Daten.Klient);
            }
            // Read after the window is disposed, from the file on disk.
            var klient = Gespeichert().KlientZu("Bau Ost GmbH");
            Assert.Equal(ordner, klient.Ordner);
            Assert.Equal(Leseformat.Monatsjournal, klient.Format);
        }

        /// <summary>Ein Mitarbeiter, unter „Mitarbeiter …“ mit einem Modell angelegt, steht mit diesem Modell im Speicher.</summary>
        [Fact]
        public void NeuerMitarbeiterMitModellWirdGespeichert()
        {
            string modell = null;
            using (var fenster = Hilfen.Hauptfenster())
            {
                // One client is put straight into the window's store so a client exists before the
                // employee dialog opens.
                Hilfen.Feld<Aktenspeicher>(fenster, "speicher").KlientenErsetzen(new[] { new Klient { Name = "Muster Bau GmbH" } });
                using (Hilfen.Beantworten(mitarbeiter =>
                {
                    // The inner answerer has to exist before Neu ... is clicked, because that
                    // click shows the new-employee form modally and returns only after it closes.
                    using (Hilfen.Beantworten(neu =>
                    {
                        Hilfen.Feld<TextBox>(neu, "feldName").Text = "Eva Muster";
                        // Picks contract index 0, then from the model list the first entry whose
                        // text lacks All-In, and keeps its text for the final comparison.
                        Hilfen.Feld<ComboBox>(neu, "auswahlVertrag").SelectedIndex = 0;
                        var modelle = Hilfen.Feld<ComboBox>(neu, "auswahlKv");
                        // Entries are matched by their ToString text; First throws if every entry
                        // is an All-In one.
                        modelle.SelectedItem = modelle.Items.Cast<object>().First(m => !m.ToString().Contains("All-In"));
                        modell = modelle.Text;
                        // What the list reports when the user picks an entry.
                        Hilfen.Rufe(neu, "KvGewaehlt", modelle, System.EventArgs.Empty);
                        Hilfen.Klicke(neu, "Speichern");
                    }))
                        Hilfen.Klicke(mitarbeiter, "Neu ...");
                    // Closing the employee list ends the outer dialog, so MitarbeiterOeffnen
                    // returns.
                    Hilfen.Klicke(mitarbeiter, "Schließen");
                }))
                    Hilfen.Rufe(fenster, "MitarbeiterOeffnen");
            }
            // Single shows that exactly one record was saved, the new employee.
            var akte = new Aktenspeicher(Aktenspeicher.StandardPfad(), Hilfen.Schluessel).Lies(null).Values.Single();
            Assert.Equal("Eva Muster", akte.Mitarbeiter);
            Assert.Equal(modell, akte.Modell.Vorlage.Name);
        }

        /// <summary>Ein geänderter Wochentag im Modell rechnet den eingelesenen Mitarbeiter neu.</summary>
        [Fact]
        public void GeaendertesModellRechnetNeu()
        {
            using (var fenster = Hilfen.Hauptfenster())
            {
                // One answer is queued for each new-employee prompt the read may show; a step that
                // is not needed is never used.
                using (Hilfen.Beantworten(Einlesen.NeuerMitarbeiter, Einlesen.NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { Hilfen.Datei("Max.zeitnachweis", Einlesen.Handzettel) } });
                using (Hilfen.Beantworten(modelle =>
                {
                    ((Modellvorlage)Hilfen.Feld<PropertyGrid>(modelle, "raster").SelectedObject).Montag = System.TimeSpan.FromHours(6);
                    // What the grid reports after an edit.
                    Hilfen.Rufe(modelle, "Geaendert");
                    // Übernehmen is clicked before Schließen, so the change is applied while the
                    // model dialog is still open.
                    Hilfen.Klicke(modelle, "Übernehmen");
                    Hilfen.Klicke(modelle, "Schließen");
                }))
                    Hilfen.Rufe(fenster, "ModelleOeffnen");

                // The first row of the surcharge grid; column 3 must show the new six Monday hours
                // in German format, 6,00.
                var montag = Hilfen.Feld<DataGridView>(fenster, "gitterZuschlag").Rows[0];
                Assert.Equal("02.03.2026", montag.Cells[0].Value);
                Assert.Equal("6,00", montag.Cells[3].Value);
            }
        }

        /// <summary>Eine Auszahlung auf Wunsch aus „Monatsangaben …“ wird gespeichert und steht im Bericht.</summary>
        [Fact]
        public void AuszahlungAufWunschStehtImBericht()
        {
            // The width is captured inside the dialog step and checked only after the window is
            // gone.
            int breite = 0;
            using (var fenster = Hilfen.Hauptfenster())
            {
                using (Hilfen.Beantworten(Einlesen.NeuerMitarbeiter, Einlesen.NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { Hilfen.Datei("Max.zeitnachweis", Einlesen.Handzettel) } });
                using (Hilfen.Beantworten(monat =>
                {
                    // The date picker's width is recorded; it must be at least 180 pixels.
                    breite = Hilfen.Feld<DateTimePicker>(monat, "feldGleitzeitAm").Width;
                    Hilfen.Feld<NumericUpDown>(monat, "feldAusbezahlt").Value = 2m;
                    Hilfen.Klicke(monat, "Speichern");
                }))
                    Hilfen.Rufe(fenster, "KnopfMonat_Click", null, System.EventArgs.Empty);
                // The copy dialog's Kopieren button puts the report on the clipboard, which the
                // check below reads.
                using (Hilfen.Beantworten(auswahl => Hilfen.Klicke(auswahl, "Kopieren")))
                    Hilfen.Rufe(fenster, "KnopfKopieren_Click", null, System.EventArgs.Empty);
            }
            Assert.True(breite >= 180, "Breite " + breite);
            // 2,00 is the value entered above, written with two decimals and a comma under the
            // de-AT culture set by Hauptfenster.
            Assert.Contains("Auf Wunsch des Mitarbeiters werden 2,00 Std. aus dem Zeitguthaben ausbezahlt", Clipboard.GetText());
            // A fresh store reads back the two paid-out hours for the sheet's month, so the amount
            // reached the file as well as the report.
            Assert.Equal(2m, new Aktenspeicher(Aktenspeicher.StandardPfad(), Hilfen.Schluessel).Lies(null).Values.Single().AusbezahltIm(new System.DateTime(2026, 3, 1)));
        }

        /// <summary>Ein Muster aus dem Assistenten behält beim Speichern Kopfbeschriftung und Kürzel.</summary>
        [Fact]
        public void MusterAusDemAssistentenBehaeltKopfUndKuerzel()
        {
            // Semicolon CSV with a name line, a column header and two day rows; the second row
            // uses a code word that the pattern maps to an absence type.
            string csv = Hilfen.Datei("maerz.csv", "Name;Max Mustermann\nDatum;Art;Von;Bis;Pause\n02.03.2026;Arbeit;07:00;15:30;0:30\n03.03.2026;Kranksein;;;\n");
            // Wizard step: load the sample, name the pattern, choose layout 0, map the name
            // header, add one code row and save.
            System.Action<Form> assistent = muster =>
            {
                ((MusterFenster)muster).BeispielLaden(csv);
                Hilfen.Feld<TextBox>(muster, "feldName").Text = "Zeitsystem";
                Hilfen.Feld<ComboBox>(muster, "auswahlAufbau").SelectedIndex = 0;
                // The name field's header combo gets the label text that begins the first CSV
                // line.
                Hilfen.Feld<Dictionary<Musterfeld, ComboBox>>(muster, "kopfAuswahl")[Musterfeld.Name].Text = "Name";
                var kuerzel = Hilfen.Feld<DataGridView>(muster, "gitterKuerzel");
                // Rows.Add returns the index of the new row, which is used to fetch that row.
                var zeile = kuerzel.Rows[kuerzel.Rows.Add()];
                zeile.Cells[0].Value = "Kranksein";
                zeile.Cells[1].Value = "Krankheit";
                Hilfen.Klicke(muster, "Speichern");
            };
            using (var fenster = Hilfen.Hauptfenster())
            using (Hilfen.Beantworten(verwaltung =>
            {
                // Mono's timer does not tick again while its own handler waits for the nested window.
                using (Hilfen.Beantworten(assistent))
                    Hilfen.Klicke(verwaltung, "Neu …");
                // Übernehmen in the pattern list stores the new pattern, which Gespeichert then
                // reads back.
                Hilfen.Klicke(verwaltung, "Übernehmen");
            }))
                Hilfen.Rufe(fenster, "LesemusterVerwalten");

            // Indexing throws when no pattern was saved under this name.
            var gespeichert = Gespeichert().Lesemuster["Zeitsystem"];
            Assert.Equal("Name", gespeichert.Kopf[Musterfeld.Name]);
            Assert.Contains(gespeichert.Kuerzel, k => k.Text == "Kranksein" && k.Art == "Krankheit");
        }

        /// <summary>Eine kopierte Vorlage mit eingetippter Gehaltstabelle und geänderter Nachtzulage kommt so in den Speicher.</summary>
        [Fact]
        public void KopierteVorlageBehaeltTabelleUndNachtzulage()
        {
            string name = null;
            using (var fenster = Hilfen.Hauptfenster())
            using (Hilfen.Beantworten(vorlagen =>
            {
                // The copy becomes the grid's selected object; its name is kept so it can be found
                // in the store afterwards.
                Hilfen.Klicke(vorlagen, "Neu als Kopie");
                var kopie = (Kollektivvertrag)Hilfen.Feld<PropertyGrid>(vorlagen, "raster").SelectedObject;
                name = kopie.Name;
                kopie.NachtzulageBetrag = 3.25m;
                var tabelle = Hilfen.Feld<DataGridView>(vorlagen, "gitterTabelle");
                // Two salary rows that differ only by step; both must survive, which is why the
                // count checked below is 2.
                foreach (string stufe in new[] { "1", "2" })
                {
                    var zeile = tabelle.Rows[tabelle.Rows.Add()];
                    // Cells are addressed by column name and filled with German-formatted text,
                    // the way a user would type them.
                    zeile.Cells["ab"].Value = "01.01.2026";
                    zeile.Cells["gruppe"].Value = "A";
                    zeile.Cells["stufe"].Value = stufe;
                    zeile.Cells["betrag"].Value = "2500,00";
                }
                Hilfen.Klicke(vorlagen, "Übernehmen");
            }))
                Hilfen.Rufe(fenster, "KollektivvertraegeOeffnen");

            var vorlage = Gespeichert().Vorlagen[name];
            Assert.Equal(3.25m, vorlage.NachtzulageBetrag);
            Assert.Equal(2, vorlage.Gehaltstabelle.Zeilen.Count);
        }
        /// <summary>Das All-In-Gehalt, im eigenen Feld des Modellfensters eingetragen, steht danach in der Akte.</summary>
        [Fact]
        public void AllInGehaltAusDemModellfensterKommtInDieAkte()
        {
            using (var fenster = Hilfen.Hauptfenster())
            {
                using (Hilfen.Beantworten(Einlesen.NeuerMitarbeiter, Einlesen.NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { Hilfen.Datei("Max.zeitnachweis", Einlesen.Handzettel) } });
                // The single evaluation from the read; its record is checked after the model
                // dialog closes.
                var auswertung = Hilfen.Feld<List<Auswertung>>(fenster, "auswertungen").Single();
                int breite = 0;
                // Model dialog step: record the All-In field width, set the salary and the
                // collective-agreement minimum, and save.
                using (Hilfen.Beantworten(modell =>
                {
                    var gehalt = Hilfen.Feld<NumericUpDown>(modell, "feldAllInGehalt");
                    breite = gehalt.Width;
                    gehalt.Value = 3200m;
                    Hilfen.Feld<NumericUpDown>(modell, "feldKvMindestgehalt").Value = 2800m;
                    Hilfen.Klicke(modell, "Speichern");
                }))
                    Hilfen.Rufe(fenster, "ModellBearbeiten", auswertung);

                // The All-In field must be at least 120 pixels wide.
                Assert.True(breite >= 120, "Breite " + breite);
                // The same Auswertung object passed to ModellBearbeiten now holds the entered
                // salary in its record's model.
                Assert.Equal(3200m, auswertung.Akte.Modell.AllInGehalt);
            }
        }
    }
}
