/*
 * Edits one employee record in a modal WinForms dialog: client, name, personnel number,
 * social-insurance number and a list of dated "Stände". Each Stand binds a Kollektivvertrag, an
 * Arbeitszeitmodell template, All-In pay and a pay-table grading. The constructor copies the
 * record's Stände into a private list, so the controls only ever change these copies. Uebernehmen
 * writes the visible values into the shown Stand before every switch, template change or save. A
 * shared flag, fuellt, marks programmatic filling so that change handlers ignore the events it
 * raises. Only KnopfSpeichern_Click, after all its checks pass, writes the name, the numbers and
 * the sorted copies back into the record and closes with OK.
 */
namespace TalraRio
{
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalraRio.Kern;
using M_Tools;

/// <summary>Unter welchem Namen und mit welchem Kollektivvertrag ein Mitarbeiter<br />
///   gerechnet wird, Personalnummer, Sozialversicherungsnummer und<br />
///   Arbeitszeitmodelle.</summary>
public class ModellFenster : Form
{
  /// <summary>
  /// The record being edited; nothing in it changes until KnopfSpeichern_Click has passed every
  /// check.
  /// </summary>
  private readonly Mitarbeiterakte akte;
  /// <summary>
  /// May be null. Then the client, contract and template lists stay empty, GewaehlterKlient is null
  /// and the template button does nothing.
  /// </summary>
  private readonly Aktenspeicher speicher;
  /// <summary>
  /// Working copies of the record's Stände and the only list the controls change. Additions are
  /// appended unsorted, so every reader that needs order sorts by GueltigAb itself.
  /// </summary>
  private readonly List<Arbeitszeitmodell> staende;
  /// <summary>
  /// The Stand whose values the controls currently show. It is null while the selection is being
  /// rebuilt, which keeps StandGewaehlt from writing the controls into a Stand that is no longer
  /// displayed.
  /// </summary>
  private Arbeitszeitmodell gezeigt;
  /// <summary>
  /// True while code fills controls, so the change handlers return early. Nested fill helpers save
  /// and restore it rather than clearing it, so an outer fill stays protected after an inner one
  /// finishes.
  /// </summary>
  private bool fuellt;
  /// <summary>
  /// Optional duplicate test, called on save with the record, the chosen client and the normalised
  /// name; true blocks the save. When it is null, the check is skipped.
  /// </summary>
  private readonly Func<Mitarbeiterakte, string, string, bool> belegt;
  private IContainer components;
  private TableLayoutPanel gliederung;
  private Label schriftZweck;
  private Label schriftKlient;
  private Label wertKlient;
  private Label schriftMitarbeiter;
  private Label wertMitarbeiter;
  private Label schriftPersonalnummer;
  private Label wertPersonalnummer;
  private Label schriftNummer;
  private TextBox feldNummer;
  private Label schriftNummerHinweis;
  private Label schriftStand;
  private FlowLayoutPanel standbereich;
  private ComboBox auswahlStand;
  private Button knopfNeuerStand;
  private Button knopfStandLoeschen;
  private Label schriftGueltigAb;
  private DateTimePicker feldGueltigAb;
  private Label schriftKv;
  private FlowLayoutPanel kvbereich;
  private ComboBox auswahlKv;
  private Button knopfVorlagen;
  private CheckBox hakenGleitzeit;
  private Label schriftTagesgrenze;
  private NumericUpDown feldTagesgrenze;
  private Label schriftNormalarbeitszeit;
  private NumericUpDown feldNormalarbeitszeit;
  private Label schriftWochenstunden;
  private NumericUpDown feldWochenstunden;
  private Label schriftMehrarbeit;
  private NumericUpDown feldMehrarbeit;
  private CheckBox hakenSamstag;
  private Label schriftSamstagBis;
  private DateTimePicker feldSamstagBis;
  private Label schriftSonntag;
  private CheckBox hakenAllIn;
  private Label schriftAllInGehalt;
  private NumericUpDown feldAllInGehalt;
  private Label schriftKvMindestgehalt;
  private NumericUpDown feldKvMindestgehalt;
  private Label schriftDeckung;
  private ComboBox auswahlDeckung;
  private Label schriftGruppe;
  private ComboBox auswahlGruppe;
  private Label schriftStufe;
  private ComboBox auswahlStufe;
  private Label schriftMindestgehalt;
  private Label wertMindestgehalt;
  private Label schriftDecktAb;
  private FlowLayoutPanel decktbereich;
  private CheckBox hakenDecktMehrarbeit;
  private CheckBox hakenDecktNacht;
  private CheckBox hakenDecktSonnFeiertag;
  private Label schriftUeberstundenAbgeltung;
  private ComboBox auswahlUeberstundenAbgeltung;
  private Label schriftFeiertagAbgeltung;
  private ComboBox auswahlFeiertagAbgeltung;
  private FlowLayoutPanel knopfbereich;
  private Button knopfSpeichern;
  private Button knopfAbbrechen;
  private ToolTip hinweise;

  /// <summary>
  /// Created by field initialisers, so these exist before InitializeComponent runs. The
  /// Kollektivvertrag row is laid out there, while StammdatenEinrichten swaps the client, name and
  /// personnel-number controls and wertTage into cells that already exist.
  /// </summary>
  private readonly ComboBox auswahlKlient = new ComboBox ();
  private readonly TextBox feldName = new TextBox ();
  private readonly TextBox feldPersonalnummer = new TextBox ();
  private readonly Label wertTage = new Label { AutoSize = true };
  private readonly Label schriftVertrag = new Label ();
  private readonly ComboBox auswahlVertrag = new ComboBox ();

  /// <summary>
  /// Passes null for belegt and false for neu, so no duplicate check runs and the title reads
  /// "Mitarbeiter bearbeiten".
  /// </summary>
  public ModellFenster (Mitarbeiterakte akte,
                         Aktenspeicher speicher)
    : this (akte, speicher, null, false)
  {
  }

  /// <summary>
  /// The steps run in a fixed order. The controls must exist before StammdatenEinrichten swaps grid
  /// cells and wires handlers, and Fuelle runs last so that every list and handler is in place when
  /// the first Stand gets selected. neu only chooses the window title.
  /// </summary>
  public ModellFenster (Mitarbeiterakte akte,
                         Aktenspeicher speicher,
                         Func<Mitarbeiterakte, string, string, bool> belegt,
                         bool neu)
  {
    // Only a null record is refused; speicher and belegt may both be null.
    if (akte == null) throw new ArgumentNullException ("akte");
    this.akte = akte;
    this.speicher = speicher;
    this.belegt = belegt;
    // Die Stände dieses Mitarbeiters als kopierten Satz, damit Abbrechen die Akte<br />
    // unverändert lässt.
    staende = akte.Staende.Select (s => s.Kopie ()).OrderBy (s => s.GueltigAb).ToList ();
    this.InitializeComponent ();
    StammdatenEinrichten (neu);
    Tooltiptext.UmbrechenFuer (this, this.hinweise);
    Gestaltung.Knopf (this.knopfNeuerStand, "add", Knopfart.Neben);
    Gestaltung.Knopf (this.knopfStandLoeschen, "delete", Knopfart.Neben);
    Gestaltung.Knopf (this.knopfVorlagen, "document_edit", Knopfart.Neben);
    Gestaltung.Knopf (this.knopfSpeichern, "save", Knopfart.Haupt);
    Gestaltung.Knopf (this.knopfAbbrechen, "dismiss", Knopfart.Neben);
    LesehilfeFenster.Anmelden (this);
    Gestaltung.Einpassen (this, this.gliederung);
    Fuelle ();
  }

  /// <summary>Der Mitarbeiter mit den Stammdaten, der Personalnummer, der<br />
  ///   Sozialversicherungsnummer und den Ständen. Beim Abbrechen hat er auch<br />
  ///   hier seine alten Werte.</summary>
  public Mitarbeiterakte Akte { get { return this.akte; } }

  /// <summary>Ob die Arbeitszeitmodelle in der Sammlung geändert oder neu angelegt<br />
  ///   worden sind.</summary>
  public bool VorlagenGeaendert { get; private set; }

