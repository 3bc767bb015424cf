/*
 * Tests reading time sheets end to end through the main window. Each test writes input files with
 * Hilfen, opens HauptFenster, calls the window's handlers by name with Hilfen.Rufe, and checks the
 * results by reading its fields: the list of evaluations, the grids and the total label. Windows
 * that a call opens are answered by the handlers given to Hilfen.Beantworten, which must be active
 * around that call. A few tests call the readers (MonatsjournalLeser, Zeitnachweise) directly. In
 * most fixtures the one Sunday shift, 08.03. from 18:00 to 23:00, gives the expected 5 hours.
 */
using System.Linq;
using System.Windows.Forms;
using TalraRio.Kern;
using Xunit;

namespace TalraRio.Tests
{
    public class Einlesen
    {
        /// <summary>
        /// Rows: 02.03. and 09.03. from 07:00 to 15:30 with a 0.50 pause; 03.03. marked U with no
        /// times; Saturday 07.03. from 08:00 to 12:00; Sunday 08.03. from 18:00 to 23:00. The
        /// Klient line supplies the client name that the choice window is expected to propose.
        /// </summary>
        internal const string Handzettel = "TalraRio-Zeitnachweis, von Hand erfasst\nKlient;Muster Bau GmbH\nMitarbeiter;Max Mustermann\nPersonalnummer;10234\nMonat;2026-03\n"
            + "Tag;Von;Bis;Von2;Bis2;Pause;Kuerzel\n2026-03-02;07:00;15:30;;;0.50;\n2026-03-03;;;;;0.00;U\n2026-03-07;08:00;12:00;;;0.00;\n"
            + "2026-03-08;18:00;23:00;;;0.00;\n2026-03-09;07:00;15:30;;;0.50;\n";

        /// <summary>
        /// The same sheet for a second employee. Only the name and the personnel number change, so
        /// two files give two separate entries with identical times.
        /// </summary>
        static readonly string HandzettelEva = Handzettel.Replace("Max Mustermann", "Eva Muster").Replace("10234", "10235");

        /// <summary>Die Antwort auf „Neuer Mitarbeiter“: der erste Kollektivvertrag und das erste Modell.</summary>
        internal static void NeuerMitarbeiter(Form fenster)
        {
            // Picks the first entry in every combo box of the window, then confirms. Used wherever
            // a test expects the new-employee window to appear.
            foreach (var auswahl in Hilfen.Alle(fenster).OfType<ComboBox>()) auswahl.SelectedIndex = 0;
            Hilfen.Klicke(fenster, "Übernehmen");
        }

        [Fact]
        public void UnbekannterKlientWirdImFensterGewaehlt()
        {
            string datei = Hilfen.Datei("Max.zeitnachweis", Handzettel);
            string angeboten = null;
            using (var fenster = Hilfen.Hauptfenster())
            {
                // The first handler records the window's type name and the text of its single
                // combo box before confirming, for the assertion below. The call passes a
                // string[][], so the params array holds one string[], and DateienLesen receives
                // the whole path list as its single argument. A bare string[] would be taken as
                // the argument array itself and spread into separate string arguments.
                using (Hilfen.Beantworten(wahl => { angeboten = wahl.GetType().Name + ":" + Hilfen.Alle(wahl).OfType<ComboBox>().Single().Text; Hilfen.Klicke(wahl, "Übernehmen"); },
                    NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { datei } });

                // Expects the client choice window, proposing the name from the Klient line of the
                // sheet.
                Assert.Equal("KlientWahlFenster:Muster Bau GmbH", angeboten);
                var liste = Hilfen.Feld<DataGridView>(fenster, "gitterMitarbeiter");
                Assert.Contains(liste.Rows.Cast<DataGridViewRow>(), r => r.Cells.Cast<DataGridViewCell>().Any(c => "Max Mustermann".Equals(c.Value)));
                // 5 h on Sunday 08.03. inside the window before Monday 07:00.
                Assert.StartsWith("Ersatzruhe gesamt: 5,00 Std.", Hilfen.Feld<Label>(fenster, "schriftSumme").Text);
                // The chosen client has been stored, so the window's Aktenspeicher finds it by
                // name.
                Assert.NotNull(Hilfen.Feld<Aktenspeicher>(fenster, "speicher").KlientZu("Muster Bau GmbH"));
            }
        }
    
