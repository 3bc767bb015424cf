/*
 * Stores employee records together with collective-agreement templates, working-time models, read
 * patterns and clients in one file: a header line naming the layout, followed by Base64 of an
 * encrypted payload. Lies decrypts that payload, through ProtectedData for the format-1 header or
 * through Datentresor for the other two accepted headers. It then parses either the "Fassung;3"
 * record lines or the flat rows, and finally turns the stored names into shared object references
 * for templates, models and clients. Schreibe writes only the current header with a format-3
 * payload built by InhaltFassung3, first to a temporary file that then takes the place of the
 * target. Both directions share state: Gesperrt blocks writing after a failed read, Kennwort is
 * reused for encryption, and bekannteAkten holds the records last read or written, which the
 * in-use checks consult.
 */
using System.Linq;
using M_Tools;

namespace TalraRio.Kern
{
    /// <summary>
    /// Legt die Arbeitszeitmodelle und die Kollektivvertragsvorlagen auf die Platte. Der Inhalt liegt im
    /// Datentresor des Bausteins M_Tools: an den eigenen Datenschlüssel gebunden und — auf Wunsch — mit
    /// einem Kennwort zusätzlich gesichert.
    /// </summary>
    public class Aktenspeicher
    {
        /// <summary>
        /// Header whose payload Lies passes to LiesFassung1, which unprotects it with ProtectedData
        /// for the current Windows account; every other accepted header goes to Datentresor.
        /// </summary>
        private const string KennungAlt = "Ersatzruhe-Arbeitszeitmodelle;verschluesselt;1";
        /// <summary>
        /// Accepted second header; Lies handles it exactly like Kennung, through LiesFassung2.
        /// </summary>
        private const string KennungAlt2 = "Ersatzruhe-Arbeitszeitmodelle;verschluesselt;2";
        /// <summary>
        /// Kennung des aktuellen Datenbereichs: verschlüsselter Inhalt im Datentresor, an den
        /// Datenschlüssel des Programms und — auf Wunsch — ein Kennwort gebunden.
        /// </summary>
        private const string Kennung = "TalraRio-Arbeitszeitmodelle;verschluesselt;2";
        /// <summary>
        /// Column header of the flat row layout, eleven columns, which matches the minimum field
        /// count in AusZeile; Lies skips rows equal to this text when it reads that layout.
        /// </summary>
        private const string Kopfzeile =
            "Klient;Mitarbeiter;SVNr;Personalnummer;" +
            "Gleitzeit;Tagesgrenze;Normalarbeitszeit;Wochenstunden;MehrarbeitBis;SamstagImRahmen;SamstagBis";
        /// <summary>
        /// Marker that must be the first non-empty line of the decrypted payload to select the
        /// record-type parser; any other first line makes Lies treat the whole payload as flat
        /// rows.
        /// </summary>
        private const string Inhaltsfassung3 = "Fassung;3";