  /// <summary>
  /// Adjusts the layout built by InitializeComponent. It rewrites the title and intro text, builds
  /// the client list and replaces the three placeholder labels with editable controls in the same
  /// grid cells. It also swaps the daily-hours number field for a read-only per-weekday text. The
  /// handlers it wires keep the contract, the grading and the minimum-pay display in step with each
  /// other.
  /// </summary>
  private void StammdatenEinrichten (bool neu)
  {
    Text = neu ? "Neuer Mitarbeiter" : "Mitarbeiter bearbeiten";
    this.schriftZweck.Text =
      "Die Angaben zu diesem Mitarbeiter: Klient, Name, Personalnummer und " +
      "Sozialversicherungsnummer, dazu sein Kollektivvertrag und das Arbeitszeitmodell " +
      "aus der Sammlung. Beides braucht jeder Mitarbeiter. Die Regeln darunter kommen aus " +
      "dem Modell. Ändert sich etwas, leg einen neuen Stand mit „gültig ab“ an: frühere " +
      "Monate rechnen dann weiter mit dem alten Stand.";
    Beschriftung (this.schriftVertrag, "schriftVertrag", "Kollektivvertrag:");
    this.auswahlVertrag.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlVertrag.Width = 320;
    this.auswahlVertrag.Margin = new Padding (3, 3, 3, 8);
    // Ein anderer Kollektivvertrag hat andere Gruppen und Stufen, damit auch ein<br />
    // anderes Mindestgehalt.
    this.auswahlVertrag.SelectedIndexChanged +=
      (s, e) => { EinstufungFuellen (this.gezeigt); };
    // Das von Hand eingetragene Mindestgehalt gilt ohne Tabellenzeile.
    this.feldKvMindestgehalt.ValueChanged += (s, e) => { MindestgehaltZeigen (); };
    // Das gezeigte Mindestgehalt hängt am Monat des gültig-ab-Datums.
    this.feldGueltigAb.ValueChanged += (s, e) => { MindestgehaltZeigen (); };
    // Anderer Klient, andere Kollektivverträge. Die gezeigten Werte werden zuerst<br />
    // in den Stand übernommen.
    this.auswahlKlient.SelectedIndexChanged += (s, e) =>
    { if (this.gezeigt != null) Uebernehmen (this.gezeigt);
      // VertraegeFuellen clears the contract list, so VertragZeigen has to select the Stand's
      // contract again afterwards. If the new client's list lacks that contract, the selection
      // stays empty, and the next Uebernehmen then sets the Stand's contract to null. While Fuelle
      // sets the client, gezeigt is still null, so only the list is rebuilt.
      VertraegeFuellen (); if (this.gezeigt != null) VertragZeigen (this.gezeigt); };
    this.hinweise.SetToolTip (this.schriftVertrag, "Nach welchem Kollektivvertrag " +
      "dieser Mitarbeiter gerechnet wird.");
    this.hinweise.SetToolTip (this.auswahlVertrag, "Nach welchem Kollektivvertrag " +
      "Überstunden, Zuschläge, Mehrarbeit und Nachtzulage gerechnet werden. Zur Wahl " +
      "stehen die Kollektivverträge seines Klienten; welche das sind, hakst du unter " +
      "„Klienten …“ an. Hat der Klient noch keinen, stehen alle zur Wahl und der " +
      "gewählte kommt zum Klienten dazu.");
    this.auswahlKlient.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlKlient.Width = 320;
    // Clients are listed by name, ignoring case under the current culture; without a store the
    // list stays empty.
    if (speicher != null)
      foreach (Klient z in speicher.Klienten.Values.OrderBy
        (k => k.Name, StringComparer.CurrentCultureIgnoreCase))
        this.auswahlKlient.Items.Add (z.Name);
    // A client name stored on the record but missing from the store is still added, so the
    // record's own client stays selectable and survives a save unchanged.
    if (akte.Klient.Length > 0 && !this.auswahlKlient.Items.Contains (akte.Klient))
      this.auswahlKlient.Items.Add (akte.Klient);
    this.feldName.Width = 320;
    this.feldPersonalnummer.Width = 160;
    // Each placeholder label maps to the control that takes over its grid cell.
    var textfelder = new Dictionary<Label, Control> {
      { this.wertKlient, this.auswahlKlient },
      { this.wertMitarbeiter, this.feldName },
      { this.wertPersonalnummer, this.feldPersonalnummer } };
    foreach (var feld in textfelder)
    {
      // The cell is read while the label is still in the grid. The label's margin goes to the new
      // control, so rows keep their spacing; the Personalnummer row keeps its larger bottom gap
      // this way.
      TableLayoutPanelCellPosition zelle = this.gliederung.GetPositionFromControl (feld.Key);
      feld.Value.Margin = feld.Key.Margin;
      this.gliederung.Controls.Remove (feld.Key);
      this.gliederung.Controls.Add (feld.Value, zelle.Column, zelle.Row);
    }
    // Statt des Zahlenfelds zeigt die Zeile die Stunden je Wochentag aus dem Modell.
    TableLayoutPanelCellPosition tagesplatz =
      this.gliederung.GetPositionFromControl (this.feldNormalarbeitszeit);
    // A top margin of 6 lines the text up with the captions set by Beschriftung, and grey text
    // marks the value as read-only.
    this.wertTage.Margin = new Padding (3, 6, 3, 3);
    this.wertTage.ForeColor = SystemColors.GrayText;
    // feldNormalarbeitszeit leaves the grid but stays in use: StandZeigen still loads its value
    // and FelderNachfuehren still disables it.
    this.gliederung.Controls.Remove (this.feldNormalarbeitszeit);
    this.gliederung.Controls.Add (this.wertTage, tagesplatz.Column, tagesplatz.Row);
    this.schriftNormalarbeitszeit.Text = "Stunden je Wochentag:";
    this.hinweise.SetToolTip (this.schriftNormalarbeitszeit, "Die Normalarbeitszeit je " +
      "Wochentag laut Modell. Nennt der Zeitnachweis eine Sollzeit, zählt diese.");
    this.hinweise.SetToolTip (this.wertTage, "Die Normalarbeitszeit je Wochentag " +
      "laut Modell. Ändern unter „Modelle …“.");
    // All three share TabIndex 0 with feldNummer, the first control in the numbering
    // InitializeComponent assigns from 0 upward.
    this.auswahlKlient.TabIndex = 0;
    this.feldName.TabIndex = 0;
    this.feldPersonalnummer.TabIndex = 0;
    this.hinweise.SetToolTip (this.auswahlKlient, "Zu welchem Klienten der Mitarbeiter " +
      "gehört. Stimmt die Zuordnung nicht, wähl hier den richtigen.");
    this.hinweise.SetToolTip (this.feldName, "Der Name, wie er im Zeitnachweis steht, " +
      "üblich Nachname Vorname. Beim Einlesen wird der Mitarbeiter über Klient und Name " +
      "gefunden; änderst du ihn, muss er zum Zeitnachweis passen.");
    this.hinweise.SetToolTip (this.feldPersonalnummer, "Die Personalnummer laut Zeitnachweis.");
    this.hinweise.SetToolTip (this.schriftKlient, "Zu welchem Klienten der Mitarbeiter gehört.");
    this.hinweise.SetToolTip (this.schriftMitarbeiter, "Der Name des Mitarbeiters.");
    this.hinweise.SetToolTip (this.schriftPersonalnummer, "Die Personalnummer des Mitarbeiters.");
  }

  /// <summary>
  /// Loads the record into the controls. The client is selected before VertraegeFuellen so the
  /// contract list matches that client, and the template list is filled before StandlisteFuellen,
  /// because StandZeigen can only select items already present. An empty client string leaves the
  /// client selection empty.
  /// </summary>
  private void Fuelle ()
  {
    this.auswahlKlient.SelectedItem = akte.Klient.Length > 0 ? akte.Klient : null;
    this.feldName.Text = akte.Mitarbeiter;
    this.feldPersonalnummer.Text = akte.Personalnummer;
    // Setting Text raises TextChanged, which already runs NummerPruefen through NummerGeaendert.
    this.feldNummer.Text = akte.NummerText;
    NummerPruefen ();
    VorlagenListeFuellen ();
    VertraegeFuellen ();
    // The copies were sorted by GueltigAb in the constructor, so Last() is the Stand that starts
    // latest and opens first.
    StandlisteFuellen (staende.Last ());
  }

  private Klient GewaehlterKlient
  {
    // Resolves the selected client name through the store and gives null when there is no store.
    get { return speicher == null ? null : speicher.KlientZu (this.auswahlKlient.SelectedItem as string); }
  }

  /// <summary>Nur die Kollektivverträge des gewählten Klienten; hat der Klient noch<br />
  ///   keine hinterlegt, alle, damit ein erster Mitarbeiter die Liste anlegen kann.</summary>
  private void VertraegeFuellen ()
  {
    // Saves the caller's fuellt value and restores it at the end, so a call made inside another
    // fill does not end that fill's protection early.
    bool uebernahme = fuellt;
    fuellt = true;
    this.auswahlVertrag.Items.Clear ();
    if (speicher != null)
    {
      Klient klient = GewaehlterKlient;
      // With no client selected, or a client that has no contracts yet, every contract in the
      // store is offered. Otherwise only the contracts whose names the client has are offered.
      IEnumerable<Kollektivvertrag> zurAuswahl = klient == null || klient.Kollektivvertraege.Count == 0
                                                   ? speicher.Vorlagen.Values
                                                   : speicher.Vorlagen.Values.Where
                                                       (v => klient.HatKollektivvertrag (v.Name));
      // Items are the contract objects themselves, so selection and Contains compare them with the
      // Stand's Kollektivvertrag, and the list shows each object's ToString.
      foreach (Kollektivvertrag v in zurAuswahl.OrderBy
        (v => v.Name, StringComparer.CurrentCultureIgnoreCase))
        this.auswahlVertrag.Items.Add (v);
    }
    fuellt = uebernahme;
  }

  /// <summary>Den Kollektivvertrag eines Standes zeigen; steht er nicht in der<br />
  ///   Auswahl, bleibt die Auswahl leer.</summary>
  private void VertragZeigen (Arbeitszeitmodell stand)
  {
    bool uebernahme = fuellt;
    fuellt = true;
    // A contract missing from the list, for example after switching to a client that lacks it,
    // leaves the selection empty instead of being added.
    this.auswahlVertrag.SelectedItem = stand.Kollektivvertrag != null
                                       && this.auswahlVertrag.Items.Contains (stand.Kollektivvertrag)
                                       ? stand.Kollektivvertrag : null;
    fuellt = uebernahme;
  }

  private void VorlagenListeFuellen ()
  {
    // Every template in the store is listed by name, case-insensitive, and the list is not
    // filtered by client. Items are the template objects, so StandZeigen selects by object.
    this.auswahlKv.Items.Clear ();
    if (speicher != null)
      foreach (Modellvorlage v in speicher.Modelle.Values.OrderBy
        (m => m.Name, StringComparer.CurrentCultureIgnoreCase))
        this.auswahlKv.Items.Add (v);
  }

  /// <summary>Die Auswahlliste der Stände mit dem gewählten aufbauen und ihn<br />
  ///   zeigen. Die Einträge stehen aufsteigend nach ihrem Beginn.</summary>
  private void StandlisteFuellen (Arbeitszeitmodell auswaehlen)
  {
    // Rebuilding the items happens under fuellt, so any selection event it causes is ignored.
    fuellt = true;
    this.auswahlStand.Items.Clear ();
    foreach (Arbeitszeitmodell s in staende.OrderBy (s => s.GueltigAb))
      this.auswahlStand.Items.Add (new Standeintrag (s));
    fuellt = false;
    // fuellt is cleared and gezeigt nulled before the index is set. StandGewaehlt then shows the
    // chosen Stand without writing the controls into the Stand shown before.
    gezeigt = null;
    // The index is found in the same GueltigAb order as the items. With three Stände at positions
    // 0, 1 and 2, passing the middle one selects 1; a Stand not in the list gives IndexOf −1, and
    // Math.Max turns that into 0, the earliest.
    this.auswahlStand.SelectedIndex =
      Math.Max (0, staende.OrderBy (s => s.GueltigAb).ToList ().IndexOf (auswaehlen));
    // The delete button follows the count, so the last remaining Stand cannot be removed.
    this.knopfStandLoeschen.Enabled = staende.Count > 1;
  }

  private void StandGewaehlt (object sender, EventArgs e)
  {
    // Ignores selection changes made during a fill.
    if (fuellt) return;
    // Writes the controls back into the Stand shown so far before switching, so edits survive
    // moving between Stände. Right after StandlisteFuellen, gezeigt is null and this write is
    // skipped.
    if (gezeigt != null) Uebernehmen (gezeigt);
    var eintrag = this.auswahlStand.SelectedItem as Standeintrag;
    gezeigt = eintrag == null ? null : eintrag.Stand;
    if (gezeigt != null) StandZeigen (gezeigt);
  }