        /// <summary>
        /// Eine Zeit in „Gelesene Zeiten“ von Hand berichtigt: neu gerechnet, und das Gitter bleibt danach bedienbar.
        /// Eine bloße Zahl ist keine Uhrzeit und wird zurückgewiesen.
        /// </summary>
        [Fact]
        public void BerichtigteZeitRechnetNeu()
        {
            string max = Hilfen.Datei("Max.zeitnachweis", Handzettel);
            string eva = Hilfen.Datei("Eva.zeitnachweis", HandzettelEva);
            var fehler = new System.Collections.Generic.List<System.Exception>();
            // Exceptions thrown in UI event handlers while messages are pumped are collected here
            // and checked together at the end. ThreadException is static, so the handler is
            // removed in finally; otherwise it would stay attached for later tests.
            System.Threading.ThreadExceptionEventHandler melden = (s, e) => fehler.Add(e.Exception);
            Application.ThreadException += melden;
            try
            {
                using (var fenster = Hilfen.Hauptfenster())
                {
                    fenster.Show();
                    using (Hilfen.Beantworten(NeuerMitarbeiter, NeuerMitarbeiter, NeuerMitarbeiter, NeuerMitarbeiter))
                        Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { max, eva } });
                    var zeiten = Hilfen.Feld<DataGridView>(fenster, "gitterZeiten");
                    int bis = Hilfen.Feld<DataGridViewColumn>(fenster, "spalteBis").Index;
                    // Edits the Bis cell of a row the way a user would: start editing, replace the
                    // editor text, then move to row 0 so the grid ends the edit and commits or
                    // rejects the value. For row 0 itself the current cell would not change and
                    // nothing would be committed. The DoEvents calls let work queued by the commit
                    // run before the asserts.
                    System.Action<int, string> tippe = (zeile, text) =>
                    {
                        zeiten.CurrentCell = zeiten.Rows[zeile].Cells[bis];
                        zeiten.BeginEdit(true);
                        zeiten.EditingControl.Text = text;
                        zeiten.CurrentCell = zeiten.Rows[0].Cells[bis];
                        for (int i = 0; i < 5; i++) Application.DoEvents();
                    };
                    // Sunday 18:00 to 22:00 instead of 23:00.
                    tippe(3, "22:00");
                    Assert.StartsWith("Ersatzruhe gesamt: 9,00 Std.", Hilfen.Feld<Label>(fenster, "schriftSumme").Text);
                    // Row 3 is Sunday 08.03. Its Tag holds the Zeitzeile, so this checks that the
                    // model object took the new time, not only the cell text.
                    var sonntag = (Zeitzeile)zeiten.Rows[3].Tag;
                    Assert.Equal(new System.TimeSpan(22, 0, 0), sonntag.Bis);

                    // A bare number such as 16 is not a time, and the message that reports it is
                    // closed. The loop keeps pumping for about 600 ms inside the using block, so a
                    // message shown during that time is still answered.
                    using (Hilfen.Beantworten(meldung => meldung.Close()))
                    {
                        tippe(3, "16");
                        for (int i = 0; i < 10; i++) { System.Threading.Thread.Sleep(60); Application.DoEvents(); }
                    }
                    // The rejected input leaves the earlier 22:00 in place.
                    Assert.Equal(new System.TimeSpan(22, 0, 0), sonntag.Bis);

                    // Leaves an edit open in row 2 and then switches to the second employee in the
                    // list. Any exception this raises in a handler lands in fehler and fails the
                    // final assertion.
                    zeiten.CurrentCell = zeiten.Rows[2].Cells[bis];
                    zeiten.BeginEdit(true);
                    var liste = Hilfen.Feld<DataGridView>(fenster, "gitterMitarbeiter");
                    liste.CurrentCell = liste.Rows[1].Cells[1];
                    Application.DoEvents();
                }
            }
            finally
            {
                Application.ThreadException -= melden;
            }
            Assert.Empty(fehler);
        }

        /// <summary>Ein Text-PDF „Zeitnachweis“ wie im Beispiel: Max Mustermann mit 5,00 Std. Ersatzruhe.</summary>
        [Fact]
        public void ZeitnachweisAlsPdf()
        {
            // These strings become the text of the PDF. Row 8 SO, 18:00 to 23:00 with 5,00 hours,
            // is what yields the expected total of 5.
            string pdf = Hilfen.Pdf("Max.pdf", "Zeitnachweis", "Muster Bau GmbH, Industriestrasse 1, 4020 Linz", "Max Mustermann", "Personalnummer 10234", "Zeitraum 01.03.2026 - 31.03.2026",
                "Tag WT Beschreibung von bis Std. Pause NetAn Soll Abw. UE GLZ", "2 MO Arbeit 07:00 15:30 8,00 0,50 8,00 7,70 0,00 0,00 0,30",
                "3 DI Urlaub 0,00 0,00 0,00 7,70 7,70 0,00 0,00", "7 SA Arbeit 08:00 12:00 4,00 0,00 4,00 0,00 0,00 0,00 4,00",
                "8 SO Arbeit 18:00 23:00 5,00 0,00 5,00 0,00 0,00 0,00 5,00", "9 MO Arbeit 07:00 15:30 8,00 0,50 8,00 7,70 0,00 0,00 0,30");
            using (var fenster = Hilfen.Hauptfenster())
            {
                using (Hilfen.Beantworten(NeuerMitarbeiter, NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { pdf } });
                // Exactly one evaluation is expected, with the name and personnel number read from
                // the text lines.
                var auswertung = Hilfen.Feld<System.Collections.Generic.List<Auswertung>>(fenster, "auswertungen").Single();
                Assert.Equal("Max Mustermann", auswertung.Mitarbeiter);
                Assert.Equal("10234", auswertung.Daten.Personalnummer);
                Assert.Equal(5m, auswertung.Ergebnis.Summe);
            }
        }

        /// <summary>Ein Text-PDF „Monatsjournal“ mit zwei Mitarbeitern: beide mit ihrer eigenen Ersatzruhe.</summary>
        [Fact]
        public void MonatsjournalAlsPdf()
        {
            // Two employee blocks, each closed by its Monatssumme line. Max's Sunday from 18:00 to
            // 23:00 gives 5 hours and Eva's from 20:00 to 23:00 gives 3. Each Monday of Max spans
            // two lines, the second without a date.
            string pdf = Hilfen.Pdf("Journal.pdf", "Monatsjournal", "Zeitraum von 01.03.2026 bis 31.03.2026", "NB = Normalbuchung RZ = Reisezeit ZA = Zeitausgleich URL = Urlaub",
                "1023 Mustermann, Max Vollzeit", "Mo. 02.03. NB 07:00 - 11:30 7:42 8:00 0:18", "NB 12:00 - 15:30", "Sa. 07.03. NB 08:00 - 12:00 0:00 4:00 4:00",
                "So. 08.03. NB 18:00 - 23:00 0:00 5:00 5:00", "Mo. 09.03. NB 07:00 - 11:30 7:42 8:00 0:18", "NB 12:00 - 15:30",
                "Monatssumme: 15:24 25:00 9:36 0:00 9:36 0:00 0:00 0:00 0:00 0:00",
                "1024 Muster, Eva Vollzeit", "So. 08.03. NB 20:00 - 23:00 0:00 3:00 3:00", "Mo. 09.03. NB 07:00 - 15:00 8:00 8:00 0:00",
                "Monatssumme: 8:00 11:00 3:00 0:00 3:00 0:00 0:00 0:00 0:00 0:00");
            using (var fenster = Hilfen.Hauptfenster())
            {
                // The journal names no client: it is typed in the choice.
                using (Hilfen.Beantworten(wahl => { Hilfen.Alle(wahl).OfType<ComboBox>().Single().Text = "Muster Bau GmbH"; Hilfen.Klicke(wahl, "Übernehmen"); }, NeuerMitarbeiter, NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { pdf } });
                // ToDictionary would throw on two evaluations with the same name. The keys are
                // matched with Contains, so only part of each name is asserted, not the form the
                // reader writes it in.
                var summen = Hilfen.Feld<System.Collections.Generic.List<Auswertung>>(fenster, "auswertungen").ToDictionary(a => a.Mitarbeiter, a => a.Ergebnis.Summe);
                Assert.Equal(2, summen.Count);
                Assert.Equal(5m, summen.Single(p => p.Key.Contains("Max")).Value);
                Assert.Equal(3m, summen.Single(p => p.Key.Contains("Eva")).Value);
            }
        }

        /// <summary>Drei Tage zu 7:20 ergeben die Monatssumme 22:00 genau, auch wenn jeder Tag auf 7,33 Std. gerundet ist.</summary>
        [Fact]
        public void MonatsjournalSummeInGanzenMinuten()
        {
            // Each day is 7:20, or 440 minutes, and 3 × 440 = 1320 minutes is exactly the 22:00 in
            // the Monatssumme line. Summed as hours rounded to 7,33, the days would give 21,99. An
            // empty warning list therefore shows the comparison with the month total is made in
            // whole minutes.
            var monat = new MonatsjournalLeser().Auswerten(new System.Collections.Generic.List<string> { "Zeitraum von 01.03.2026 bis 31.03.2026",
                "1023 Mustermann, Max Vollzeit", "Mo. 02.03. NB 07:00 - 14:20 7:20 7:20 0:00", "Di. 03.03. NB 07:00 - 14:20 7:20 7:20 0:00",
                "Mi. 04.03. NB 07:00 - 14:20 7:20 7:20 0:00", "Monatssumme: 22:00 22:00 0:00 0:00 0:00 0:00 0:00 0:00 0:00 0:00" }).Single();
            Assert.Equal(3, monat.Daten.Zeilen.Count);
            Assert.Empty(monat.Warnungen);
        }

        /// <summary>Von Hand erfasste Tage werden als .zeitnachweis gespeichert und gleich mit ihrer Ersatzruhe gelesen.</summary>
        [Fact]
        public void VonHandErfasstUndGelesen()
        {
            // Writes an empty helper file only to learn the folder Hilfen uses for test files.
            string ordner = System.IO.Path.GetDirectoryName(Hilfen.Datei("x", string.Empty));
            // Finds the internal type TalraRio.Ansicht by reflection and calls its static Schreibe
            // to set Handeingabe.Ordner to that folder. The expected path below depends on this
            // setting.
            typeof(HauptFenster).Assembly.GetType("TalraRio.Ansicht").GetMethod("Schreibe").Invoke(null, new object[] { "Handeingabe.Ordner", ordner });
            using (var fenster = Hilfen.Hauptfenster())
            {
                // The handler fills the hand-entry window. The call passes new object[] { null }
                // so HandzettelErfassen gets one null argument; a bare null would be taken as the
                // whole argument array.
                using (Hilfen.Beantworten(hand =>
                {
                    Hilfen.Feld<ComboBox>(hand, "auswahlKlient").Text = "Muster Bau GmbH";
                    Hilfen.Feld<DateTimePicker>(hand, "waehlerMonat").Value = new System.DateTime(2026, 3, 1);
                    Hilfen.Feld<ComboBox>(hand, "auswahlMitarbeiter").Text = "Max Mustermann";
                    var tage = Hilfen.Feld<DataGridView>(hand, "tabelle");
                    foreach (string[] tag in new[] { "2 0700 1530", "8 1800 2300", "9 0700 1530" }.Select(t => t.Split(' ')))
                    {
                        // Rows are indexed by day minus one. Columns 2 and 3 take start and end as
                        // four digits without a colon; day 8 gets 1800 and 2300, the 5-hour Sunday
                        // shift.
                        tage.Rows[int.Parse(tag[0]) - 1].Cells[2].Value = tag[1];
                        tage.Rows[int.Parse(tag[0]) - 1].Cells[3].Value = tag[2];
                    }
                    Hilfen.Klicke(hand, "Speichern und schließen");
                }, NeuerMitarbeiter, NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "HandzettelErfassen", new object[] { null });

                var auswertung = Hilfen.Feld<System.Collections.Generic.List<Auswertung>>(fenster, "auswertungen").Single();
                // The saved file is named from client, employee and month, in the folder set
                // above.
                Assert.Equal(System.IO.Path.Combine(ordner, "Muster Bau GmbH Max Mustermann 2026-03.zeitnachweis"), auswertung.Datei);
                Assert.Equal(5m, auswertung.Ergebnis.Summe);
            }
        }

        /// <summary>Ein Lesemuster für CSV mit den Spalten Datum, Art, Von und Bis.</summary>
        static Lesemuster CsvMuster()
        {
            // Each entry maps a field to its column heading in the file.
            var muster = new Lesemuster { Name = "Zeitsystem CSV", Quelle = Musterquelle.Tabelle };
            muster.Spalten[Musterfeld.Datum] = "Datum";
            muster.Spalten[Musterfeld.Beschreibung] = "Art";
            muster.Spalten[Musterfeld.Beginn] = "Von";
            muster.Spalten[Musterfeld.Ende] = "Bis";
            return muster;
        }

        /// <summary>
        /// Ein Lesemuster für eine CSV-Ausgabe, als Datei über das Lesemuster-Fenster übernommen, liest danach
        /// eine CSV-Datei dieses Aufbaus im Hauptfenster.
        /// </summary>
        [Fact]
        public void CsvLiestUeberEinLesemuster()
        {
            // Adds a pause column and two header lines: the value after Name; gives the employee,
            // and the value after Firma; gives the client.
            var muster = CsvMuster();
            muster.Spalten[Musterfeld.Pause] = "Pause";
            muster.Kopf[Musterfeld.Name] = "Name";
            muster.Kopf[Musterfeld.Klient] = "Firma";
            // The pattern is written as JSON with the ending Lesemuster.Endung, so the management
            // window can import it.
            string musterdatei = Hilfen.Datei("Zeitsystem CSV" + Lesemuster.Endung, muster.ZuJson());
            // Four rows, including a vacation day with no times. Only Sunday 08.03. from 18:00 to
            // 23:00 adds to the total, giving 5 hours.
            string csv = Hilfen.Datei("maerz.csv", "Firma;Muster Bau GmbH\nName;Max Mustermann\nDatum;Art;Von;Bis;Pause\n"
                + "02.03.2026;Arbeit;07:00;15:30;0:30\n03.03.2026;Urlaub;;;\n08.03.2026;Arbeit;18:00;23:00;0:00\n09.03.2026;Arbeit;07:00;15:30;0:30\n");

            using (var fenster = Hilfen.Hauptfenster())
            {
                // Imports the pattern file in the management window and confirms, before any CSV
                // is read.
                using (Hilfen.Beantworten(verwaltung => { Hilfen.Rufe(verwaltung, "Einlesen", musterdatei); Hilfen.Klicke(verwaltung, "Übernehmen"); }))
                    Hilfen.Rufe(fenster, "LesemusterVerwalten");
                using (Hilfen.Beantworten(wahl => Hilfen.Klicke(wahl, "Übernehmen"), NeuerMitarbeiter))
                    Hilfen.Rufe(fenster, "DateienLesen", new[] { new[] { csv } });

                var auswertung = Hilfen.Feld<System.Collections.Generic.List<Auswertung>>(fenster, "auswertungen").Single();
                Assert.Equal("Max Mustermann", auswertung.Mitarbeiter);
                Assert.Equal(4, auswertung.Daten.Zeilen.Count);
                Assert.Equal(5m, auswertung.Ergebnis.Summe);
            }
            // A new Aktenspeicher at the standard path, with the test key, reads back what the
            // window stored. Lies(null) must return exactly one item, and the pattern is kept
            // under its name.
            var gespeichert = new Aktenspeicher(Aktenspeicher.StandardPfad(), Hilfen.Schluessel);
            Assert.Single(gespeichert.Lies(null));
            Assert.True(gespeichert.Lesemuster.ContainsKey("Zeitsystem CSV"));
        }

        /// <summary>
        /// Ein Lesemuster mit dem Monat im Kopf: ein Datum ohne Jahr zählt mit seinem Tag, und die Stunden einer Zeile
        /// ohne Uhrzeit bleiben stehen.
        /// </summary>
        [Fact]
        public void LesemusterMitMonatImKopf()
        {
            var muster = CsvMuster();
            muster.Spalten[Musterfeld.Stunden] = "Std";
            muster.Kopf[Musterfeld.Name] = "Name";
            muster.Kopf[Musterfeld.Monat] = "Monat";
            // The dates lack a year, which comes from the Monat header 03/2026. The second row has
            // no times but 6 in the Std column.
            string csv = Hilfen.Datei("maerz.csv", "Name;Max Mustermann\nMonat;03/2026\nDatum;Art;Von;Bis;Std\n"
                + "02.03.;Arbeit;07:00;15:00;8\n04.03.;Schulung;;;6\n");

            // Reads the file directly through Zeitnachweise.Lies, without a window.
            var zeilen = Zeitnachweise.Lies(csv, Leseformat.Lesemuster, muster, null).Single().Daten.Zeilen;
            Assert.Equal(new[] { 2, 4 }, zeilen.Select(z => z.Datum.Day));
            // The 6 hours of the row without times are kept as StundenLautNachweis.
            Assert.Equal(6m, zeilen[1].StundenLautNachweis);
        }

        /// <summary>
        /// Startdateien werden nach dem Anzeigen gelesen, der Bericht der Angehakten geht in die Zwischenablage, und
        /// „Liste leeren“ bringt den leeren Zustand zurück.
        /// </summary>
        [Fact]
        public void BerichtDerAngehaktenKommtInDieZwischenablage()
        {
            var dateien = new[] { Hilfen.Datei("Max.zeitnachweis", Handzettel), Hilfen.Datei("Eva.zeitnachweis", HandzettelEva) };
            Hilfen.Hauptfenster().Dispose();
            // The files go to the constructor and are read once the window is shown. That is why
            // the answers wrap Show and DoEvents.
            using (var fenster = new HauptFenster(Hilfen.Lizenz(), dateien))
            {
                using (Hilfen.Beantworten(NeuerMitarbeiter, NeuerMitarbeiter, NeuerMitarbeiter, NeuerMitarbeiter))
                {
                    fenster.Show();
                    Application.DoEvents();
                }
                var liste = Hilfen.Feld<DataGridView>(fenster, "gitterMitarbeiter");
                // Ticks the check cell in column 0 for Eva's row only and leaves Max unticked.
                liste.Rows.Cast<DataGridViewRow>().Single(r => "Eva Muster".Equals(r.Cells[1].Value)).Cells[0].Value = true;
                // The copy handler opens a selection window, answered with its Kopieren button.
                // The clipboard must then name Eva and Ersatzruhe but not Max.
                using (Hilfen.Beantworten(auswahl => Hilfen.Klicke(auswahl, "Kopieren")))
                    Hilfen.Rufe(fenster, "KnopfKopieren_Click", null, System.EventArgs.Empty);
                string text = Clipboard.GetText();
                Assert.Contains("Eva Muster", text);
                Assert.Contains("Ersatzruhe", text);
                Assert.DoesNotContain("Max Mustermann", text);

                // Clearing the list empties the employee grid and resets the total label to 0,00
                // hours.
                Hilfen.Klicke(fenster, "Liste leeren");
                Assert.Equal(0, liste.Rows.Count);
                Assert.Equal("Ersatzruhe gesamt: 0,00 Std.", Hilfen.Feld<Label>(fenster, "schriftSumme").Text);
            }
        }
    }
}