        private readonly string pfad;
        /// <summary>
        /// The key Datentresor binds the payload to: checked by LiesFassung2 before any password
        /// prompt and used for every encryption in Schreibe.
        /// </summary>
        private byte[] datenschluessel;
        /// <summary>
        /// Set only when LiesFassung1 succeeds; the next successful Schreibe makes a single backup
        /// copy and then clears it.
        /// </summary>
        private bool alteFassung;
        /// <summary>
        /// True when the payload just read contained no model lines; the next successful Schreibe
        /// makes a single ".vor-modellen" backup and then clears it.
        /// </summary>
        private bool ohneModelle;
        /// <summary>
        /// Keys are trimmed pattern names, compared case-insensitively under the current culture,
        /// so "Muster" and "muster " share one entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Lesemuster> lesemuster =
            new System.Collections.Generic.Dictionary<string, Lesemuster>(
                System.StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Empty means "no models in the data"; the Modelle getter then fills in the built-in
        /// starter models when it is first accessed.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Modellvorlage> modelle =
            new System.Collections.Generic.Dictionary<string, Modellvorlage>(
                System.StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Temporary map from a stand read from the file to its model name. LiesFassung3Inhalt
        /// fills it, and ModelleVerknuepfen consumes it and clears it, because models can be
        /// resolved only once all lines are read.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Arbeitszeitmodell, string> standModell =
            new System.Collections.Generic.Dictionary<Arbeitszeitmodell, string>();
        /// <summary>
        /// Unlike the other directories, Lies does not reset this one, so templates from an earlier
        /// read remain unless a later read brings the same name.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Kollektivvertrag> vorlagen =
            new System.Collections.Generic.Dictionary<string, Kollektivvertrag>(
                System.StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Records from the last Lies or Schreibe; ModellWirdVerwendet and WirdVerwendet search
        /// these, not the caller's current list.
        /// </summary>
        private System.Collections.Generic.List<Mitarbeiterakte> bekannteAkten =
            new System.Collections.Generic.List<Mitarbeiterakte>();
        private System.Collections.Generic.Dictionary<string, Klient> klienten =
            new System.Collections.Generic.Dictionary<string, Klient>(
                System.StringComparer.CurrentCultureIgnoreCase);

        /// <summary>Die Ablage am Standardpfad neben dem Programm.</summary>
        public Aktenspeicher(byte[] datenschluessel)
            : this(StandardPfad(), datenschluessel)
        {
        }

        /// <summary>Ablage und Datenschlüssel ausdrücklich gesetzt.</summary>
        public Aktenspeicher(string pfad, byte[] datenschluessel)
        {
            this.pfad = pfad;
            this.datenschluessel = datenschluessel;
        }

        /// <summary>Ersetzt den Datenschlüssel für die folgenden Schreibvorgänge.</summary>
        public void NeuerDatenschluessel(byte[] schluessel)
        {
            // The new key applies to the next Schreibe and also to the key check of any later
            // Lies.
            datenschluessel = schluessel;
        }

        /// <summary>
        /// Der Pfad der Ablage neben dem Programm.
        /// </summary>
        public static string StandardPfad()
        {
            // Always the application's base directory with a fixed file name, so each installation
            // folder has its own store.
            return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,
                "arbeitszeitmodelle.csv");
        }

        public string Pfad { get { return pfad; } }

        /// <summary>
        /// Die Meldung, wenn die Datei nicht gelesen werden konnte.
        /// </summary>
        public string Fehler { get; private set; }

        /// <summary>
        /// Das Kennwort des Datenbereichs: im Speicher aus dem Lesen oder aus dem Setzen, nicht gespeichert.
        /// Spätere Schreibvorgänge verwenden es von selbst.
        /// </summary>
        public string Kennwort { get; private set; }

        /// <summary>Mit eigenem Kennwort geschützt?</summary>
        public bool MitKennwort
        {
            // An empty string counts as "no password", the same as null.
            get { return !string.IsNullOrEmpty(Kennwort); }
        }

        /// <summary>
        /// Der Datenbereich bleibt unverändert wie angetroffen: nicht lesbar, nicht überschreibbar.
        /// </summary>
        public bool Gesperrt { get; private set; }

        /// <summary>
        /// Die gelesene Datei ist noch die bisherige Fassung. Sie wird erst beim ersten Speichern
        /// umgestellt; die alte Datei wird dabei beiseitegelegt.
        /// </summary>
        public bool MussUmstellen
        {
            get { return alteFassung; }
        }

        /// <summary>Setzen, ändern oder entfernen des eigenen Kennworts: speichert sofort neu. Misslingt
        /// das Speichern, gilt wieder das alte Kennwort.</summary>
        public bool SetzeKennwort(string neu, System.Collections.Generic.IEnumerable<Mitarbeiterakte> akten)
        {
            // The old value is kept so that after a failed write the password in memory still
            // matches the file on disk.
            string alt = Kennwort;
            // An empty input removes the password: it is stored as null, so MitKennwort turns
            // false and Schreibe passes null to Verschluesseln.
            Kennwort = string.IsNullOrEmpty(neu) ? null : neu;
            // Schreibe also returns false when Gesperrt is set, so a password cannot be changed on
            // a file that could not be read.
            if (Schreibe(akten))
            {
                return true;
            }
            Kennwort = alt;
            return false;
        }

        /// <summary>
        /// Die Mitarbeiterakten. Ist die Datei nicht da, so ist einfach noch nichts erfasst: leere Menge.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, Mitarbeiterakte> Lies(
            System.Func<bool, string> frageKennwort)
        {
            // Error and lock are reset at the start of every read, so the outcome of an earlier
            // read does not block this one.
            Fehler = string.Empty;
            Gesperrt = false;
            // The records are keyed ordinally on Schluessel, so keys that differ only in case stay
            // separate, unlike the culture-insensitive directories.
            var akten = new System.Collections.Generic.Dictionary<string, Mitarbeiterakte>(
                System.StringComparer.Ordinal);
            // Die Verzeichnisse liegen mit im Datenbereich: vor dem Lesen leer, danach aus der Datei.
            klienten = new System.Collections.Generic.Dictionary<string, Klient>(
                System.StringComparer.CurrentCultureIgnoreCase);
            modelle = new System.Collections.Generic.Dictionary<string, Modellvorlage>(
                System.StringComparer.CurrentCultureIgnoreCase);
            lesemuster = new System.Collections.Generic.Dictionary<string, Lesemuster>(
                System.StringComparer.CurrentCultureIgnoreCase);
            // Any leftover stand-to-model links from an earlier read are discarded before new ones
            // are collected.
            standModell.Clear();
            ohneModelle = false;
            // A missing file is not an error: Gesperrt stays false, so the first Schreibe creates
            // the file. Templates are not completed here; the Vorlagen getter completes them when
            // accessed.
            if (!System.IO.File.Exists(pfad))
            {
                return akten;
            }
            string inhalt;
            try
            {
                // Whole-file read; any IO failure lands in the catch below and locks the store.
                string[] zeilen = System.IO.File.ReadAllLines(pfad, System.Text.Encoding.UTF8);
                // A file with fewer than two lines or an unknown first line is locked rather than
                // read, so Schreibe will not overwrite it.
                if (zeilen.Length < 2 || (zeilen[0] != Kennung && zeilen[0] != KennungAlt2
                    && zeilen[0] != KennungAlt))
                {
                    Fehler = "Die Datei " + System.IO.Path.GetFileName(pfad) + " stammt nicht aus diesem Programm. Sie wurde nicht gelesen und bleibt unverändert.";
                    Gesperrt = true;
                    return akten;
                }
                // All lines after the header are concatenated without separators, because Schreibe
                // breaks the Base64 across lines; invalid Base64 throws FormatException, which is
                // caught below.
                byte[] gesamt = System.Convert.FromBase64String(string.Concat(
                    System.Linq.Enumerable.Skip(zeilen, 1)));
                // Only the format-1 header uses account-bound ProtectedData; both other headers
                // use the key-bound vault.
                if (zeilen[0] == KennungAlt)
                {
                    inhalt = LiesFassung1(gesamt);
                    // Null means LiesFassung1 has already set Fehler and Gesperrt; the caller gets
                    // an empty set.
                    if (inhalt == null)
                    {
                        return akten;
                    }
                }
                else
                {
                    inhalt = LiesFassung2(gesamt, frageKennwort);
                    if (inhalt == null)
                    {
                        return akten;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while reading or decrypting, including a Datentresor exception other
                // than a wrong password, locks the file so it is left as found.
                Fehler = "Die Arbeitszeitmodelle konnte ich nicht lesen: " + ex.Message
                    + " Die Datei bleibt unverändert.";
                Gesperrt = true;
                return akten;
            }
            // The payload is split on '\n' and a trailing '\r' is trimmed from each line; the
            // second filter drops lines that held only '\r'.
            var saetze = inhalt.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(z => z.TrimEnd('\r')).Where(z => z.Length > 0).ToList();
            // The marker is checked against the first non-empty line; its presence selects the
            // record-type parser.
            if (saetze.Count > 0 && saetze[0] == Inhaltsfassung3)
            {
                LiesFassung3Inhalt(saetze, akten);
            }
            else
            {
                // Fassung 2: kein Modellverzeichnis im Datenbereich — die eingebauten Modelle bleiben gültig.
                ohneModelle = true;
                // Each remaining row becomes one record; rows with fewer than 11 fields yield null
                // and are skipped.
                foreach (string zeile in saetze.Where(s => s != Kopfzeile))
                {
                    Mitarbeiterakte akte = AusZeile(zeile);
                    if (akte != null)
                    {
                        // A later row with the same key replaces the earlier record.
                        akten[akte.Schluessel] = akte;
                    }
                }
            }
            // Shipped templates are added before template names are resolved, so Vorlage() below
            // can find them.
            VorlagenErgaenzen();
            // Each stand's template is swapped for the directory instance with the same name, so
            // stands of different records share one object. An unknown name falls back to the
            // NameMetall template through Vorlage(); stands from flat rows have none and are
            // skipped.
            foreach (Arbeitszeitmodell stand in akten.Values
                .SelectMany(a => a.Staende)
                .Where(s => s.Kollektivvertrag != null))
            {
                stand.Kollektivvertrag = Vorlage(stand.Kollektivvertrag.Name);
            }
            // Must run after all records are assembled; it consumes and clears standModell.
            ModelleVerknuepfen(akten.Values);
            // Clients named only in records, with no KL line, are created here.
            KlientenErgaenzen(akten.Values);
            // Becomes the reference set for the in-use checks until the next Schreibe.
            bekannteAkten = akten.Values.ToList();
            return akten;
        }

        /// <summary>Die angelegten Lesemuster — ein frischer Datenbereich liefert leer.</summary>
        public System.Collections.Generic.Dictionary<string, Lesemuster> Lesemuster
        {
            get { return lesemuster; }
        }

        /// <summary>Verzeichnis ersetzen; Muster ohne Namen fallen weg.</summary>
        public void MusterErsetzen(System.Collections.Generic.IEnumerable<Lesemuster> neue)
        {
            // The whole directory is replaced; names are trimmed only for the key, the pattern
            // objects keep their Name unchanged, and a later pattern with the same trimmed name
            // wins.
            lesemuster = new System.Collections.Generic.Dictionary<string, Lesemuster>(
                System.StringComparer.CurrentCultureIgnoreCase);
            foreach (Lesemuster m in neue.Where(m => !string.IsNullOrWhiteSpace(m.Name)))
            {
                lesemuster[m.Name.Trim()] = m;
            }
        }

        /// <summary>Das Muster eines Klienten nach dem Namen am Datensatz — sonst gar keines.</summary>
        public Lesemuster MusterFuer(Klient klient)
        {
            Lesemuster muster;
            // A pattern is returned only for a client whose format is Lesemuster and who has a
            // pattern name; otherwise, or when that name is not stored, the result is null.
            return klient != null && klient.Format == Leseformat.Lesemuster
                && !string.IsNullOrEmpty(klient.Muster)
                && lesemuster.TryGetValue(klient.Muster, out muster) ? muster : null;
        }

        /// <summary>
        /// Die Arbeitszeitmodelle des Datenbereichs. Sind im Datenbereich noch keine: die eingebauten
        /// Vorbilder.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, Modellvorlage> Modelle
        {
            get
            {
                // The built-in models are inserted as soon as the directory is found empty,
                // including after ModelleErsetzen with an empty list, and InhaltFassung3 then
                // writes them as AM lines.
                if (modelle.Count == 0)
                {
                    foreach (Modellvorlage m in Modellvorlage.Startmodelle())
                    {
                        modelle[m.Name] = m;
                    }
                }
                return modelle;
            }
        }

        /// <summary>Das Modell zu einem Namen; kennt der Datenbereich es nicht, das Standardmodell oder
        /// sonst das erste nach dem Namen.</summary>
        public Modellvorlage Modell(string name)
        {
            Modellvorlage modell;
            // The name is trimmed and compared case-insensitively, so " standard " finds a model
            // stored as "Standard".
            if (!string.IsNullOrWhiteSpace(name) && Modelle.TryGetValue(name.Trim(), out modell))
            {
                return modell;
            }
            // Fallback order: the NameMetall model, otherwise the alphabetically first model;
            // Modell(null) therefore returns the NameMetall model when it is present.
            if (!Modelle.TryGetValue(Modellvorlage.NameMetall, out modell))
            {
                return Modelle.Values.OrderBy(m => m.Name,
                    System.StringComparer.CurrentCultureIgnoreCase).First();
            }
            return modell;
        }

        /// <summary>Von einem Modell gilt ein Stand aus den bekannten Akten (Löschen verweigern).</summary>
        public bool ModellWirdVerwendet(Modellvorlage modell)
        {
            // Matching is by reference identity, so a different model object with the same name
            // does not count as in use.
            return bekannteAkten.SelectMany(a => a.Staende)
                .Any(s => ReferenceEquals(s.Vorlage, modell));
        }

        /// <summary>
        /// Ersetzt die Modellverwaltung durch den Bearbeitungsstand. Geänderte Modelle bleiben dieselben
        /// Verweise in den Akten, neue kommen dazu, gelöschte verlassen die Verwaltung.
        /// </summary>
        public void ModelleErsetzen(System.Collections.Generic.IEnumerable<Modellvorlage> bearbeitet,
            System.Collections.Generic.IDictionary<Modellvorlage, Modellvorlage> herkunft)
        {
            // The new directory replaces the old one wholesale; models absent from bearbeitet drop
            // out, and among duplicate names the last one wins.
            var neu = new System.Collections.Generic.Dictionary<string, Modellvorlage>(
                System.StringComparer.CurrentCultureIgnoreCase);
            foreach (Modellvorlage m in bearbeitet)
            {
                // A null name becomes an empty string, so such a model is stored under the key "".
                m.Name = (m.Name ?? string.Empty).Trim();
                Modellvorlage quelle;
                // herkunft maps an edited copy to the model it came from. The original takes over
                // the values and stays in the directory, so Vorlage references held by stands stay
                // valid.
                if (herkunft != null && herkunft.TryGetValue(m, out quelle))
                {
                    quelle.WerteUebernehmen(m);
                    // The key is read from quelle after WerteUebernehmen, so it uses the name the
                    // original carries after the copy.
                    neu[quelle.Name] = quelle;
                }
                else
                {
                    neu[m.Name] = m;
                }
            }
            modelle = neu;
        }

        /// <summary>
        /// Verknüpft jeden Stand mit dem Modell, das zu seinem Namen gehört — besteht es noch. Die
        /// Verknüpfungen der Datei stehen in <see cref="standModell"/> bereit und werden hier aufgelöst.
        /// </summary>
        private void ModelleVerknuepfen(
            System.Collections.Generic.IEnumerable<Mitarbeiterakte> akten)
        {
            // A stand whose entry is missing, or whose model name is no longer in Modelle, gets
            // Vorlage = null. A stand written with a model that was later removed therefore comes
            // back unlinked.
            foreach (Arbeitszeitmodell stand in akten.SelectMany(a => a.Staende))
            {
                string name;
                stand.Vorlage = standModell.TryGetValue(stand, out name)
                    && Modelle.ContainsKey(name) ? Modelle[name] : null;
            }
            // Clearing the map releases the stand references once they have been resolved.
            standModell.Clear();
        }

        /// <summary>
        /// Die Kollektivverträge der Vorlagen, die mitgelieferten dazu, falls welche fehlen.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, Kollektivvertrag> Vorlagen
        {
            get
            {
                // Ergänzt wird das Fehlende, der vorhandene Bestand bleibt unberührt.
                VorlagenErgaenzen();
                return vorlagen;
            }
        }

        /// <summary>Von einer Vorlage gilt ein Stand aus den bekannten Akten oder ein Klient führt sie?
        /// Dann Löschen verweigern.</summary>
        public bool WirdVerwendet(Kollektivvertrag vorlage)
        {
            // Two checks: stands by reference identity, and clients by the template's name, which
            // HatKollektivvertrag receives.
            return bekannteAkten.SelectMany(a => a.Staende)
                .Any(s => ReferenceEquals(s.Kollektivvertrag, vorlage))
                || klienten.Values.Any(k => k.HatKollektivvertrag(vorlage.Name));
        }

        /// <summary>
        /// Die Klienten mit ihrem Verzeichnisstand; fehlende werden aus den Akten abgeleitet, ohne Ordner.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, Klient> Klienten
        {
            get { return klienten; }
        }

        /// <summary>Der Klient zu einem Namen; bekannt ist nur, was im Datenstand steht — sonst keiner.</summary>
        public Klient KlientZu(string name)
        {
            Klient klient;
            // The name is trimmed and compared case-insensitively; a blank name returns null
            // without a lookup.
            return !string.IsNullOrWhiteSpace(name) && klienten.TryGetValue(name.Trim(), out klient)
                ? klient : null;
        }

        /// <summary>
        /// Der Klient zu einer Datei: Unter-Ordner gehen ihren Oberordnern vor. Passt keiner, bleibt es leer.
        /// </summary>
        public Klient KlientZuOrdner(string datei)
        {
            // PasstZuOrdner reports a match depth, and negative values mean no match. The deepest
            // match wins, so a client for "C:\A\B" beats one for "C:\A". Ties keep directory
            // order, and null is returned when nothing matches.
            return klienten.Values.Select(k => new { Klient = k, Tiefe = k.PasstZuOrdner(datei) })
                .Where(t => t.Tiefe >= 0).OrderByDescending(t => t.Tiefe)
                .Select(t => t.Klient).FirstOrDefault();
        }

        /// <summary>Klienten die noch kein Verzeichnis haben, dazu — der Name folgt den Akten.</summary>
        public void KlientenErgaenzen(System.Collections.Generic.IEnumerable<Mitarbeiterakte> akten)
        {
            // Only missing clients are added; an existing entry, including its contract list, is
            // left as it is.
            foreach (Mitarbeiterakte akte in akten.Where(a => !string.IsNullOrWhiteSpace(a.Klient)))
            {
                if (!klienten.ContainsKey(akte.Klient))
                {
                    // The new client's contract list collects, across all records of that client,
                    // the distinct template names of its stands. Stands on "Handel" and "handel"
                    // give one entry.
                    klienten[akte.Klient] = new Klient
                    {
                        Name = akte.Klient,
                        Kollektivvertraege = akten.Where(a => string.Equals(a.Klient, akte.Klient,
                                System.StringComparison.CurrentCultureIgnoreCase))
                            .SelectMany(a => a.Staende).Where(s => s.Kollektivvertrag != null)
                            .Select(s => s.Kollektivvertrag.Name)
                            .Distinct(System.StringComparer.CurrentCultureIgnoreCase).ToList()
                    };
                }
            }
        }

        /// <summary>Den Bearbeitungsstand der Verwaltung übernehmen — entfernte Verzeichnisse ziehen auch
        /// aus dem Datenbereich zurück.</summary>
        public void KlientenErsetzen(System.Collections.Generic.IEnumerable<Klient> neu)
        {
            // The directory is replaced; clients absent from neu disappear. The passed objects are
            // trimmed in place, and among duplicate names the last one wins.
            var ersatz = new System.Collections.Generic.Dictionary<string, Klient>(
                System.StringComparer.CurrentCultureIgnoreCase);
            foreach (Klient k in neu.Where(k => !string.IsNullOrWhiteSpace(k.Name)))
            {
                k.Name = k.Name.Trim();
                ersatz[k.Name] = k;
            }
            klienten = ersatz;
        }

        /// <summary>Den Bearbeitungsstand der Verwaltung zurückschreiben: geänderte Vorlagen bleiben
        /// dieselben Verweise, neue kommen dazu.</summary>
        public void VorlagenErsetzen(System.Collections.Generic.IEnumerable<Kollektivvertrag> bearbeitet,
            System.Collections.Generic.IDictionary<Kollektivvertrag, Kollektivvertrag> herkunft)
        {
            // The new template directory replaces the old one; templates absent from bearbeitet
            // disappear until the Vorlagen getter adds missing shipped ones again.
            var ergebnis = new System.Collections.Generic.Dictionary<string, Kollektivvertrag>(
                System.StringComparer.CurrentCultureIgnoreCase);
            foreach (Kollektivvertrag v in bearbeitet)
            {
                v.Name = v.Name.Trim();
                Kollektivvertrag original;
                // When an edited copy has an original, the original takes over the values and
                // stays the object that stands refer to.
                if (herkunft != null && herkunft.TryGetValue(v, out original))
                {
                    // The name is saved before WerteUebernehmen, because client lists must be
                    // rewritten from the old name to the new one.
                    string alterName = original.Name;
                    original.WerteUebernehmen(v);
                    ergebnis[original.Name] = original;
                    // Die Klienten führen die Vorlage unter dem neuen Namen.
                    foreach (Klient klient in klienten.Values)
                    {
                        // Every client list entry equal to the old name, ignoring case, is
                        // replaced by the original's current name. Renaming "Handel" to "Handel
                        // neu" updates every client that listed "Handel".
                        klient.Kollektivvertraege = klient.Kollektivvertraege
                            .Select(k => string.Equals(k, alterName,
                                System.StringComparison.CurrentCultureIgnoreCase) ? original.Name : k).ToList();
                    }
                }
                else
                {
                    ergebnis[v.Name] = v;
                }
            }
            vorlagen = ergebnis;
        }

        /// <summary>Die Vorlage zu einem Namen; steht er nicht im Datenbereich, die Standardvorlage.</summary>
        public Kollektivvertrag Vorlage(string name)
        {
            Kollektivvertrag vorlage;
            // Lookup without trimming, case-insensitive; null or empty goes straight to the
            // NameMetall template.
            if (!string.IsNullOrEmpty(name) && Vorlagen.TryGetValue(name, out vorlage))
            {
                return vorlage;
            }
            // Accessing the Vorlagen getter first adds any missing shipped templates, so this
            // lookup sees them.
            return Vorlagen[Kollektivvertrag.NameMetall];
        }

        /// <summary>
        /// Ergänzt fehlende mitgelieferte Vorlagen. Eine vorhandene Vorlage ohne Gehaltstabelle bezieht
        /// die eingebaute; erfasste Tabellen des Datenbereichs bleiben unberührt.
        /// </summary>
        private void VorlagenErgaenzen()
        {
            // Only names missing from the directory are added; templates already present keep all
            // their values.
            foreach (Kollektivvertrag vorlage in Kollektivvertrag.Mitgeliefert())
            {
                Kollektivvertrag vorhanden;
                if (!vorlagen.TryGetValue(vorlage.Name, out vorhanden))
                {
                    vorlagen[vorlage.Name] = vorlage;
                }
                else if (vorhanden.Gehaltstabelle.Leer && !vorlage.Gehaltstabelle.Leer)
                {
                    vorhanden.Gehaltstabelle = vorlage.Gehaltstabelle.Kopie();
                }
            }
        }

        /// <summary>
        /// Liest den Inhalt der Fassung 3: Kollektivverträge mit Gehaltstabelle, Arbeitszeitmodelle,
        /// Lesemuster, Klienten, Akten mit Auszahlungen.
        /// </summary>
        private void LiesFassung3Inhalt(System.Collections.Generic.List<string> saetze,
            System.Collections.Generic.Dictionary<string, Mitarbeiterakte> akten)
        {
            // Invariant culture, so numbers and dates are read the same way InhaltFassung3 writes
            // them ("38.5", "2024-01-31"), whatever the user's regional settings.
            System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.InvariantCulture;
            // Verknüpfungen erst nach dem Einlesen aller Zeilen — die Reihenfolge der Sätze ist beliebig.
            var standVerknuepfung = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Arbeitszeitmodell>>();
            var auszahlungen = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<System.DateTime, decimal>>>();
            // GA values per record key; a later GA line for the same record replaces an earlier
            // one.
            var geglaetteteGehaelter = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.KeyValuePair<System.DateTime, decimal>>();
            // Skip(1) passes over the "Fassung;3" marker line.
            foreach (string satz in saetze.Skip(1))
            {
                // An empty line yields a single empty field, which matches no record type and is
                // ignored.
                var f = Zerlege(satz);
                if (f.Count == 0)
                {
                    continue;
                }
                // A KV line needs the 21 fields 0 to 20; fields 21 to 27 are optional. Unparseable
                // numbers take the default given in each call, so "x" in field 3 gives 38.5 weekly
                // hours.
                if (f[0] == "KV" && f.Count >= 21)
                {
                    var vorlage = new Kollektivvertrag
                    {
                        Name = f[1], Titel = f[2],
                        Wochenstunden = Zahl(f[3], 38.5m, kultur),
                        MehrarbeitProWoche = Zahl(f[4], 0m, kultur), MehrarbeitTagesgrenze = Zahl(f[5], 0m, kultur),
                        Grundzuschlag = Zahl(f[6], 50m, kultur), SonntagZuschlag = Zahl(f[7], 100m, kultur),
                        FeiertagZuschlag = Zahl(f[8], 100m, kultur), NachtZuschlag = Zahl(f[9], 100m, kultur),
                        HundertVon = Zeit(f[10], System.TimeSpan.FromHours(20)), HundertBis = Zeit(f[11], System.TimeSpan.FromHours(6)),
                        HundertAbUeberstunde = (int)Zahl(f[12], 0m, kultur), HundertAbUhrzeit = Zeit(f[13], System.TimeSpan.Zero),
                        HundertAm24Und31 = f[14] == "1",
                        NachtzulageVon = Zeit(f[15], System.TimeSpan.FromHours(22)), NachtzulageBis = Zeit(f[16], System.TimeSpan.FromHours(6)),
                        NachtzulageBetrag = Zahl(f[17], 0m, kultur),
                        Ueberstundenteiler = Zahl(f[18], 143m, kultur), Mehrarbeitsteiler = Zahl(f[19], 0m, kultur),
                        RuhezeitVerkuerzbarAuf = Zahl(f[20], 0m, kultur),
                        FeiertagWieSonntag = f.Count > 21 && f[21] == "1",
                        MehrarbeitZuschlag = f.Count > 22 ? Zahl(f[22], 0m, kultur) : 0m,
                        ParagrafUeberstunden = f.Count > 23 && f[23].Length > 0 ? f[23] : "§ 5",
                        ParagrafNachtzulage = f.Count > 24 && f[24].Length > 0 ? f[24] : "§ 6"
                    };
                    // Entgeltart, Monatsfaktor und Quelle — fehlen sie (ältere Fassungen), gilt
                    // Bruttolohn, Monatsfaktor 4,33, ohne Quellenangabe.
                    vorlage.Gehaltstabelle.Art = f.Count > 25 && f[25] == "Stundenlohn" ? Entgeltart.Stundenlohn : Entgeltart.Bruttolohn;
                    // The monthly factor falls back to the standard factor both when field 26 is
                    // missing and when it cannot be parsed.
                    vorlage.Gehaltstabelle.Monatsfaktor = f.Count > 26 ? Zahl(f[26], Gehaltstabelle.StandardMonatsfaktor, kultur) : Gehaltstabelle.StandardMonatsfaktor;
                    vorlage.Gehaltstabelle.Quelle = f.Count > 27 ? f[27] : string.Empty;
                    // A later KV line with the same name replaces the whole template, including
                    // any salary rows already attached to it.
                    vorlagen[vorlage.Name] = vorlage;
                }
                else if (f[0] == "GT" && f.Count >= 6)
                {
                    Kollektivvertrag vorlage;
                    System.DateTime am;
                    // A GT row attaches only to a template already read, which is the order
                    // InhaltFassung3 writes; a row with an unknown template or a date not in
                    // yyyy-MM-dd format is dropped.
                    if (vorlagen.TryGetValue(f[1], out vorlage)
                        && System.DateTime.TryParseExact(f[2], "yyyy-MM-dd", kultur,
                            System.Globalization.DateTimeStyles.None, out am))
                    {
                        vorlage.Gehaltstabelle.Zeilen.Add(new Gehaltszeile
                        {
                            GueltigAb = am, Gruppe = f[3], Stufe = f[4],
                            Betrag = Zahl(f[5], 0m, kultur)
                        });
                    }
                }
                else if (f[0] == "LM" && f.Count >= 3)
                {
                    // Zeile: LM;Name;Muster (Base64) — unlesbares Muster fällt weg wie ein unerkennbarer Satz.
                    try
                    {
                        // Field 2 is Base64 of UTF-8 JSON. The key is the trimmed name inside the
                        // JSON, field 1 is not used, and bad Base64 skips the line through the
                        // FormatException handler below.
                        Lesemuster muster = TalraRio.Kern.Lesemuster.AusJson(
                            System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(f[2])));
                        if (muster != null && muster.Name.Trim().Length > 0)
                        {
                            lesemuster[muster.Name.Trim()] = muster;
                        }
                    }
                    catch (System.FormatException)
                    {
                    }
                }
                else if (f[0] == "GA" && f.Count >= 5)
                {
                    System.DateTime seit;
                    if (System.DateTime.TryParseExact(f[3], "yyyy-MM-dd", kultur,
                        System.Globalization.DateTimeStyles.None, out seit))
                    {
                        // The GA key is built from client and employee the same way as a record
                        // key, so it matches the MA line of that person.
                        geglaetteteGehaelter[Mitarbeiterakte.SchluesselAus(f[1], f[2])] =
                            new System.Collections.Generic.KeyValuePair<System.DateTime, decimal>(
                                seit, Zahl(f[4], 0m, kultur));
                    }
                }
                else if (f[0] == "KL" && f.Count >= 3 && f[1].Trim().Length > 0)
                {
                    // KL fields: 1 name, 2 unused, 3 folder, 4 format, 5 pattern name, 6 onward
                    // contract names. A line with only three fields gets an empty folder and the
                    // format AllgemeinVersion2024.
                    klienten[f[1].Trim()] = new Klient
                    {
                        Name = f[1].Trim(),
                        Ordner = f.Count > 3 ? f[3] : string.Empty,
                        Format = f.Count > 4 ? Zeitnachweise.FormatAus(f[4]) : Leseformat.AllgemeinVersion2024,
                        // Feld 5: der Name des Lesemusters, nur beim Format Lesemuster.
                        Muster = f.Count > 5 && f.Count > 4
                            && Zeitnachweise.FormatAus(f[4]) == Leseformat.Lesemuster
                            ? f[5] : string.Empty,
                        // Ab Feld 6: die Kollektivverträge des Klienten.
                        Kollektivvertraege = f.Skip(6).Select(k => k.Trim())
                            .Where(k => k.Length > 0).Distinct(
                                System.StringComparer.CurrentCultureIgnoreCase).ToList()
                    };
                }
                else if (f[0] == "AM" && f.Count >= 15 && f[1].Trim().Length > 0)
                {
                    // An AM line needs 15 fields; field 3 is written empty and not read. A missing
                    // field 24 gives Halbjahr, while an unparseable one gives Kalenderjahr through
                    // PeriodeAus.
                    var modell = new Modellvorlage
                    {
                        Name = f[1].Trim(), Beschreibung = f[2],
                        MitGleitzeit = f[4] == "1", GleitzeitTagesgrenze = Zahl(f[5], 10m, kultur),
                        SamstagImRahmen = f[6] == "1", SamstagBis = Zeit(f[7], System.TimeSpan.FromHours(13)),
                        Wochenstunden = Zahl(f[8], 38.5m, kultur), TaeglicheNormalarbeitszeit = Zahl(f[9], 7.7m, kultur),
                        MehrarbeitBisWochenstunden = Zahl(f[10], 40m, kultur),
                        AllIn = f[11] == "1", DeckungZeitraum = ZeitraumAus(f[12]),
                        UeberstundenAbgeltung = AbgeltungAus(f[13]), FeiertagsarbeitAbgeltung = AbgeltungAus(f[14]),
                        RahmenVon = f.Count > 15 ? Zeit(f[15], System.TimeSpan.Zero) : System.TimeSpan.Zero,
                        RahmenBis = f.Count > 16 ? Zeit(f[16], System.TimeSpan.Zero) : System.TimeSpan.Zero,
                        Gleitzeitperiode = f.Count > 24 ? PeriodeAus(f[24]) : Gleitzeitperiode.Halbjahr,
                        Uebertragungsgrenze = f.Count > 25 ? Zahl(f[25], 0m, kultur) : 0m
                    };
                    // More than 23 fields means fields 17 to 23 exist: seven whole-minute values,
                    // one per weekday, so "462" becomes 7.7 hours.
                    if (f.Count > 23)
                    {
                        modell.Tage = Enumerable.Range(17, 7).Select(i =>
                            System.TimeSpan.FromMinutes((double)Zahl(f[i], 0m, kultur))).ToArray();
                    }
                    else
                    {
                        // Ohne Einzeltage im Modell: aus den Wochenstunden auf die Wochentage verteilt.
                        modell.WochentageAusWochenstunden(Zahl(f[8], 38.5m, kultur));
                    }
                    modelle[modell.Name] = modell;
                }
                else if (f[0] == "MA" && f.Count >= 5)
                {
                    // An MA line creates the record; a second MA line with the same key replaces
                    // the first one and its stands.
                    var akte = new Mitarbeiterakte
                    {
                        Klient = f[1], Mitarbeiter = f[2], Sozialversicherungsnummer = f[3], Personalnummer = f[4]
                    };
                    // The record starts with an empty history; ST lines fill it afterwards, and a
                    // record that stays empty gets a placeholder stand at the end.
                    akte.Staende.Clear();
                    akten[akte.Schluessel] = akte;
                }
                else if (f[0] == "AZ" && f.Count >= 5)
                {
                    System.DateTime am;
                    // Payouts are per month, in yyyy-MM format; lines with another date format are
                    // dropped.
                    if (System.DateTime.TryParseExact(f[3], "yyyy-MM", kultur,
                        System.Globalization.DateTimeStyles.None, out am))
                    {
                        auszahlungen.Add(new System.Collections.Generic.KeyValuePair<string,
                            System.Collections.Generic.KeyValuePair<System.DateTime, decimal>>(
                            Mitarbeiterakte.SchluesselAus(f[1], f[2]),
                            new System.Collections.Generic.KeyValuePair<System.DateTime, decimal>(
                                am, Zahl(f[4], 0m, kultur))));
                    }
                }
                else if (f[0] == "ST" && f.Count >= 16)
                {
                    System.DateTime am;
                    if (!System.DateTime.TryParseExact(f[3], "yyyy-MM-dd", kultur,
                        System.Globalization.DateTimeStyles.None, out am))
                    {
                        am = System.DateTime.MinValue;
                    }
                    var stand = new Arbeitszeitmodell
                    {
                        GueltigAb = am,
                        MitGleitzeit = f[5] == "1", GleitzeitTagesgrenze = Zahl(f[6], 10m, kultur),
                        TaeglicheNormalarbeitszeit = Zahl(f[7], 7.7m, kultur), Wochenstunden = Zahl(f[8], 38.5m, kultur),
                        MehrarbeitBisWochenstunden = Zahl(f[9], 40m, kultur),
                        SamstagImRahmen = f[10] == "1", SamstagBis = Zeit(f[11], System.TimeSpan.FromHours(13)),
                        AllIn = f[12] == "1", AllInGehalt = Zahl(f[13], 0m, kultur),
                        KvMindestgehalt = Zahl(f[14], 0m, kultur), DeckungZeitraum = ZeitraumAus(f[15]),
                        UeberstundenAbgeltung = AbgeltungAus(f.Count > 16 ? f[16] : string.Empty),
                        FeiertagsarbeitAbgeltung = AbgeltungAus(f.Count > 17 ? f[17] : string.Empty)
                    };
                    stand.Gruppe = f.Count > 20 ? f[20] : string.Empty;
                    stand.Stufe = f.Count > 21 ? f[21] : string.Empty;
                    // Missing coverage fields count as covered; only an explicit "0" switches
                    // coverage off, so older lines with 22 fields keep all three coverages.
                    stand.DecktMehrarbeit = f.Count <= 22 || f[22] != "0";
                    stand.DecktNachtzulage = f.Count <= 23 || f[23] != "0";
                    stand.DecktSonnFeiertag = f.Count <= 24 || f[24] != "0";
                    // The model name waits in standModell, because the models are linked only
                    // after all lines, in ModelleVerknuepfen.
                    if (f.Count > 18 && f[18].Trim().Length > 0)
                    {
                        standModell[stand] = f[18].Trim();
                    }
                    // Only when field 19 is "1" does the template name from field 4 count;
                    // otherwise the stand gets no template. InhaltFassung3 always writes "1".
                    bool besteht = f.Count > 19 && f[19] == "1";
                    standVerknuepfung.Add(new System.Collections.Generic.KeyValuePair<string, Arbeitszeitmodell>(
                        Mitarbeiterakte.SchluesselAus(f[1], f[2]) + "\x01" + (besteht ? f[4] : string.Empty), stand));
                }
            }
            // Runs after all KV lines, so the Vorlage() calls below find both stored and shipped
            // templates.
            VorlagenErgaenzen();
            // Ohne Modellzeilen im Datenbereich gelten die eingebauten Modelle.
            ohneModelle = modelle.Count == 0;
            // Stands attach only after all MA lines are read, so ST lines can come before their
            // record; a stand whose record key has no MA line is dropped.
            foreach (var verknuepfung in standVerknuepfung)
            {
                string[] teile = verknuepfung.Key.Split('\x01');
                Mitarbeiterakte akte;
                if (akten.TryGetValue(teile[0], out akte))
                {
                    // A blank template name leaves the stand without a template; an unknown name
                    // falls back to the NameMetall template through Vorlage().
                    verknuepfung.Value.Kollektivvertrag = teile[1].Trim().Length > 0 ? Vorlage(teile[1]) : null;
                    akte.Staende.Add(verknuepfung.Value);
                }
            }
            foreach (var auszahlung in auszahlungen)
            {
                Mitarbeiterakte akte;
                if (akten.TryGetValue(auszahlung.Key, out akte))
                {
                    // Payouts are attached once all records exist; lines for unknown records are
                    // ignored.
                    akte.SetzeAuszahlung(auszahlung.Value.Key, auszahlung.Value.Value);
                }
            }
            foreach (var geglaettet in geglaetteteGehaelter)
            {
                Mitarbeiterakte akte;
                if (akten.TryGetValue(geglaettet.Key, out akte))
                {
                    akte.GleitzeitAnfangAm = geglaettet.Value.Key;
                    akte.GleitzeitAnfang = geglaettet.Value.Value;
                }
            }
            // Every record ends with at least one stand: a record without ST lines gets a default
            // stand with no template.
            foreach (Mitarbeiterakte akte in akten.Values.Where(a => a.Staende.Count == 0))
            {
                akte.Staende.Add(new Arbeitszeitmodell { Kollektivvertrag = null });
            }
        }

        /// <summary>Der Inhalt in Fassung 3: Kollektivverträge, Arbeitszeitmodelle, Lesemuster, Klienten, Akten.</summary>
        private string InhaltFassung3(System.Collections.Generic.IEnumerable<Mitarbeiterakte> akten)
        {
            // Invariant culture keeps decimals like 38.5 with a dot, so Zahl() reads them back
            // with the same culture.
            System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.InvariantCulture;
            var inhalt = new System.Text.StringBuilder();
            // Marker first, so Lies selects the record-type parser.
            inhalt.Append(Inhaltsfassung3).Append('\n');
            // The Vorlagen getter adds missing shipped templates, so those are written too.
            // Ordering uses the default culture-sensitive, case-sensitive string comparison.
            foreach (Kollektivvertrag v in Vorlagen.Values.OrderBy(k => k.Name))
            {
                // The KV line has 28 fields, 0 to 27, in exactly the order LiesFassung3Inhalt
                // reads them; free-text fields pass through Feld so separators inside them are
                // quoted.
                inhalt.Append(string.Join(";", new[]
                {
                    "KV", Feld(v.Name), Feld(v.Titel),
                    v.Wochenstunden.ToString(kultur), v.MehrarbeitProWoche.ToString(kultur),
                    v.MehrarbeitTagesgrenze.ToString(kultur), v.Grundzuschlag.ToString(kultur),
                    v.SonntagZuschlag.ToString(kultur), v.FeiertagZuschlag.ToString(kultur),
                    v.NachtZuschlag.ToString(kultur),
                    v.HundertVon.ToString("hh\\:mm", kultur), v.HundertBis.ToString("hh\\:mm", kultur),
                    v.HundertAbUeberstunde.ToString(kultur), v.HundertAbUhrzeit.ToString("hh\\:mm", kultur),
                    v.HundertAm24Und31 ? "1" : "0",
                    v.NachtzulageVon.ToString("hh\\:mm", kultur), v.NachtzulageBis.ToString("hh\\:mm", kultur),
                    v.NachtzulageBetrag.ToString(kultur),
                    v.Ueberstundenteiler.ToString(kultur), v.Mehrarbeitsteiler.ToString(kultur),
                    v.RuhezeitVerkuerzbarAuf.ToString(kultur), v.FeiertagWieSonntag ? "1" : "0",
                    v.MehrarbeitZuschlag.ToString(kultur),
                    Feld(v.ParagrafUeberstunden), Feld(v.ParagrafNachtzulage),
                    // Entgeltart, Monatsfaktor und Quelle der Gehaltstabelle.
                    v.Gehaltstabelle.Art.ToString(), v.Gehaltstabelle.Monatsfaktor.ToString(kultur),
                    Feld(v.Gehaltstabelle.Quelle)
                })).Append('\n');
                // Salary rows follow directly after their template, sorted by validity date, so on
                // reading each GT line finds its KV already present.
                foreach (Gehaltszeile zeile in v.Gehaltstabelle.Zeilen.OrderBy(z => z.GueltigAb))
                {
                    inhalt.Append(string.Join(";", new[]
                    {
                        "GT", Feld(v.Name), zeile.GueltigAb.ToString("yyyy-MM-dd", kultur),
                        Feld(zeile.Gruppe), Feld(zeile.Stufe), zeile.Betrag.ToString(kultur)
                    })).Append('\n');
                }
            }
            foreach (Modellvorlage m in Modelle.Values.OrderBy(m => m.Name,
                System.StringComparer.CurrentCultureIgnoreCase))
            {
                // The AM line's day minutes are joined with ';' into one string, which then forms
                // fields 17 to 23; the period and carry-over limit end up at 24 and 25, where the
                // reader expects them.
                inhalt.Append(string.Join(";", new[]
                {
                    "AM", Feld(m.Name), Feld(m.Beschreibung),
                    // Feld 3 bleibt leer.
                    string.Empty, m.MitGleitzeit ? "1" : "0", m.GleitzeitTagesgrenze.ToString(kultur),
                    m.SamstagImRahmen ? "1" : "0", m.SamstagBis.ToString("hh\\:mm", kultur),
                    m.Wochenstunden.ToString(kultur), m.TaeglicheNormalarbeitszeit.ToString(kultur),
                    m.MehrarbeitBisWochenstunden.ToString(kultur), m.AllIn ? "1" : "0",
                    m.DeckungZeitraum.ToString(), m.UeberstundenAbgeltung.ToString(),
                    m.FeiertagsarbeitAbgeltung.ToString(),
                    m.RahmenVon.ToString("hh\\:mm", kultur), m.RahmenBis.ToString("hh\\:mm", kultur),
                    string.Join(";", m.Tage.Select(t => ((int)System.Math.Round(t.TotalMinutes)).ToString(kultur))),
                    m.Gleitzeitperiode.ToString(),
                    m.Uebertragungsgrenze.ToString(kultur)
                })).Append('\n');
            }
            // Lesemuster: das JSON als Base64, damit keine Trennzeichen im Feld stehen.
            foreach (Lesemuster muster in lesemuster.Values.OrderBy(m => m.Name,
                System.StringComparer.CurrentCultureIgnoreCase))
            {
                // The pattern JSON is stored as Base64, so no ';', quote or line break from the
                // JSON can split the line.
                inhalt.Append("LM;").Append(Feld(muster.Name)).Append(';')
                    .Append(System.Convert.ToBase64String(
                        System.Text.Encoding.UTF8.GetBytes(muster.ZuJson()))).Append('\n');
            }
            // The records are materialised once; KlientenErgaenzen then adds any client the
            // records mention, which changes the klienten directory itself.
            var liste = akten.ToList();
            KlientenErgaenzen(liste);
            foreach (Klient klient in klienten.Values.OrderBy(k => k.Name,
                System.StringComparer.CurrentCultureIgnoreCase))
            {
                // KL fields: name, an empty field 2, folder, format name, pattern name only for
                // the format Lesemuster, then one field per contract name.
                inhalt.Append(string.Join(";", new[] { "KL", Feld(klient.Name), string.Empty,
                        Feld(klient.Ordner), klient.Format.ToString(),
                        klient.Format == Leseformat.Lesemuster ? Feld(klient.Muster) : string.Empty }
                    .Concat(klient.Kollektivvertraege.Select(Feld)))).Append('\n');
            }
            // Records are sorted by client, then employee. Each MA line is followed by its ST, AZ
            // and GA lines, and the reader links those lines by client and employee name.
            foreach (Mitarbeiterakte akte in liste
                .OrderBy(a => a.Klient).ThenBy(a => a.Mitarbeiter))
            {
                inhalt.Append(string.Join(";", new[] { "MA", Feld(akte.Klient), Feld(akte.Mitarbeiter),
                    Feld(akte.Sozialversicherungsnummer), Feld(akte.Personalnummer) })).Append('\n');
                // Der Verlauf nach dem Gültigkeitsdatum; der Name der Vorlage steht im Feld der Zeile.
                foreach (Arbeitszeitmodell stand in akte.Staende.OrderBy(s => s.GueltigAb))
                {
                    // The ST line has 25 fields. Field 18 carries the model name and field 19 the
                    // constant "1", so on reading the template from field 4 is applied.
                    inhalt.Append(string.Join(";", new[]
                    {
                        "ST", Feld(akte.Klient), Feld(akte.Mitarbeiter),
                        stand.GueltigAb == System.DateTime.MinValue ? string.Empty : stand.GueltigAb.ToString("yyyy-MM-dd", kultur),
                        Feld(stand.Kollektivvertrag != null ? stand.Kollektivvertrag.Name : string.Empty),
                        stand.MitGleitzeit ? "1" : "0", stand.GleitzeitTagesgrenze.ToString(kultur),
                        stand.TaeglicheNormalarbeitszeit.ToString(kultur), stand.Wochenstunden.ToString(kultur),
                        stand.MehrarbeitBisWochenstunden.ToString(kultur),
                        stand.SamstagImRahmen ? "1" : "0", stand.SamstagBis.ToString("hh\\:mm", kultur),
                        stand.AllIn ? "1" : "0", stand.AllInGehalt.ToString(kultur),
                        stand.KvMindestgehalt.ToString(kultur), stand.DeckungZeitraum.ToString(),
                        stand.UeberstundenAbgeltung.ToString(), stand.FeiertagsarbeitAbgeltung.ToString(),
                        Feld(stand.Vorlage != null ? stand.Vorlage.Name : string.Empty),
                        // Kennzeichen: der Kollektivvertrag im Feld 4 gilt.
                        "1",
                        Feld(stand.Gruppe), Feld(stand.Stufe),
                        // Die Deckungen; fehlen sie beim Lesen, gelten sie als gedeckt.
                        stand.DecktMehrarbeit ? "1" : "0", stand.DecktNachtzulage ? "1" : "0", stand.DecktSonnFeiertag ? "1" : "0"
                    })).Append('\n');
                }
                // One AZ line per payout month, as yyyy-MM with the amount in invariant format.
                foreach (var a in akte.Auszahlungen.OrderBy(a => a.Key))
                {
                    inhalt.Append(string.Join(";", new[] { "AZ", Feld(akte.Klient), Feld(akte.Mitarbeiter),
                        a.Key.ToString("yyyy-MM", kultur), a.Value.ToString(kultur) })).Append('\n');
                }
                // A GA line is written only when a start date is set, so records without one get
                // no GA line on reading either.
                if (akte.GleitzeitAnfangAm.HasValue)
                {
                    inhalt.Append(string.Join(";", new[] { "GA", Feld(akte.Klient), Feld(akte.Mitarbeiter),
                        akte.GleitzeitAnfangAm.Value.ToString("yyyy-MM-dd", kultur),
                        akte.GleitzeitAnfang.ToString(kultur) })).Append('\n');
                }
            }
            return inhalt.ToString();
        }

        /// <summary>
        /// Liest den Inhalt der Fassung 1, verschlüsselt unter dem Windows-Konto. Rückgabe null, wenn er
        /// sich nicht entschlüsseln lässt; Gesperrt wird dann gesetzt.
        /// </summary>
        private string LiesFassung1(byte[] verschluesselt)
        {
            try
            {
                // ProtectedData with the Zusatz entropy and the CurrentUser scope succeeds only
                // under the Windows account that encrypted the data.
                byte[] ergebnis = System.Security.Cryptography.ProtectedData.Unprotect(
                    verschluesselt, Zusatz, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Flags the format-1 layout so the next Schreibe copies the file to ".fassung1"
                // before replacing it.
                alteFassung = true;
                return System.Text.Encoding.UTF8.GetString(ergebnis);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Ein Datenbereich unter einem anderen Windows-Konto: nicht gelesen, nicht überschrieben.
                Fehler = "Die gespeicherten Arbeitszeitmodelle stammen aus einer älteren Fassung und lassen "
                    + "sich nur unter dem Windows-Konto lesen, unter dem sie angelegt wurden. Starte das "
                    + "Programm einmal dort, dann stellt es die Datei um. Bis dahin bleibt sie unverändert.";
                Gesperrt = true;
                return null;
            }
        }

        /// <summary>
        /// Liest den Inhalt aus dem Datentresor: prüft zuerst den Datenschlüssel, fragt dann das Kennwort,
        /// falls der Datenbereich eines hat, bis es stimmt oder abgebrochen wird. Rückgabe null bei
        /// Abbruch; Gesperrt wird gesetzt.
        /// </summary>
        private string LiesFassung2(byte[] verschluesselt,
            System.Func<bool, string> frageKennwort)
        {
            // The key is checked first, so the user is not asked for a password for data bound to
            // another key.
            if (!Datentresor.GehoertZu(verschluesselt, datenschluessel))
            {
                Fehler = "Die gespeicherten Arbeitszeitmodelle gehören zu einer anderen Lizenz. "
                    + "Schalte mit der E-Mail-Adresse frei, mit der sie angelegt wurden, dann gehen sie "
                    + "wieder auf. Bis dahin bleibt die Datei unverändert.";
                Gesperrt = true;
                return null;
            }
            string kennwort = null;
            bool falsch = false;
            while (true)
            {
                // Each round asks for the password only if the vault needs one. The callback gets
                // false on the first ask and true after a wrong password, and a null callback or a
                // null answer ends the loop and locks the store.
                if (Datentresor.BrauchtKennwort(verschluesselt))
                {
                    kennwort = frageKennwort == null ? null : frageKennwort(falsch);
                    if (kennwort == null)
                    {
                        Fehler = "Ohne Kennwort bleiben die gespeicherten Arbeitszeitmodelle verschlossen. "
                            + "Die Datei bleibt unverändert. Starte das Programm neu, um es noch einmal zu "
                            + "versuchen.";
                        Gesperrt = true;
                        return null;
                    }
                }
                try
                {
                    // A wrong password only sets falsch and repeats the loop; any other exception
                    // goes to the catch in Lies and locks the store.
                    byte[] ergebnis = Datentresor.Entschluesseln(verschluesselt, datenschluessel, kennwort);
                    // Keeping the accepted password means the next Schreibe encrypts with it again
                    // without asking.
                    Kennwort = kennwort;
                    return System.Text.Encoding.UTF8.GetString(ergebnis);
                }
                catch (FalschesKennwortException)
                {
                    falsch = true;
                }
            }
        }

        /// <summary>
        /// Schreibt die Akten neu, sofern die Datei beim Lesen nicht gesperrt wurde. War die gelesene
        /// Datei noch die bisherige Fassung, wird sie einmalig beiseitegelegt.
        /// </summary>
        public bool Schreibe(System.Collections.Generic.IEnumerable<Mitarbeiterakte> akten)
        {
            Fehler = string.Empty;
            // A store locked by Lies is never overwritten, which protects files that could not be
            // read or decrypted.
            if (Gesperrt)
            {
                Fehler = "Nicht gespeichert: Die vorhandene Datei " + System.IO.Path.GetFileName(pfad)
                    + " ließ sich beim Start nicht öffnen und wird deshalb nicht überschrieben.";
                return false;
            }
            try
            {
                // The in-use reference set is updated before the write is attempted, so it follows
                // the caller's records even when writing fails.
                bekannteAkten = akten.ToList();
                // The payload is always format 3, encrypted with the current key and the
                // remembered password; Kennwort null stands for no password.
                byte[] verschluesselt = Datentresor.Verschluesseln(
                    System.Text.Encoding.UTF8.GetBytes(InhaltFassung3(akten)), datenschluessel, Kennwort);
                var inhalt = new System.Text.StringBuilder();
                // Only the current header is written, whichever header the file had before.
                inhalt.AppendLine(Kennung);
                // The Base64 is split across lines; Lies joins all lines after the header back
                // together.
                inhalt.AppendLine(System.Convert.ToBase64String(verschluesselt,
                    System.Base64FormattingOptions.InsertLineBreaks));
                // The format-1 file is copied only once: an existing ".fassung1" copy is never
                // overwritten.
                if (alteFassung && System.IO.File.Exists(pfad) && !System.IO.File.Exists(pfad + ".fassung1"))
                {
                    System.IO.File.Copy(pfad, pfad + ".fassung1");
                }
                // Same one-time copy for a file whose payload had no models, kept under
                // ".vor-modellen".
                if (ohneModelle && System.IO.File.Exists(pfad) && !System.IO.File.Exists(pfad + ".vor-modellen"))
                {
                    System.IO.File.Copy(pfad, pfad + ".vor-modellen");
                }
                // Writing to ".neu" and then replacing or moving it means the target file is never
                // left half-written.
                string temp = pfad + ".neu";
                System.IO.File.WriteAllText(temp, inhalt.ToString(), System.Text.Encoding.UTF8);
                if (System.IO.File.Exists(pfad))
                {
                    // File.Replace with a null backup name swaps in the new file without keeping a
                    // further backup.
                    System.IO.File.Replace(temp, pfad, null);
                }
                else
                {
                    System.IO.File.Move(temp, pfad);
                }
                // Both format flags are cleared only after success, so a failed write retries the
                // backups on the next call.
                alteFassung = false;
                ohneModelle = false;
                return true;
            }
            catch (System.Exception ex)
            {
                // Any failure, whether encryption, copying or renaming, is reported in Fehler and
                // returns false; the flags keep their values.
                Fehler = "Die Arbeitszeitmodelle konnte ich nicht speichern: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Eine Zeile der Fassung 2 in eine Mitarbeiterakte: Klient, Name, SVNr, Personalnummer und die
        /// Werte des Arbeitszeitmodells. Unlesbare Werte nehmen die Vorgaben an.
        /// </summary>
        private static Mitarbeiterakte AusZeile(string zeile)
        {
            var felder = Zerlege(zeile);
            // Rows with fewer than 11 fields return null and are skipped in Lies.
            if (felder.Count < 11)
            {
                return null;
            }
            // Flat rows use the same invariant parsing, and each unreadable value takes its
            // default, such as 7.7 daily hours.
            System.Globalization.CultureInfo kultur = System.Globalization.CultureInfo.InvariantCulture;
            return new Mitarbeiterakte
            {
                Klient = felder[0],
                Mitarbeiter = felder[1],
                Sozialversicherungsnummer = felder[2],
                Personalnummer = felder[3],
                Modell = new Arbeitszeitmodell
                {
                    Kollektivvertrag = null,
                    MitGleitzeit = felder[4] == "1",
                    GleitzeitTagesgrenze = Zahl(felder[5], 10m, kultur),
                    TaeglicheNormalarbeitszeit = Zahl(felder[6], 7.7m, kultur),
                    Wochenstunden = Zahl(felder[7], 38.5m, kultur),
                    MehrarbeitBisWochenstunden = Zahl(felder[8], 40m, kultur),
                    SamstagImRahmen = felder[9] == "1",
                    SamstagBis = Zeit(felder[10], System.TimeSpan.FromHours(13))
                }
            };
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive and also accepts numeric text; anything else, including
        /// an empty string, gives Kalenderjahr.
        /// </summary>
        private static Deckungszeitraum ZeitraumAus(string text)
        {
            Deckungszeitraum wert;
            return System.Enum.TryParse(text, out wert) ? wert : Deckungszeitraum.Kalenderjahr;
        }

        /// <summary>
        /// Unreadable text gives Kalenderjahr; LiesFassung3Inhalt uses Halbjahr only when the field
        /// is missing altogether.
        /// </summary>
        private static Gleitzeitperiode PeriodeAus(string text)
        {
            Gleitzeitperiode wert;
            return System.Enum.TryParse(text, out wert) ? wert : Gleitzeitperiode.Kalenderjahr;
        }

        /// <summary>
        /// Unreadable or empty text gives ZuschlagAuszahlenGrundstundenGutschreiben.
        /// </summary>
        private static Abgeltung AbgeltungAus(string text)
        {
            Abgeltung wert;
            return System.Enum.TryParse(text, out wert)
                ? wert : Abgeltung.ZuschlagAuszahlenGrundstundenGutschreiben;
        }

        /// <summary>
        /// Parses with NumberStyles.Number in the given culture and otherwise returns ersatz;
        /// "38.5" written with InvariantCulture reads back as 38.5.
        /// </summary>
        private static decimal Zahl(string text, decimal ersatz, System.Globalization.CultureInfo kultur)
        {
            decimal wert;
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number, kultur, out wert)
                ? wert : ersatz;
        }

        /// <summary>
        /// Invariant parsing: "13:00" gives 13 hours, while an empty or unreadable field gives
        /// ersatz.
        /// </summary>
        private static System.TimeSpan Zeit(string text, System.TimeSpan ersatz)
        {
            System.TimeSpan wert;
            return System.TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out wert)
                ? wert : ersatz;
        }

        /// <summary>
        /// Ein CSV-Feld schreiben (nur bei Bedarf in Anführungszeichen).
        /// </summary>
        private static string Feld(string text)
        {
            // Null becomes an empty field. Text containing ';', '"' or a line break is quoted with
            // inner quotes doubled, so A;B becomes "A;B".
            string wert = text ?? string.Empty;
            return wert.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0
                ? "\"" + wert.Replace("\"", "\"\"") + "\"" : wert;
        }

        /// <summary>
        /// Eine Zeile nach den CSV-Regeln in ihre Felder zerlegen.
        /// </summary>
        private static System.Collections.Generic.List<string> Zerlege(string zeile)
        {
            // Only a quote at the start of a field opens a quoted section. Inside it, a doubled
            // quote adds one quote, a single quote ends the section, and characters after the
            // closing quote are still appended.
            var felder = new System.Collections.Generic.List<string>();
            var aktuell = new System.Text.StringBuilder();
            bool inAnfuehrung = false;
            for (int i = 0; i < zeile.Length; i++)
            {
                char z = zeile[i];
                if (inAnfuehrung)
                {
                    if (z == '"')
                    {
                        if (i + 1 < zeile.Length && zeile[i + 1] == '"')
                        {
                            aktuell.Append('"');
                            i++;
                        }
                        else
                        {
                            inAnfuehrung = false;
                        }
                    }
                    else
                    {
                        aktuell.Append(z);
                    }
                }
                else if (z == '"' && aktuell.Length == 0)
                {
                    inAnfuehrung = true;
                }
                else if (z == ';')
                {
                    // Every ';' outside quotes ends a field, so "a;;b" gives the three fields "a",
                    // "" and "b".
                    felder.Add(aktuell.ToString());
                    aktuell.Length = 0;
                }
                else
                {
                    aktuell.Append(z);
                }
            }
            // The last field is added after the loop, so a trailing ';' gives a trailing empty
            // field and an empty line gives one empty field.
            felder.Add(aktuell.ToString());
            return felder;
        }

        /// <summary>Die Zusatzentropie für das Entschlüsseln der Fassung 1.</summary>
        private static readonly byte[] Zusatz =
            System.Text.Encoding.UTF8.GetBytes("Ersatzruhe.Arbeitszeitmodelle");
    }
}