  /// <summary>
  /// Loads every control from the Stand under fuellt, so the checkbox, selection and value handlers
  /// ignore these assignments. FelderNachfuehren then runs once for the final state, setting which
  /// controls are enabled and the minimum-pay text.
  /// </summary>
  private void StandZeigen (Arbeitszeitmodell stand)
  {
    fuellt = true;
    // DateTime.MinValue means "no start date": the box stays unticked. The picker still needs a
    // date, so today is shown. The tick is set after the date, which ticks the picker again.
    this.feldGueltigAb.Value = stand.GueltigAb == DateTime.MinValue ? DateTime.Today
                                                                    : stand.GueltigAb;
    this.feldGueltigAb.Checked = stand.GueltigAb != DateTime.MinValue;
    // The template is selected only if its object is in the list; otherwise the selection stays
    // empty, and Uebernehmen keeps the Stand's existing template.
    this.auswahlKv.SelectedItem = stand.Vorlage != null && this.auswahlKv.Items.Contains (stand.Vorlage)
                                  ? stand.Vorlage : null;
    VertragZeigen (stand);
    this.hakenGleitzeit.Checked = stand.MitGleitzeit;
    // Begrenzt clamps each stored number into the field's range, because a value outside Minimum
    // to Maximum would make the Value assignment throw.
    this.feldTagesgrenze.Value = Begrenzt (stand.GleitzeitTagesgrenze, this.feldTagesgrenze);
    this.feldNormalarbeitszeit.Value = Begrenzt (stand.TaeglicheNormalarbeitszeit, this.feldNormalarbeitszeit);
    this.wertTage.Text = TageText (stand);
    this.feldWochenstunden.Value = Begrenzt (stand.Wochenstunden, this.feldWochenstunden);
    this.feldMehrarbeit.Value = Begrenzt (stand.MehrarbeitBisWochenstunden, this.feldMehrarbeit);
    this.hakenSamstag.Checked = stand.SamstagImRahmen;
    // SamstagBis is a time of day. Adding it to today's date gives the picker a DateTime, of which
    // only the HH:mm part is shown.
    this.feldSamstagBis.Value = DateTime.Today + stand.SamstagBis;
    this.hakenAllIn.Checked = stand.AllIn;
    this.feldAllInGehalt.Value = Begrenzt (stand.AllInGehalt, this.feldAllInGehalt);
    this.feldKvMindestgehalt.Value = Begrenzt (stand.KvMindestgehalt, this.feldKvMindestgehalt);
    // The enum value serves as the item index, so the items "Monat", "Quartal" and "Kalenderjahr"
    // must keep the enum's numeric order. The two Abgeltung lists below follow the same rule.
    this.auswahlDeckung.SelectedIndex = (int) stand.DeckungZeitraum;
    this.hakenDecktMehrarbeit.Checked = stand.DecktMehrarbeit;
    this.hakenDecktNacht.Checked = stand.DecktNachtzulage;
    this.hakenDecktSonnFeiertag.Checked = stand.DecktSonnFeiertag;
    // Runs while fuellt is set, so EinstufungFuellen takes group and stage from the Stand rather
    // than from the selection left by the previous Stand.
    EinstufungFuellen (stand);
    this.auswahlUeberstundenAbgeltung.SelectedIndex = (int) stand.UeberstundenAbgeltung;
    this.auswahlFeiertagAbgeltung.SelectedIndex = (int) stand.FeiertagsarbeitAbgeltung;
    // fuellt is cleared before FelderNachfuehren, which itself fills nothing and only sets
    // enabling and the minimum-pay text.
    fuellt = false;
    FelderNachfuehren ();
  }

  /// <summary>Die sichtbaren Werte in den Stand holen; wird vor jedem Wechsel<br />
  ///   gerufen und beim Speichern.</summary>
  private void Uebernehmen (Arbeitszeitmodell stand)
  {
    // Only the validity date, All-In flag and pay, coverage period, template, contract, grading
    // and the three coverage flags are written here. The Gleitzeit, hours, Saturday and Abgeltung
    // controls are displayed but never read back. An unticked date box is stored as
    // DateTime.MinValue.
    stand.GueltigAb = this.feldGueltigAb.Checked ? this.feldGueltigAb.Value.Date : DateTime.MinValue;
    stand.AllIn = this.hakenAllIn.Checked;
    // Über welchen Zeitraum die Überzahlung gegen die Mehrleistungen gestellt wird.<br />
    // Bleibt die Auswahl leer, gilt der alte Wert weiter.
    if (this.auswahlDeckung.SelectedIndex >= 0)
      stand.DeckungZeitraum = (Deckungszeitraum) this.auswahlDeckung.SelectedIndex;
    // Das Modell zuordnen; fehlt die Auswahl, bleibt die bisherige Bindung.
    stand.ModellZuordnen (this.auswahlKv.SelectedItem as Modellvorlage ?? stand.Vorlage);
    // Der Kollektivvertrag. Bleibt die Auswahl leer, gilt der bisherige weiter,<br />
    // solange er zur Wahl steht.
    stand.Kollektivvertrag = this.auswahlVertrag.SelectedItem as Kollektivvertrag
                             ?? (stand.Kollektivvertrag != null && this.auswahlVertrag.Items.Contains (stand.Kollektivvertrag)
                                 ? stand.Kollektivvertrag : null);
    // The manual minimum pay is stored even when a grading is chosen; MindestgehaltFehlt treats
    // any value above zero as present.
    stand.AllInGehalt = this.feldAllInGehalt.Value;
    stand.KvMindestgehalt = this.feldKvMindestgehalt.Value;
    // Die Einstufung in der Gehaltstabelle; ohne Wahl gilt das Mindestgehalt von Hand.
    stand.Gruppe = this.auswahlGruppe.SelectedItem as string ?? string.Empty;
    stand.Stufe = this.auswahlStufe.SelectedItem as string ?? string.Empty;
    stand.DecktMehrarbeit = this.hakenDecktMehrarbeit.Checked;
    stand.DecktNachtzulage = this.hakenDecktNacht.Checked;
    stand.DecktSonnFeiertag = this.hakenDecktSonnFeiertag.Checked;
  }

  /// <summary>Die Normalarbeitszeit je Wochentag aus dem Modell, ein Text je Tag,<br />
  ///   ohne Null-Tage, mit Mittelpunkt getrennt; sind keine Tage gesetzt, die<br />
  ///   tägliche Normalarbeitszeit.</summary>
  private static string TageText (Arbeitszeitmodell stand)
  {
    // Without a template, or with one that has no per-weekday hours, one daily figure is shown
    // with two decimals in the current culture, for example "7,70 Std. am Tag" under a German
    // culture.
    if (stand.Vorlage == null || !stand.Vorlage.TageGesetzt)
      return stand.TaeglicheNormalarbeitszeit.ToString ("0.00") + " Std. am Tag";
    string[] namen = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
    TimeSpan[] tage = stand.Vorlage.Tage;
    // Index 0 to 6 maps Monday to Sunday, and days with zero hours drop out. Hours set only Monday
    // to Friday give five parts joined by " · ", with Saturday and Sunday left out.
    return string.Join (" · ", Enumerable.Range (0, 7)
      .Where (i => tage[i] > TimeSpan.Zero)
      .Select (i => namen[i] + " " + StundenKonverter.Text (tage[i])));
  }

  /// <summary>Ein Zahlenwert, auf die Spanne des Feldes gezogen, damit<br />
  ///   ».Value=« nicht aus dem Bereich wirft.</summary>
  private static decimal Begrenzt (decimal wert, NumericUpDown feld)
  {
    // With Minimum 1 and Maximum 12, a stored 0 becomes 1, a stored 14 becomes 12 and a stored 7.7
    // stays as it is.
    return wert < feld.Minimum ? feld.Minimum
         : wert > feld.Maximum ? feld.Maximum : wert;
  }

  /// <summary>Die gewählte Vorlage dem angezeigten Stand zuordnen und ihn neu<br />
  ///   zeigen; sein Eintrag in der Stände-Auswahl bekommt den neuen Text.</summary>
  private void KvGewaehlt (object sender, EventArgs e)
  {
    // Wired to SelectionChangeCommitted, which fires on a user's choice but not when code sets
    // SelectedItem, so StandZeigen does not re-enter here. An empty selection is ignored as well.
    if (fuellt || gezeigt == null || !(this.auswahlKv.SelectedItem is Modellvorlage)) return;
    // Uebernehmen binds the chosen template through ModellZuordnen and keeps the other edits.
    // StandZeigen then reloads every control from the Stand so the template's values appear.
    Uebernehmen (gezeigt);
    StandZeigen (gezeigt);
    int platz = this.auswahlStand.SelectedIndex;
    fuellt = true;
    // Replacing the item object refreshes its text with the new template name. This happens under
    // fuellt, so any selection event it raises is ignored.
    if (platz >= 0) this.auswahlStand.Items[platz] = new Standeintrag (gezeigt);
    fuellt = false;
  }

  /// <summary>Einen neuen Stand anlegen: eine Kopie des jüngsten, gültig ab dem<br />
  ///   Ersten des nächsten Monats.</summary>
  private void KnopfNeuerStand_Click (object sender, EventArgs e)
  {
    // Saves the shown edits first, so that copying the latest Stand includes unsaved changes
    // whenever the latest Stand is the one on screen.
    if (gezeigt != null) Uebernehmen (gezeigt);
    // The copy is always taken from the latest Stand, whichever Stand is currently shown.
    Arbeitszeitmodell basis = staende.OrderBy (s => s.GueltigAb).Last ().Kopie ();
    DateTime heute = DateTime.Today;
    // On any day of a month this gives the first of the following month; in December AddMonths
    // rolls over into January of the next year. If the latest Stand already starts on that day,
    // two Stände share a date and saving refuses until one is changed.
    basis.GueltigAb = new DateTime (heute.Year, heute.Month, 1).AddMonths (1);
    staende.Add (basis);
    StandlisteFuellen (basis);
    // Focus goes to the date so the start can be adjusted right away.
    this.feldGueltigAb.Focus ();
  }

  private void KnopfStandLoeschen_Click (object sender, EventArgs e)
  {
    // The button is disabled at one Stand, but the count is checked again here.
    if (gezeigt == null || staende.Count <= 1) return;
    if (MessageBox.Show (this, "Den Stand " + new Standeintrag (gezeigt).ToString ()
                               + " löschen? Die Monate, für die er galt, rechnen danach "
                               + "mit dem Stand davor.", "Stand löschen",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
      return;
    // The removed Stand was the one shown, so gezeigt is cleared to keep StandlisteFuellen from
    // writing the controls into it. The latest remaining Stand is selected next.
    staende.Remove (gezeigt);
    gezeigt = null;
    StandlisteFuellen (staende.OrderBy (s => s.GueltigAb).Last ());
  }

  /// <summary>Die Sammlung der Arbeitszeitmodelle öffnen. Wurde dort weder bestätigt<br />
  ///   noch etwas geändert, bleibt alles, wie es war; sonst wird die Liste der Modelle<br />
  ///   neu geholt und der gezeigte Stand wieder angezeigt.</summary>
  private void KnopfVorlagen_Click (object sender, EventArgs e)
  {
    // Without a store there is no collection to open.
    if (speicher == null) return;
    // Die angezeigten Werte zuerst in den Stand holen.
    if (gezeigt != null) Uebernehmen (gezeigt);
    // The name of the shown Stand's template is handed over, presumably to preselect it.
    string markiert = gezeigt != null && gezeigt.Vorlage != null ? gezeigt.Vorlage.Name : null;
    using (var fenster = new ModelleFenster (speicher, markiert))
    {
      // Only a cancel with nothing changed returns here, before any list is touched.
      if (fenster.ShowDialog (this) != DialogResult.OK && !fenster.VorlagenGeaendert) return;
    }
    // Tells the caller that the collection changed; it is set on any OK or change and is never
    // reset within this dialog.
    VorlagenGeaendert = true;
    // The template list is reloaded from the store. A Stand's template is selected again only if
    // its object is still in the new list.
    VorlagenListeFuellen ();
    Arbeitszeitmodell zuletzt = gezeigt;
    // The shown values were already written at the start, so gezeigt is cleared to stop
    // StandGewaehlt from writing them a second time.
    gezeigt = null;
    StandlisteFuellen (zuletzt ?? staende.Last ());
  }

  /// <summary>Reagiert auf eine Änderung bei Gleitzeit, Samstag oder All-In und<br />
  ///   führt die Felder nach.</summary>
  private void GleitzeitGeaendert (object sender, EventArgs e) { FelderNachfuehren (); }
  private void SamstagGeaendert (object sender, EventArgs e) { FelderNachfuehren (); }
  private void AllInGeaendert (object sender, EventArgs e) { FelderNachfuehren (); }

  /// <summary>
  /// Derives which controls are enabled from the All-In box and the grading lists, then refreshes
  /// the minimum-pay line. It runs after every Stand load and every relevant box or list change.
  /// </summary>
  private void FelderNachfuehren ()
  {
    Control[] gleitzeit = {
      this.hakenGleitzeit, this.feldTagesgrenze, this.feldNormalarbeitszeit,
      this.feldWochenstunden, this.feldMehrarbeit, this.hakenSamstag,
      this.feldSamstagBis, this.auswahlUeberstundenAbgeltung, this.auswahlFeiertagAbgeltung };
    // The Gleitzeit, hours, Saturday and Abgeltung controls are always disabled here: they only
    // display the template's values.
    foreach (Control f in gleitzeit) f.Enabled = false;
    bool allIn = this.hakenAllIn.Checked;
    this.schriftDeckung.Enabled = allIn;
    this.auswahlDeckung.Enabled = allIn;
    this.schriftAllInGehalt.Enabled = allIn;
    this.feldAllInGehalt.Enabled = allIn;
    // Item 0 of the group list is always the empty string, so more than one item means the chosen
    // contract's table has groups.
    bool tabelle = this.auswahlGruppe.Items.Count > 1;
    foreach (Control f in new Control[] { this.schriftGruppe, this.auswahlGruppe,
                                         this.schriftStufe, this.auswahlStufe })
      f.Enabled = allIn && tabelle;
    // The manual field is enabled only with All-In ticked and either no table or no group chosen.
    // With All-In on, a table present and a group chosen, it is off; clearing the group turns it
    // back on; without All-In it is always off.
    bool handwert = allIn && (!tabelle || string.IsNullOrEmpty (this.auswahlGruppe.SelectedItem as string));
    this.schriftKvMindestgehalt.Enabled = handwert;
    this.feldKvMindestgehalt.Enabled = handwert;
    this.schriftMindestgehalt.Enabled = allIn;
    this.wertMindestgehalt.Enabled = allIn;
    this.schriftDecktAb.Enabled = allIn;
    this.decktbereich.Enabled = allIn;
    MindestgehaltZeigen ();
  }

  /// <summary>Die Auswahl der Gehaltstabellen-Gruppe aus dem Kollektivvertrag des<br />
  ///   Standes holen; eine Gruppe, die der Vertrag nicht kennt, wird zur leeren Wahl.</summary>
  private void EinstufungFuellen (Arbeitszeitmodell stand)
  {
    // When called during a fill, group and stage come from the Stand. When called after a user's
    // contract change, the current choices are kept if the new contract has them.
    bool uebernahme = fuellt;
    fuellt = true;
    Kollektivvertrag vertrag = this.auswahlVertrag.SelectedItem as Kollektivvertrag;
    string gruppe = this.auswahlGruppe.SelectedItem as string;
    // Example: a user switches contracts while group "C" is selected. The new list is built, and
    // "C" is selected again if the table has it; otherwise the empty entry is selected.
    if (stand != null && (gruppe == null || uebernahme)) gruppe = stand.Gruppe;
    this.auswahlGruppe.Items.Clear ();
    // The empty first entry means "no grading" and lets the manual minimum pay apply.
    this.auswahlGruppe.Items.Add (string.Empty);
    if (vertrag != null && vertrag.Gehaltstabelle != null)
      foreach (string g in vertrag.Gehaltstabelle.Gruppen ())
        this.auswahlGruppe.Items.Add (g);
    // Matching ignores case under the current culture. If the group is not found, the empty entry
    // is selected.
    this.auswahlGruppe.SelectedItem = this.auswahlGruppe.Items.Cast<string> ()
                                        .FirstOrDefault (g => string.Equals
                                          (g, gruppe ?? string.Empty, StringComparison.CurrentCultureIgnoreCase))
                                      ?? string.Empty;
    // During a fill the Stand's stage is passed. Otherwise the stage currently selected is passed,
    // falling back to the Stand's stage when nothing is selected.
    StufenFuellen (uebernahme && stand != null ? stand.Stufe
                                               : this.auswahlStufe.SelectedItem as string ?? (stand == null ? null : stand.Stufe));
    fuellt = uebernahme;
    // Runs after fuellt is restored so the enabling reflects the rebuilt lists, even when called
    // from inside an outer fill.
    FelderNachfuehren ();
  }

  /// <summary>Die Stufen der gewählten Gruppe, mit der übergebenen Stufe<br />
  ///   vorausgewählt, wenn es sie in der Gruppe gibt, sonst mit der ersten.</summary>
  private void StufenFuellen (string stufe)
  {
    bool uebernahme = fuellt;
    fuellt = true;
    Kollektivvertrag vertrag = this.auswahlVertrag.SelectedItem as Kollektivvertrag;
    string gruppe = this.auswahlGruppe.SelectedItem as string;
    // Stages are listed only when a contract is selected and a non-empty group is chosen; the
    // empty entry leaves the stage list empty.
    this.auswahlStufe.Items.Clear ();
    if (vertrag != null && !string.IsNullOrEmpty (gruppe))
      foreach (string s in vertrag.Gehaltstabelle.Stufen (gruppe))
        this.auswahlStufe.Items.Add (s);
    // The requested stage is matched ignoring case. If the group lacks it, the first stage is
    // selected; for example, stage "3" requested in a group with only "1" and "2" selects "1".
    this.auswahlStufe.SelectedItem = this.auswahlStufe.Items.Cast<string> ()
                                       .FirstOrDefault (s => string.Equals
                                         (s, stufe ?? string.Empty, StringComparison.CurrentCultureIgnoreCase));
    if (this.auswahlStufe.SelectedIndex < 0 && this.auswahlStufe.Items.Count > 0)
      this.auswahlStufe.SelectedIndex = 0;
    fuellt = uebernahme;
  }

  /// <summary>
  /// Ignored during fills. After a user's choice, the stage list is rebuilt for the new group,
  /// keeping the current stage name if that group has it.
  /// </summary>
  private void GruppeGeaendert (object sender, EventArgs e)
  {
    if (fuellt) return;
    StufenFuellen (this.auswahlStufe.SelectedItem as string);
    FelderNachfuehren ();
  }

  private void StufeGeaendert (object sender, EventArgs e)
  {
    // Stage changes during fills are left to the fill's own FelderNachfuehren call.
    if (!fuellt) FelderNachfuehren ();
  }

  /// <summary>Ob das Mindestgehalt fehlt: ohne Tabellenzeile und ohne Wert<br />
  ///   von Hand.</summary>
  private bool MindestgehaltFehlt ()
  {
    if (this.feldKvMindestgehalt.Value > decimal.Zero) return false;
    Kollektivvertrag vertrag = this.auswahlVertrag.SelectedItem as Kollektivvertrag;
    string gruppe = this.auswahlGruppe.SelectedItem as string;
    return vertrag == null || string.IsNullOrEmpty (gruppe)
           || vertrag.Gehaltstabelle.Zeile (gruppe,
                this.auswahlStufe.SelectedItem as string, DateTime.MaxValue) == null;
  }

  /// <summary>Das Mindestgehalt zeigen, mit dem die Deckung rechnet, und woher es<br />
  ///   kommt, am Monatsersten des gültig-ab-Monats, frühestens des laufenden Monats.</summary>
  private void MindestgehaltZeigen ()
  {
    // Nothing is shown until a Stand is displayed.
    if (gezeigt == null) { this.wertMindestgehalt.Text = string.Empty; return; }
    // Works on a copy filled with the unsaved choices, so the preview never changes the shown
    // Stand.
    Arbeitszeitmodell probe = gezeigt.Kopie ();
    // With no contract selected, the Stand's stored contract is used for the preview.
    probe.Kollektivvertrag = this.auswahlVertrag.SelectedItem as Kollektivvertrag ?? probe.Kollektivvertrag;
    probe.Gruppe = this.auswahlGruppe.SelectedItem as string ?? string.Empty;
    probe.Stufe = this.auswahlStufe.SelectedItem as string ?? string.Empty;
    probe.KvMindestgehalt = this.feldKvMindestgehalt.Value;
    // The later of today and a ticked gültig-ab date is used. A Stand that starts on the 15th of a
    // month three months ahead is previewed for the first of that month; an unticked box or a past
    // date gives the first of the current month.
    DateTime heute = this.feldGueltigAb.Checked && this.feldGueltigAb.Value.Date > DateTime.Today
                     ? this.feldGueltigAb.Value.Date : DateTime.Today;
    DateTime monat = new DateTime (heute.Year, heute.Month, 1);
    string quelle;
    decimal betrag = probe.Mindestgehalt (monat, out quelle);
    // The amount is formatted with two decimals in the current culture, together with the source
    // text and the month name. An amount of zero or less shows the hint instead.
    this.wertMindestgehalt.Text = betrag > decimal.Zero
      ? string.Format (CultureInfo.CurrentCulture,
          "{0:N2} Euro, {1} (Stand {2:MMMM yyyy})", betrag, quelle, monat)
      : "fehlt: wähl Gruppe und Stufe oder trag es unten von Hand ein";
  }

  private void NummerGeaendert (object sender, EventArgs e) { NummerPruefen (); }

  /// <summary>Ob die Sozialversicherungsnummer zehn Ziffern hat und ihre Prüfziffer<br />
  ///   stimmt, als Rückmeldung am Feld, ohne etwas zu erzwingen.</summary>
  private void NummerPruefen ()
  {
    // Only digits count, so spaces or slashes typed between groups are ignored. Nine digits show
    // "9 von 10 Ziffern", and an empty field shows the format hint.
    string zahlen = Regex.Replace (this.feldNummer.Text, @"\D", string.Empty);
    if (zahlen.Length == 0)
    {
      this.feldNummer.BackColor = SystemColors.Window;
      this.schriftNummerHinweis.Text = "zehn Ziffern: vier Stellen laufende Nummer, "
                                       + "dann das Geburtsdatum";
      return;
    }
    // Wrong lengths get no colour; only a full ten digits is coloured green or red.
    if (zahlen.Length != 10)
    {
      this.feldNummer.BackColor = SystemColors.Window;
      this.schriftNummerHinweis.Text = zahlen.Length + " von 10 Ziffern";
      return;
    }
    // The check digit test itself lives in Mitarbeiterakte.NummerStimmt.
    if (Mitarbeiterakte.NummerStimmt (zahlen))
    {
      this.feldNummer.BackColor = Gut;
      this.schriftNummerHinweis.Text = "Die Prüfziffer stimmt.";
    }
    else
    {
      this.feldNummer.BackColor = Falsch;
      this.schriftNummerHinweis.Text = "Die Prüfziffer stimmt nicht. Sieh die "
                                       + "Nummer noch einmal nach.";
    }
  }

  /// <summary>
  /// The checks run in this order: client and name, duplicate name, number length, check digit
  /// confirmation, writing the shown values, duplicate start dates, missing bindings, and the
  /// All-In warning. Each failure returns before anything reaches the record, so the record is only
  /// changed once every check has passed.
  /// </summary>
  private void KnopfSpeichern_Click (object sender, EventArgs e)
  {
    string klient = (this.auswahlKlient.SelectedItem as string) ?? string.Empty;
    // Leading and trailing whitespace is removed and inner runs of whitespace collapse to one
    // space, so two spaces between surname and first name become one before the duplicate check.
    string name = Regex.Replace (this.feldName.Text.Trim (), @"\s+", " ");
    if (klient.Length == 0 || name.Length == 0)
    {
      MessageBox.Show (this, "Klient und Name brauchen einen Wert.", "Angaben prüfen",
                       MessageBoxButtons.OK, MessageBoxIcon.Warning);
      (klient.Length == 0 ? (Control) this.auswahlKlient : this.feldName).Focus ();
      return;
    }
    // belegt receives the record itself, presumably so the record can be told apart from other
    // employees with the same name.
    if (belegt != null && belegt (akte, klient, name))
    {
      MessageBox.Show (this, "Bei „" + klient + "“ gibt es schon einen Mitarbeiter „"
                             + name + "“. Zwei Mitarbeiter mit demselben Namen beim "
                             + "selben Klienten lassen sich beim Einlesen nicht "
                             + "unterscheiden.", "Mitarbeiter gibt es schon",
                       MessageBoxButtons.OK, MessageBoxIcon.Warning);
      this.feldName.Focus ();
      return;
    }
    // Die Sozialversicherungsnummer: zehn Ziffern oder gar nichts. Eine falsche<br />
    // Prüfziffer wird nicht verweigert, aber gefragt.
    string nummer = Regex.Replace (this.feldNummer.Text, @"\D", string.Empty);
    // An empty number is allowed; any other length than ten digits is refused.
    if (nummer.Length > 0 && nummer.Length != 10)
    {
      MessageBox.Show (this, "Die Sozialversicherungsnummer hat zehn Ziffern. Trag sie "
                             + "vollständig ein oder lass das Feld leer.",
                       "Nummer prüfen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      this.feldNummer.Focus ();
      return;
    }
    // A wrong check digit is saved only if the user answers Yes.
    if (nummer.Length == 10 && !Mitarbeiterakte.NummerStimmt (nummer)
        && MessageBox.Show (this, "Die Prüfziffer der Sozialversicherungsnummer stimmt "
                                  + "nicht. Soll ich sie trotzdem so speichern?",
                            "Nummer prüfen", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
           != DialogResult.Yes)
    {
      this.feldNummer.Focus ();
      return;
    }
    // Die angezeigten Werte in den Stand holen.
    if (gezeigt != null) Uebernehmen (gezeigt);
    // Every start date must be unique. Two Stände with unticked boxes both hold DateTime.MinValue
    // and count as a clash as well.
    if (staende.GroupBy (s => s.GueltigAb).Any (g => g.Count () > 1))
    {
      MessageBox.Show (this, "Zwei Stände beginnen am selben Tag. Stell bei einem ein anderes "
                             + "„gültig ab“ ein.", "Stände prüfen",
                       MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    // Jeder Stand braucht einen Kollektivvertrag und ein Arbeitszeitmodell.
    Arbeitszeitmodell ohneBindung = staende.OrderBy (s => s.GueltigAb)
                                      .FirstOrDefault (s => s.Kollektivvertrag == null || s.Vorlage == null);
    // The earliest incomplete Stand is reported first.
    if (ohneBindung != null)
    {
      string fehlt = ohneBindung.Kollektivvertrag == null && ohneBindung.Vorlage == null
                     ? "Kollektivvertrag und Arbeitszeitmodell"
                     : ohneBindung.Kollektivvertrag == null ? "einen Kollektivvertrag"
                                                            : "ein Arbeitszeitmodell";
      // The shown values were already written back above, so rebuilding the selection here loses
      // nothing while it brings the incomplete Stand on screen.
      StandlisteFuellen (ohneBindung); // die Auswahl zeigt den unvollständigen Stand
      MessageBox.Show (this, "Der Stand " + ohneBindung.GueltigText + " braucht noch " + fehlt
                             + ". Jeder Mitarbeiter wird nach beidem gerechnet; ohne stimmen "
                             + "Überstunden und Zuschläge nicht.",
                       "Angaben fehlen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      (ohneBindung.Kollektivvertrag == null ? (Control) this.auswahlVertrag
                                            : this.auswahlKv).Focus ();
      return;
    }
    // Nur eine Warnung: ohne All-In-Gehalt und Mindestgehalt kann die<br />
    // Deckungsprüfung nicht laufen, die Einstellung wird trotzdem gespeichert.
    if (this.hakenAllIn.Checked
        && (this.feldAllInGehalt.Value <= decimal.Zero || MindestgehaltFehlt ())
        && MessageBox.Show (this, "Für die Deckungsprüfung fehlen All-In-Gehalt oder KV-Mindestgehalt. " +
                                  "Trotzdem speichern? Die Prüfung erscheint dann erst, wenn das " +
                                  "All-In-Gehalt und eine Einstufung oder ein Mindestgehalt von Hand " +
                                  "eingetragen sind.", "All-In prüfen",
                           MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
      return;
    // From here on the record is changed. The name and numbers are stored in the form the checks
    // used: trimmed, collapsed and digits-only.
    akte.Klient = klient;
    akte.Mitarbeiter = name;
    akte.Personalnummer = this.feldPersonalnummer.Text.Trim ();
    akte.Sozialversicherungsnummer = nummer;
    // The record receives the very copy objects edited here, sorted by start date.
    akte.Staende.Clear ();
    akte.Staende.AddRange (staende.OrderBy (s => s.GueltigAb));
    // Kollektivverträge der Stände, die der Klient noch nicht hat, kommen zum<br />
    // Klienten dazu, damit die Auswahl sie beim nächsten Mitarbeiter zeigt.
    Klient zuKlient = GewaehlterKlient;
    // Every Kollektivvertrag is non-null here because of the check above. Distinct keeps a
    // contract used by several Stände from being added twice.
    if (zuKlient != null)
      foreach (string vertrag in staende.Select (s => s.Kollektivvertrag.Name)
                                   .Where (n => !zuKlient.HatKollektivvertrag (n)).Distinct ())
        zuKlient.Kollektivvertraege.Add (vertrag);
    // Setting DialogResult to OK tells the caller the record was changed; Close then ends the
    // modal loop.
    DialogResult = DialogResult.OK;
    Close ();
  }

  protected override void Dispose (bool disposing)
  {
    // Disposes the components container, which holds the ToolTip.
    if (disposing && components != null) components.Dispose ();
    base.Dispose (disposing);
  }

  /// <summary>
  /// Builds the shared layout: a two-column grid with captions on the left and inputs on the right,
  /// filled row by row through Zeile. StammdatenEinrichten later rearranges parts of it.
  /// </summary>
  private void InitializeComponent ()
  {
    this.components = new Container ();
    this.hinweise = new ToolTip (this.components);
    this.gliederung = new TableLayoutPanel ();
    this.schriftZweck = new Label ();
    this.schriftKlient = new Label ();
    this.wertKlient = new Label ();
    this.schriftMitarbeiter = new Label ();
    this.wertMitarbeiter = new Label ();
    this.schriftPersonalnummer = new Label ();
    this.wertPersonalnummer = new Label ();
    this.schriftNummer = new Label ();
    this.feldNummer = new TextBox ();
    this.schriftNummerHinweis = new Label ();
    this.schriftStand = new Label ();
    this.standbereich = new FlowLayoutPanel ();
    this.auswahlStand = new ComboBox ();
    this.knopfNeuerStand = new Button ();
    this.knopfStandLoeschen = new Button ();
    this.schriftGueltigAb = new Label ();
    this.feldGueltigAb = new DateTimePicker ();
    this.schriftKv = new Label ();
    this.kvbereich = new FlowLayoutPanel ();
    this.auswahlKv = new ComboBox ();
    this.knopfVorlagen = new Button ();
    this.hakenGleitzeit = new CheckBox ();
    this.schriftTagesgrenze = new Label ();
    this.feldTagesgrenze = new NumericUpDown ();
    this.schriftNormalarbeitszeit = new Label ();
    this.feldNormalarbeitszeit = new NumericUpDown ();
    this.schriftWochenstunden = new Label ();
    this.feldWochenstunden = new NumericUpDown ();
    this.schriftMehrarbeit = new Label ();
    this.feldMehrarbeit = new NumericUpDown ();
    this.hakenSamstag = new CheckBox ();
    this.schriftSamstagBis = new Label ();
    this.feldSamstagBis = new DateTimePicker ();
    this.schriftSonntag = new Label ();
    this.hakenAllIn = new CheckBox ();
    this.schriftAllInGehalt = new Label ();
    this.feldAllInGehalt = new NumericUpDown ();
    this.schriftKvMindestgehalt = new Label ();
    this.feldKvMindestgehalt = new NumericUpDown ();
    this.schriftDeckung = new Label ();
    this.auswahlDeckung = new ComboBox ();
    this.schriftGruppe = new Label ();
    this.auswahlGruppe = new ComboBox ();
    this.schriftStufe = new Label ();
    this.auswahlStufe = new ComboBox ();
    this.schriftMindestgehalt = new Label ();
    this.wertMindestgehalt = new Label ();
    this.schriftDecktAb = new Label ();
    this.decktbereich = new FlowLayoutPanel ();
    this.hakenDecktMehrarbeit = new CheckBox ();
    this.hakenDecktNacht = new CheckBox ();
    this.hakenDecktSonnFeiertag = new CheckBox ();
    this.schriftUeberstundenAbgeltung = new Label ();
    this.auswahlUeberstundenAbgeltung = new ComboBox ();
    this.schriftFeiertagAbgeltung = new Label ();
    this.auswahlFeiertagAbgeltung = new ComboBox ();
    this.knopfbereich = new FlowLayoutPanel ();
    this.knopfSpeichern = new Button ();
    this.knopfAbbrechen = new Button ();
    ((ISupportInitialize) this.feldTagesgrenze).BeginInit ();
    ((ISupportInitialize) this.feldNormalarbeitszeit).BeginInit ();
    ((ISupportInitialize) this.feldWochenstunden).BeginInit ();
    ((ISupportInitialize) this.feldMehrarbeit).BeginInit ();
    ((ISupportInitialize) this.feldAllInGehalt).BeginInit ();
    ((ISupportInitialize) this.feldKvMindestgehalt).BeginInit ();
    // Layout is suspended while controls are added and resumed at the end, the grid last of all.
    this.gliederung.SuspendLayout ();
    this.standbereich.SuspendLayout ();
    this.kvbereich.SuspendLayout ();
    this.knopfbereich.SuspendLayout ();
    SuspendLayout ();
    //
    // gliederung
    //
    this.gliederung.ColumnCount = 2;
    // The first column is fixed at 230 pixels for the captions, and the second takes all the
    // remaining width.
    this.gliederung.ColumnStyles.Add (new ColumnStyle (SizeType.Absolute, 230F));
    this.gliederung.ColumnStyles.Add (new ColumnStyle (SizeType.Percent, 100F));
    this.gliederung.Dock = DockStyle.Fill;
    this.gliederung.Name = "gliederung";
    this.gliederung.Padding = new Padding (14);
    // Of the 32 auto-sized rows, rows 0 to 28 are used; the buttons end up in row 28 and the rest
    // stay empty.
    this.gliederung.RowCount = 32;
    for (int reihe = 0; reihe < 32; reihe++)
      this.gliederung.RowStyles.Add (new RowStyle (SizeType.AutoSize));
    this.gliederung.TabIndex = 0;
    //
    // schriftZweck
    //
    this.schriftZweck.AutoSize = true;
    this.schriftZweck.Margin = new Padding (3, 3, 3, 12);
    this.schriftZweck.MaximumSize = new Size (780, 0);
    this.schriftZweck.Name = "schriftZweck";
    // StammdatenEinrichten replaces this text during construction.
    this.schriftZweck.Text = "Wähl das Arbeitszeitmodell aus der Sammlung, nach dem dieser Mitarbeiter gerechnet " +
                             "wird. Die Regeln darunter kommen aus dem Modell und gelten für alle mit " +
                             "diesem Modell; ändern kannst du sie unter „Modelle …“. Ändert sich etwas, leg " +
                             "einen neuen Stand mit „gültig ab“ an: frühere Monate rechnen dann weiter mit " +
                             "dem alten Stand.";
    //
    // schriftKlient, wertKlient
    //
    Beschriftung (this.schriftKlient, "schriftKlient", "Klient:");
    // The three value labels are placeholders; StammdatenEinrichten swaps them for the client list
    // and the two text boxes.
    Beschriftung (this.wertKlient, "wertKlient", string.Empty);
    //
    // schriftMitarbeiter, wertMitarbeiter
    //
    Beschriftung (this.schriftMitarbeiter, "schriftMitarbeiter", "Mitarbeiter:");
    Beschriftung (this.wertMitarbeiter, "wertMitarbeiter", string.Empty);
    //
    // schriftPersonalnummer, wertPersonalnummer
    //
    Beschriftung (this.schriftPersonalnummer, "schriftPersonalnummer", "Personalnummer:");
    Beschriftung (this.wertPersonalnummer, "wertPersonalnummer", string.Empty);
    this.wertPersonalnummer.Margin = new Padding (3, 3, 3, 12);
    //
    // schriftNummer, feldNummer, schriftNummerHinweis
    //
    Beschriftung (this.schriftNummer, "schriftNummer", "Sozialversicherungsnummer:");
    this.feldNummer.Name = "feldNummer";
    this.feldNummer.Width = 160;
    // Thirteen characters leave room for ten digits plus up to three separators.
    this.feldNummer.MaxLength = 13;
    this.feldNummer.TextChanged += NummerGeaendert;
    Beschriftung (this.schriftNummerHinweis, "schriftNummerHinweis",
                  "zehn Ziffern: vier Stellen laufende Nummer, dann das Geburtsdatum");
    this.schriftNummerHinweis.Margin = new Padding (3, 0, 3, 12);
    //
    // schriftStand, standbereich
    //
    Beschriftung (this.schriftStand, "schriftStand", "Stand:");
    this.standbereich.AutoSize = true;
    this.standbereich.WrapContents = false;
    this.standbereich.Margin = new Padding (0);
    this.standbereich.Name = "standbereich";
    this.standbereich.Controls.Add (this.auswahlStand);
    this.standbereich.Controls.Add (this.knopfNeuerStand);
    this.standbereich.Controls.Add (this.knopfStandLoeschen);
    this.auswahlStand.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlStand.Name = "auswahlStand";
    this.auswahlStand.Width = 320;
    // SelectedIndexChanged also fires when code changes the index, which is why StandGewaehlt
    // checks fuellt.
    this.auswahlStand.SelectedIndexChanged += StandGewaehlt;
    Knopf (this.knopfNeuerStand, "knopfNeuerStand", "Neuer Stand ...", 120);
    this.knopfNeuerStand.Click += KnopfNeuerStand_Click;
    Knopf (this.knopfStandLoeschen, "knopfStandLoeschen", "Stand löschen", 110);
    this.knopfStandLoeschen.Click += KnopfStandLoeschen_Click;
    //
    // schriftGueltigAb, feldGueltigAb
    //
    Beschriftung (this.schriftGueltigAb, "schriftGueltigAb", "Gültig ab:");
    this.feldGueltigAb.Format = DateTimePickerFormat.Custom;
    this.feldGueltigAb.CustomFormat = "dd.MM.yyyy";
    // The checkbox carries the "no start date" state: unticked is stored as DateTime.MinValue.
    this.feldGueltigAb.ShowCheckBox = true;
    this.feldGueltigAb.Name = "feldGueltigAb";
    this.feldGueltigAb.Width = 140;
    //
    // schriftKv, kvbereich
    //
    Beschriftung (this.schriftKv, "schriftKv", "Arbeitszeitmodell:");
    this.kvbereich.AutoSize = true;
    this.kvbereich.Margin = new Padding (0, 0, 0, 10);
    this.kvbereich.Name = "kvbereich";
    this.kvbereich.Controls.Add (this.auswahlKv);
    this.kvbereich.Controls.Add (this.knopfVorlagen);
    this.auswahlKv.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlKv.Name = "auswahlKv";
    this.auswahlKv.Width = 320;
    // SelectionChangeCommitted reacts only to the user, unlike the SelectedIndexChanged used for
    // the other lists.
    this.auswahlKv.SelectionChangeCommitted += KvGewaehlt;
    Knopf (this.knopfVorlagen, "knopfVorlagen", "Modelle ...", 110);
    this.knopfVorlagen.Click += KnopfVorlagen_Click;
    //
    // hakenGleitzeit
    //
    this.hakenGleitzeit.AutoSize = true;
    this.hakenGleitzeit.Name = "hakenGleitzeit";
    this.hakenGleitzeit.Text = "Es gibt eine Gleitzeitvereinbarung";
    this.hakenGleitzeit.CheckedChanged += GleitzeitGeaendert;
    //
    // schriftTagesgrenze, feldTagesgrenze
    //
    Beschriftung (this.schriftTagesgrenze, "schriftTagesgrenze", "Gleitzeit bis Stunden am Tag:");
    // The arguments are decimal places, step, minimum and maximum; the Gleitzeit day limit runs
    // from 6 to 12 hours in steps of 0.5.
    Zahlenfeld (this.feldTagesgrenze, "feldTagesgrenze", 1, 0.5M, 6M, 12M);
    //
    // schriftNormalarbeitszeit, feldNormalarbeitszeit
    //
    Beschriftung (this.schriftNormalarbeitszeit, "schriftNormalarbeitszeit",
                  "Normalarbeitszeit am Tag:");
    Zahlenfeld (this.feldNormalarbeitszeit, "feldNormalarbeitszeit", 2, 0.1M, 1M, 12M);
    //
    // schriftWochenstunden, feldWochenstunden
    //
    Beschriftung (this.schriftWochenstunden, "schriftWochenstunden",
                  "Normalarbeitszeit in der Woche:");
    Zahlenfeld (this.feldWochenstunden, "feldWochenstunden", 1, 0.5M, 5M, 60M);
    //
    // schriftMehrarbeit, feldMehrarbeit
    //
    Beschriftung (this.schriftMehrarbeit, "schriftMehrarbeit",
                  "Mehrarbeit bis Wochenstunden:");
    Zahlenfeld (this.feldMehrarbeit, "feldMehrarbeit", 1, 0.5M, 5M, 60M);
    this.feldMehrarbeit.Margin = new Padding (3, 3, 3, 12);
    //
    // hakenSamstag
    //
    this.hakenSamstag.AutoSize = true;
    this.hakenSamstag.Name = "hakenSamstag";
    this.hakenSamstag.Text = "Der Samstag liegt im Gleitzeitrahmen";
    this.hakenSamstag.CheckedChanged += SamstagGeaendert;
    //
    // schriftSamstagBis, feldSamstagBis
    //
    Beschriftung (this.schriftSamstagBis, "schriftSamstagBis", "Samstag im Rahmen bis:");
    this.feldSamstagBis.Format = DateTimePickerFormat.Custom;
    this.feldSamstagBis.CustomFormat = "HH:mm";
    // ShowUpDown gives a time spinner instead of a calendar drop-down.
    this.feldSamstagBis.ShowUpDown = true;
    this.feldSamstagBis.Name = "feldSamstagBis";
    this.feldSamstagBis.Width = 90;
    //
    // schriftSonntag, schriftAllInGehalt, feldAllInGehalt
    //
    this.schriftSonntag.AutoSize = true;
    this.schriftSonntag.Margin = new Padding (3, 8, 3, 12);
    this.schriftSonntag.MaximumSize = new Size (780, 0);
    this.schriftSonntag.Name = "schriftSonntag";
    this.schriftSonntag.Text = "Der Sonntag liegt nie im Gleitzeitrahmen. Arbeit an einem Sonntag ist deshalb immer " +
                               "Arbeit außerhalb der vereinbarten Normalarbeitszeit und mit dem Sonntagszuschlag " +
                               "des Kollektivvertrags zu entlohnen.";
    this.hakenAllIn.AutoSize = true;
    this.hakenAllIn.Name = "hakenAllIn";
    this.hakenAllIn.Text = "All-In-Vertrag: Überstunden sind mit dem Gehalt abgegolten";
    this.hakenAllIn.CheckedChanged += AllInGeaendert;
    Beschriftung (this.schriftAllInGehalt, "schriftAllInGehalt",
                  "All-In-Gehalt brutto im Monat, Euro:");
    // Only the two Euro fields go above 1000, so only they get thousands separators.
    Zahlenfeld (this.feldAllInGehalt, "feldAllInGehalt", 2, 10M, 0M, 100000M);
    this.feldAllInGehalt.Width = 120;
    //
    // schriftGruppe, auswahlGruppe, schriftStufe, auswahlStufe
    //
    Beschriftung (this.schriftGruppe, "schriftGruppe", "Einstufung, Gruppe:");
    this.auswahlGruppe.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlGruppe.Name = "auswahlGruppe";
    this.auswahlGruppe.Width = 300;
    this.auswahlGruppe.SelectedIndexChanged += GruppeGeaendert;
    Beschriftung (this.schriftStufe, "schriftStufe", "Einstufung, Stufe:");
    this.auswahlStufe.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlStufe.Name = "auswahlStufe";
    this.auswahlStufe.Width = 300;
    this.auswahlStufe.SelectedIndexChanged += StufeGeaendert;
    //
    // schriftMindestgehalt, wertMindestgehalt,<br />
    // schriftKvMindestgehalt, feldKvMindestgehalt
    //
    Beschriftung (this.schriftMindestgehalt, "schriftMindestgehalt", "KV-Mindestgehalt:");
    this.wertMindestgehalt.AutoSize = true;
    this.wertMindestgehalt.MaximumSize = new Size (560, 0);
    this.wertMindestgehalt.Margin = new Padding (3, 6, 3, 3);
    this.wertMindestgehalt.Name = "wertMindestgehalt";
    Beschriftung (this.schriftKvMindestgehalt, "schriftKvMindestgehalt",
                  "Mindestgehalt von Hand, Euro:");
    Zahlenfeld (this.feldKvMindestgehalt, "feldKvMindestgehalt", 2, 10M, 0M, 100000M);
    this.feldKvMindestgehalt.Width = 120;
    //
    // schriftDeckung, auswahlDeckung
    //
    Beschriftung (this.schriftDeckung, "schriftDeckung", "Deckung prüfen über:");
    this.auswahlDeckung.DropDownStyle = ComboBoxStyle.DropDownList;
    this.auswahlDeckung.Name = "auswahlDeckung";
    this.auswahlDeckung.Width = 160;
    // The order of these items must match the numbering of Deckungszeitraum, because the index is
    // cast to the enum in both directions.
    this.auswahlDeckung.Items.AddRange (new object[] { "Monat", "Quartal", "Kalenderjahr" });
    //
    // schriftDecktAb, decktbereich
    //
    Beschriftung (this.schriftDecktAb, "schriftDecktAb", "All-In deckt auch ab:");
    this.decktbereich.AutoSize = true;
    this.decktbereich.Margin = new Padding (0);
    this.decktbereich.Name = "decktbereich";
    this.decktbereich.WrapContents = true;
    this.decktbereich.MaximumSize = new Size (580, 0);
    // The three boxes share margin and sizing and wrap within 580 pixels.
    foreach (CheckBox haken in new CheckBox[] { this.hakenDecktMehrarbeit,
                                                this.hakenDecktNacht,
                                                this.hakenDecktSonnFeiertag })
    {
      haken.AutoSize = true;
      haken.Margin = new Padding (3, 5, 12, 3);
      this.decktbereich.Controls.Add (haken);
    }
    this.hakenDecktMehrarbeit.Name = "hakenDecktMehrarbeit";
    this.hakenDecktMehrarbeit.Text = "Mehrarbeit";
    this.hakenDecktNacht.Name = "hakenDecktNacht";
    this.hakenDecktNacht.Text = "Nachtzulage";
    this.hakenDecktSonnFeiertag.Name = "hakenDecktSonnFeiertag";
    this.hakenDecktSonnFeiertag.Text = "Sonntags- und Feiertagszuschläge";
    //
    // schriftUeberstundenAbgeltung, auswahlUeberstundenAbgeltung,
    // schriftFeiertagAbgeltung, auswahlFeiertagAbgeltung
    //
    Beschriftung (this.schriftUeberstundenAbgeltung, "schriftUeberstundenAbgeltung",
                  "Überstunden abgegolten durch:");
    Abgeltungsauswahl (this.auswahlUeberstundenAbgeltung, "auswahlUeberstundenAbgeltung");
    Beschriftung (this.schriftFeiertagAbgeltung, "schriftFeiertagAbgeltung",
                  "Feiertagsarbeit abgegolten durch:");
    Abgeltungsauswahl (this.auswahlFeiertagAbgeltung, "auswahlFeiertagAbgeltung");
    //
    // knopfbereich, knopfSpeichern, knopfAbbrechen
    //
    this.knopfbereich.AutoSize = true;
    this.knopfbereich.Dock = DockStyle.Fill;
    // RightToLeft puts the first button added, Speichern, on the far right, with Abbrechen to its
    // left.
    this.knopfbereich.FlowDirection = FlowDirection.RightToLeft;
    this.knopfbereich.Margin = new Padding (3, 14, 3, 3);
    this.knopfbereich.Name = "knopfbereich";
    this.knopfbereich.Controls.Add (this.knopfSpeichern);
    this.knopfbereich.Controls.Add (this.knopfAbbrechen);
    Knopf (this.knopfSpeichern, "knopfSpeichern", "Speichern", 120);
    this.knopfSpeichern.Click += KnopfSpeichern_Click;
    Knopf (this.knopfAbbrechen, "knopfAbbrechen", "Abbrechen", 120);
    // With DialogResult Cancel, the button closes the modal dialog on its own without a click
    // handler, and CancelButton binds Escape to it.
    this.knopfAbbrechen.DialogResult = DialogResult.Cancel;
    //
    // Zeilen in die Gliederung einsetzen, in der Reihenfolge der Zeilen
    //
    int zeile = 0;
    this.gliederung.Controls.Add (this.schriftZweck, 0, zeile);
    this.gliederung.SetColumnSpan (this.schriftZweck, 2);
    zeile += 1;
    Zeile (this.schriftKlient, this.wertKlient, ref zeile);
    Zeile (this.schriftMitarbeiter, this.wertMitarbeiter, ref zeile);
    Zeile (this.schriftPersonalnummer, this.wertPersonalnummer, ref zeile);
    Zeile (this.schriftNummer, this.feldNummer, ref zeile);
    Zeile (null, this.schriftNummerHinweis, ref zeile);
    Zeile (this.schriftStand, this.standbereich, ref zeile);
    Zeile (this.schriftGueltigAb, this.feldGueltigAb, ref zeile);
    Zeile (this.schriftVertrag, this.auswahlVertrag, ref zeile);
    Zeile (this.schriftKv, this.kvbereich, ref zeile);
    Zeile (null, this.hakenGleitzeit, ref zeile);
    Zeile (this.schriftTagesgrenze, this.feldTagesgrenze, ref zeile);
    Zeile (this.schriftNormalarbeitszeit, this.feldNormalarbeitszeit, ref zeile);
    Zeile (this.schriftWochenstunden, this.feldWochenstunden, ref zeile);
    Zeile (this.schriftMehrarbeit, this.feldMehrarbeit, ref zeile);
    Zeile (null, this.hakenSamstag, ref zeile);
    Zeile (this.schriftSamstagBis, this.feldSamstagBis, ref zeile);
    this.gliederung.Controls.Add (this.schriftSonntag, 0, zeile);
    this.gliederung.SetColumnSpan (this.schriftSonntag, 2);
    zeile += 1;
    Zeile (null, this.hakenAllIn, ref zeile);
    Zeile (this.schriftAllInGehalt, this.feldAllInGehalt, ref zeile);
    Zeile (this.schriftGruppe, this.auswahlGruppe, ref zeile);
    Zeile (this.schriftStufe, this.auswahlStufe, ref zeile);
    Zeile (this.schriftMindestgehalt, this.wertMindestgehalt, ref zeile);
    Zeile (this.schriftKvMindestgehalt, this.feldKvMindestgehalt, ref zeile);
    Zeile (this.schriftDeckung, this.auswahlDeckung, ref zeile);
    Zeile (this.schriftDecktAb, this.decktbereich, ref zeile);
    Zeile (this.schriftUeberstundenAbgeltung, this.auswahlUeberstundenAbgeltung, ref zeile);
    Zeile (this.schriftFeiertagAbgeltung, this.auswahlFeiertagAbgeltung, ref zeile);
    // zeile is 28 here, the last row in use.
    this.gliederung.Controls.Add (this.knopfbereich, 0, zeile);
    this.gliederung.SetColumnSpan (this.knopfbereich, 2);
    //
    // Reihenfolge beim Hüpfen mit der Tabulatortaste
    //
    int platz = 0;
    // Tab order follows this array from 0 upward. The controls added by StammdatenEinrichten are
    // set to 0 there.
    foreach (Control steuerelement in new Control[] { this.feldNummer,
        this.auswahlStand, this.knopfNeuerStand, this.knopfStandLoeschen,
        this.feldGueltigAb, this.auswahlVertrag, this.auswahlKv, this.knopfVorlagen,
        this.hakenGleitzeit,
        this.feldTagesgrenze, this.feldNormalarbeitszeit, this.feldWochenstunden,
        this.feldMehrarbeit, this.hakenSamstag, this.feldSamstagBis,
        this.hakenAllIn, this.feldAllInGehalt, this.auswahlGruppe,
        this.auswahlStufe, this.feldKvMindestgehalt, this.auswahlDeckung,
        this.hakenDecktMehrarbeit, this.hakenDecktNacht, this.hakenDecktSonnFeiertag,
        this.auswahlUeberstundenAbgeltung, this.auswahlFeiertagAbgeltung,
        this.knopfSpeichern, this.knopfAbbrechen })
      steuerelement.TabIndex = platz++;
    // Keeps long tooltips visible for 30,000 ms, that is 30 seconds.
    this.hinweise.AutoPopDelay = 30000;
    this.hinweise.SetToolTip (this.feldNummer, "Die zehnstellige Sozialversicherungsnummer " +
                              "des Mitarbeiters. Sie steht nicht im Zeitnachweis und wird " +
                              "verschlüsselt gespeichert.");
    this.hinweise.SetToolTip (this.auswahlStand, "Alle Stände dieses Mitarbeiters mit ihrem " +
                              "Beginn. Wähl einen aus, um ihn anzusehen oder zu ändern.");
    this.hinweise.SetToolTip (this.schriftKv, "Das Arbeitszeitmodell dieses Stands aus der " +
                              "Sammlung. Es bestimmt Gleitzeit, Stunden je Wochentag und " +
                              "Abgeltung; ändern kannst du es unter „Modelle …“.");
    this.hinweise.SetToolTip (this.schriftStand, "Alle Stände dieses Mitarbeiters mit ihrem " +
                              "Beginn. Wähl einen aus, um ihn anzusehen oder zu ändern.");
    this.hinweise.SetToolTip (this.schriftZweck, "Was hier steht: die Angaben zur Person und je Stand Kollektivvertrag und " +
                              "Arbeitszeitmodell. Die Regeln darunter kommen aus dem Modell.");
    this.hinweise.SetToolTip (this.schriftNummerHinweis, "So ist die Sozialversicherungsnummer " +
                              "aufgebaut: vier Stellen laufende Nummer, dann das " +
                              "Geburtsdatum als TTMMJJ.");
    this.hinweise.SetToolTip (this.schriftSonntag, "Warum der Sonntag hier nicht wählbar ist: er liegt nie im Gleitzeitrahmen. Arbeit am Sonntag ist immer Arbeit außerhalb der Normalarbeitszeit mit Sonntagszuschlag.");
    this.hinweise.SetToolTip (this.knopfNeuerStand, "Legt einen neuen Stand an, etwa weil ab einem Monat ein anderer Kollektivvertrag " +
                              "oder ein All-In-Vertrag gilt. Der alte Stand bleibt für frühere Monate.");
    this.hinweise.SetToolTip (this.knopfStandLoeschen, "Löscht den gewählten Stand. Der letzte " +
                              "verbleibende Stand lässt sich nicht löschen.");
    this.hinweise.SetToolTip (this.feldGueltigAb, "Ab diesem Tag gilt der Stand. Ohne Haken " +
                              "gilt er von Anfang an, also für alle Monate vor dem nächsten Stand.");
    this.hinweise.SetToolTip (this.auswahlKv, "Das Arbeitszeitmodell aus der Sammlung, nach dem " +
                              "dieser Stand gerechnet wird: Gleitzeit, Rahmen, Samstag, All-In und " +
                              "Abgeltung. Die Werte darunter zeigen es an.");
    this.hinweise.SetToolTip (this.knopfVorlagen, "Die Sammlung der Arbeitszeitmodelle öffnen: " +
                              "Modelle anlegen, kopieren, abwandeln und ändern; von dort auch die " +
                              "Kollektivverträge.");
    this.hinweise.SetToolTip (this.hakenGleitzeit, "Ohne Gleitzeit beginnt über der täglichen " +
                              "Normalarbeitszeit zuerst die Mehrarbeit, soweit der Kollektivvertrag sie " +
                              "kennt, dann die Überstunde. Mit Gleitzeit läuft Mehrarbeit bis zur " +
                              "Tagesgrenze zuerst in das Gleitzeitkonto.");
    this.hinweise.SetToolTip (this.feldTagesgrenze, "Bis zu dieser Stundenzahl am Tag ist " +
                              "Mehrarbeit Gleitzeitguthaben. Das Arbeitszeitgesetz lässt bis zu " +
                              "zehn Stunden zu, bei Verbrauch ganzer Tage auch zwölf.");
    this.hinweise.SetToolTip (this.feldNormalarbeitszeit, "Die vereinbarte tägliche Normalarbeitszeit. " +
                              "Bei 38,5 Wochenstunden auf fünf Tage sind das 7,70 Std., bei 40 Std. 8,00.");
    this.hinweise.SetToolTip (this.feldWochenstunden, "Die wöchentliche Normalarbeitszeit, im " +
                              "Metallgewerbe 38,5 Std., in Information und Consulting 40.");
    this.hinweise.SetToolTip (this.feldMehrarbeit, "Bis zu dieser Wochenstundenzahl ist Arbeit über der Normalarbeitszeit " +
                              "Mehrarbeit ohne Zuschlag. Im Metallgewerbe 40, weil die Verkürzung von 40 auf 38,5 Std. " +
                              "Mehrarbeit ist. Gleich wie die Wochenstunden heißt: keine Mehrarbeit.");
    this.hinweise.SetToolTip (this.hakenSamstag, "Ist der Haken weg, liegt der ganze Samstag außerhalb des Rahmens und jede Stunde dort ist eine Überstunde.");
    this.hinweise.SetToolTip (this.feldSamstagBis, "Bis zu dieser Uhrzeit liegt der Samstag im Gleitzeitrahmen. Üblich ist " +
                              "13:00, weil dort nach § 3 Abs 2 ARG spätestens die Wochenendruhe beginnt.");
    this.hinweise.SetToolTip (this.hakenAllIn, "Bei einem All-In-Vertrag werden die Überstunden trotzdem ausgewiesen und gegen " +
                              "die Überzahlung über dem KV-Mindestgehalt geprüft.");
    this.hinweise.SetToolTip (this.feldAllInGehalt, "Das vereinbarte All-In-Monatsgehalt, brutto. " +
                              "Es wird verschlüsselt gespeichert.");
    this.hinweise.SetToolTip (this.auswahlGruppe, "Die Gruppe laut Kollektivvertrag, etwa Beschäftigungsgruppe C. Die Auswahl kommt aus der Gehaltstabelle " +
                              "des Kollektivvertrags, den du oben gewählt hast. Fehlt die Tabelle, trägst du das Mindestgehalt unten von Hand ein.");
    this.hinweise.SetToolTip (this.auswahlStufe, "Die Stufe innerhalb der Gruppe. Rückt der Mitarbeiter vor, legst du mit „Neuer Stand …“ einen Stand mit dem Datum der " +
                              "Vorrückung an; frühere Monate rechnen mit der alten Stufe.");
    this.hinweise.SetToolTip (this.wertMindestgehalt, "Das Mindestgehalt, mit dem die Deckung rechnet, und woher es kommt. Aus der Tabelle gilt immer der Wert, der am " +
                              "Monatsersten galt; bei Teilzeit anteilig nach den Wochenstunden.");
    this.hinweise.SetToolTip (this.feldKvMindestgehalt, "Nur wenn die Gehaltstabelle für die Einstufung keinen Wert hat, etwa ohne Kollektivvertrag: das Mindestgehalt brutto im Monat. " +
                              "Daraus rechnet sich der Wert einer Überstunde.");
    this.hinweise.SetToolTip (this.hakenDecktMehrarbeit, "Angehakt: die Mehrarbeit ohne " +
                              "Zuschlag ist mit dem All-In abgegolten und geht in die " +
                              "Deckung ein.");
    this.hinweise.SetToolTip (this.hakenDecktNacht, "Angehakt: die Nachtzulage des " +
                              "Kollektivvertrags ist mit dem All-In abgegolten und geht in die " +
                              "Deckung ein.");
    this.hinweise.SetToolTip (this.hakenDecktSonnFeiertag, "Angehakt: die Zuschläge für " +
                              "Sonntags- und Feiertagsarbeit, die keine Überstunde ist, sind mit " +
                              "dem All-In abgegolten und gehen in die Deckung ein.");
    this.hinweise.SetToolTip (this.auswahlDeckung, "Über welchen Zeitraum die Überzahlung gegen die Mehrleistungen gestellt wird. " +
                              "Üblich ist das Kalenderjahr: ein Monat mit vielen Überstunden wird dann durch ruhige Monate ausgeglichen. Gerechnet wird mit allen eingelesenen " +
                              "Monaten des Zeitraums.");
    this.hinweise.SetToolTip (this.auswahlUeberstundenAbgeltung,
                              "Wie der Klient die Überstunden abgilt. Werden nur die Zuschläge ausbezahlt, gehen " +
                              "die Grundstunden ins Zeitguthaben und stehen im Bericht als Teil der Gutstunden " +
                              "laut Zeitnachweis. Werden sie zur Gänze ausbezahlt, sind sie aus dem Zeitguthaben " +
                              "auszubuchen.");
    this.hinweise.SetToolTip (this.auswahlFeiertagAbgeltung,
                              "Wie der Klient die Arbeit an einem Feiertag abgilt, auch die Stunden über der " +
                              "Sollzeit. Ob der Feiertag wie ein Sonntag gerechnet wird, steht in der " +
                              "Kollektivvertrags-Vorlage. Werden nur die Zuschläge ausbezahlt, gehen die " +
                              "Grundstunden ins Zeitguthaben. Werden sie zur Gänze ausbezahlt, sind sie aus dem " +
                              "Zeitguthaben auszubuchen.");
    this.hinweise.SetToolTip (this.knopfSpeichern, "Übernimmt alle Stände, rechnet den " +
                              "Zeitnachweis neu und merkt sich die Angaben für die nächsten " +
                              "Monate.");
    this.hinweise.SetToolTip (this.knopfAbbrechen, "Schließt das Fenster, ohne etwas zu ändern.");
    // Enter triggers Speichern, and its checks then run exactly as for a click.
    this.AcceptButton = this.knopfSpeichern;
    this.CancelButton = this.knopfAbbrechen;
    this.AutoScaleDimensions = new SizeF (7F, 15F);
    this.AutoScaleMode = AutoScaleMode.Font;
    this.AutoScroll = true;
    // A fixed 840×950 client area; AutoScroll allows scrolling should the content grow taller.
    this.ClientSize = new Size (840, 950);
    this.Controls.Add (this.gliederung);
    this.Font = new Font ("Segoe UI", 9F);
    this.FormBorderStyle = FormBorderStyle.FixedDialog;
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.Name = "ModellFenster";
    this.ShowInTaskbar = false;
    this.StartPosition = FormStartPosition.CenterParent;
    this.Text = "Arbeitszeitmodell";
    ((ISupportInitialize) this.feldTagesgrenze).EndInit ();
    ((ISupportInitialize) this.feldNormalarbeitszeit).EndInit ();
    ((ISupportInitialize) this.feldWochenstunden).EndInit ();
    ((ISupportInitialize) this.feldMehrarbeit).EndInit ();
    ((ISupportInitialize) this.feldAllInGehalt).EndInit ();
    ((ISupportInitialize) this.feldKvMindestgehalt).EndInit ();
    this.standbereich.ResumeLayout (false);
    this.kvbereich.ResumeLayout (false);
    this.knopfbereich.ResumeLayout (false);
    this.knopfbereich.PerformLayout ();
    ResumeLayout (false);
    PerformLayout ();
    // Die Gliederung erst in der Breite des Fensters anordnen: Monos TableLayoutPanel kürzt
    // sonst die Felder fester Breite auf die Zellen seiner Anfangsgröße, und das bleibt.
    this.gliederung.ResumeLayout (false);
    this.gliederung.PerformLayout ();
  }

  /// <summary>Eine Auswahl, wie Überstunden oder Feiertagsarbeit abgegolten werden,<br />
  ///   mit ihren zwei Möglichkeiten.</summary>
  private static void Abgeltungsauswahl (ComboBox auswahl, string name)
  {
    // Index 0 is paying out the supplements with basic hours credited, index 1 is paying out both.
    // The order must match the Abgeltung enum values used by StandZeigen.
    auswahl.DropDownStyle = ComboBoxStyle.DropDownList;
    auswahl.Name = name;
    auswahl.Width = 380;
    auswahl.Items.AddRange (new object[] {
                              "Zuschläge auszahlen, Grundstunden ins Zeitguthaben",
                              "Grundstunden und Zuschläge auszahlen" });
  }

  /// <summary>Die Beschriftung links einer Eingabezeile, mitten in die Zeile gesetzt.</summary>
  private static void Beschriftung (Label schrift, string name, string text)
  {
    // A top margin of 6 centres the caption against inputs that use a 3-pixel margin.
    schrift.AutoSize = true;
    schrift.Margin = new Padding (3, 6, 3, 3);
    schrift.Name = name;
    schrift.Text = text;
  }

  /// <summary>Einen Knopf mit Namen, Wortlaut und Breite; er wächst mit längerem<br />
  ///   Text.</summary>
  private static void Knopf (Button knopf, string name, string text, int breite)
  {
    // With AutoSize on, the given size is the starting size and a longer text makes the button
    // wider.
    knopf.AutoSize = true;
    knopf.Name = name;
    knopf.Size = new Size (breite, 28);
    knopf.Text = text;
    knopf.UseVisualStyleBackColor = true;
  }

  /// <summary>Ein Zahlenfeld mit Stellen, Schrittweite und Bereich; bei einem<br />
  ///   Höchstwert über 1000 mit Tausendertrennzeichen.</summary>
  private static void Zahlenfeld (NumericUpDown feld, string name, int stellen,
                                  decimal schritt, decimal kleinst, decimal groesst)
  {
    // The thousands separator switches on only when the maximum exceeds 1000.
    feld.DecimalPlaces = stellen;
    feld.Increment = schritt;
    feld.Minimum = kleinst;
    feld.Maximum = groesst;
    feld.Name = name;
    feld.Width = 90;
    feld.ThousandsSeparator = groesst > 1000M;
  }

  /// <summary>
  /// A null left control leaves column 0 of that row empty, as for checkboxes and the number hint.
  /// </summary>
  private void Zeile (Control links, Control rechts, ref int zeile)
  {
    if (links != null) this.gliederung.Controls.Add (links, 0, zeile);
    this.gliederung.Controls.Add (rechts, 1, zeile);
    zeile += 1;
  }

  /// <summary>
  /// A light green background marks a correct check digit, a light red one a wrong one.
  /// </summary>
  private static readonly Color Gut = Color.FromArgb (235, 245, 235);
  private static readonly Color Falsch = Color.FromArgb (255, 235, 235);

  /// <summary>Ein Eintrag der Stände-Auswahl: zeigt den Beginn des Standes, seinen<br />
  ///   Kollektivvertrag und sein Modell.</summary>
  private sealed class Standeintrag
  {
    /// <summary>
    /// Wraps a Stand so the drop-down shows a summary; SelectedItem gives the wrapper, whose Stand
    /// property holds the object.
    /// </summary>
    public Standeintrag (Arbeitszeitmodell stand) { Stand = stand; }
    public Arbeitszeitmodell Stand { get; private set; }
    public override string ToString ()
    {
      // A Stand without bindings reads as its GueltigText followed by ", Kollektivvertrag fehlt,
      // Modell fehlt"; with both set, the contract and template names follow instead.
      return Stand.GueltigText + (Stand.Kollektivvertrag == null ? ", Kollektivvertrag fehlt"
                                                                 : ", " + Stand.Kollektivvertrag.Name)
             + (Stand.Vorlage == null ? ", Modell fehlt" : ", " + Stand.Vorlage.Name);
    }
  }
}
}
