/*
 * Builds a modal dialog for one employee record and one month, for entering the hours paid out of
 * the time credit and the flexitime start month with its starting balance. The constructor moves
 * the month to its first day and builds every control in one pass, prefilling from the record and
 * clamping stored values into the spinners' ranges. Only the save button's Click handler writes
 * back: it sets the month's payout, then the start month and balance together. Cancel writes
 * nothing, and the caller learns which button closed the dialog from DialogResult, because both
 * buttons carry one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalraRio.Kern;

namespace TalraRio
{
    /// <summary>
    /// Kleines Fenster für zwei Angaben zum Monat:
    /// wie viele Stunden der Mitarbeiter in diesem Monat aus seinem Zeitguthaben
    /// ausbezahlt bekommt (die Gutschrift selbst, also GLZ samt Ersatzruhe,
    /// kommt aus dem Zeitnachweis), und der Anfangsstand des Gleitzeitkontos zum Beginn
    /// der Gleitzeitperiode, den die All-In-Deckung braucht.
    /// Speichern schreibt beides in die Mitarbeiterakte.
    /// </summary>
    public class MonatsFenster : Form
    {
        /// <summary>
        /// Read to prefill the fields and written only in the save handler; the constructor
        /// guarantees it is not null.
        /// </summary>
        private readonly Mitarbeiterakte akte;
        /// <summary>
        /// Always the first day of a month, so reading with AusbezahltIm and writing with
        /// SetzeAuszahlung use the same key whatever day the caller passed.
        /// </summary>
        private readonly DateTime monat;
        private readonly NumericUpDown feldAusbezahlt = new NumericUpDown();
        private readonly DateTimePicker feldGleitzeitAm = new DateTimePicker();
        private readonly NumericUpDown feldGleitzeitStand = new NumericUpDown();

        private readonly ToolTip hinweise = new ToolTip();

        /// <summary>
        /// The credit is only shown in the explanation text; it is neither stored nor checked
        /// against the payout.
        /// </summary>
        public MonatsFenster(Mitarbeiterakte akte, DateTime monat, decimal gutschrift)
        {
            // The check comes before any use, because Aufbauen reads the record to prefill the
            // fields.
            if (akte == null) throw new ArgumentNullException("akte");
            this.akte = akte;
            // Any day is moved to day 1 of the same month and year, for example day 17 becomes day
            // 1; the time of day is dropped too.
            this.monat = new DateTime(monat.Year, monat.Month, 1);
            Aufbauen(gutschrift);
        }

        private void Aufbauen(decimal gutschrift)
        {
            // The current culture decides the month name and the decimal separator in the
            // explanation text.
            var info = System.Globalization.CultureInfo.CurrentCulture;
            Text = "Angaben zum Monat";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(560, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            var tabelle = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                ColumnCount = 2,
                RowCount = 7
            };
            // Labels get a fixed 260-pixel column, and the input column takes all the remaining
            // width.
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260F));
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Every row sizes to its content, so the long wrapped labels set their own height.
            for (int i = 0; i < 7; i++) tabelle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Erst im Fenster hat die Tabelle dessen Breite. Monos TableLayoutPanel kürzt ein Feld
            // fester Breite auf seine Zelle, und in der Anfangsgröße ist die zweite Spalte leer.
            Controls.Add(tabelle);

            // MaximumSize with height 0 lets the auto-sized label grow downward but wraps it at
            // 520 pixels.
            var erklaerung = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(3, 3, 3, 12),
                Text = string.Format(info, "{0}, {1:MMMM yyyy}. Laut Zeitnachweis werden {2:0.00} "
                    + "Std. dem Zeitguthaben gutgeschrieben. Bekommt der Mitarbeiter davon auf "
                    + "Wunsch einen Teil ausbezahlt, trag die Stunden hier ein.",
                    akte.Mitarbeiter, monat, gutschrift)
            };
            tabelle.Controls.Add(erklaerung, 0, 0);
            tabelle.SetColumnSpan(erklaerung, 2);

            var bezeichnungAus = new Label
            {
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3),
                Text = "Gutstunden auf Wunsch ausbezahlt, Std.:"
            };
            feldAusbezahlt.DecimalPlaces = 2;
            feldAusbezahlt.Increment = 0.50M;
            feldAusbezahlt.Minimum = 0M;
            feldAusbezahlt.Maximum = 1000M;
            feldAusbezahlt.Width = 120;
            feldAusbezahlt.TextAlign = HorizontalAlignment.Right;
            // NumericUpDown throws when Value is outside Minimum to Maximum. A stored 1200
            // therefore shows as 1000, a negative value shows as 0, and saving then writes that
            // clamped value.
            feldAusbezahlt.Value = Math.Min(feldAusbezahlt.Maximum,
                Math.Max(0M, akte.AusbezahltIm(monat)));
            tabelle.Controls.Add(bezeichnungAus, 0, 1);
            tabelle.Controls.Add(feldAusbezahlt, 1, 1);

            var knopfZeile = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Padding(3, 20, 3, 3)
            };
            var speichern = new Button
            {
                Text = "Speichern",
                AutoSize = true,
                Size = new Size(120, 30),
                DialogResult = DialogResult.OK
            };
            var abbrechen = new Button
            {
                Text = "Abbrechen",
                AutoSize = true,
                Size = new Size(120, 30),
                DialogResult = DialogResult.Cancel
            };
            // A DialogResult button closes the form only after its Click handlers run, so the
            // record is changed before the caller sees OK.
            speichern.Click += delegate
            {
                akte.SetzeAuszahlung(monat, feldAusbezahlt.Value);
                // A checked picker stores just month and year at day 1. An unchecked picker clears
                // the start month.
                akte.GleitzeitAnfangAm = feldGleitzeitAm.Checked
                    ? new DateTime(feldGleitzeitAm.Value.Year,
                                   feldGleitzeitAm.Value.Month, 1)
                    : (DateTime?)null;
                // Unchecked also resets the balance to 0, so no balance remains without a start
                // month.
                akte.GleitzeitAnfang = feldGleitzeitAm.Checked
                    ? feldGleitzeitStand.Value : 0M;
            };
            knopfZeile.Controls.Add(speichern);
            knopfZeile.Controls.Add(abbrechen);

            var bezeichnungGlz = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(3, 16, 3, 6),
                Text = "Gleitzeit-Anfangsstand für die All-In-Deckung: ab wann und "
                    + "mit wie vielen Stunden das Gleitzeitkonto des Mitarbeiters beginnt. "
                    + "Von da an rechnet das Programm den Stand Monat für Monat weiter."
            };
            tabelle.Controls.Add(bezeichnungGlz, 0, 2);
            tabelle.SetColumnSpan(bezeichnungGlz, 2);

            var bezeichnungGlzAm = new Label
            {
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3),
                Text = "Stand am Beginn von:"
            };
            feldGleitzeitAm.Format = DateTimePickerFormat.Custom;
            feldGleitzeitAm.CustomFormat = "MMMM yyyy";
            feldGleitzeitAm.ShowCheckBox = true;
            feldGleitzeitAm.Width = 180;
            // With no stored start, the picker shows January of the dialog's year but stays
            // unchecked, so nothing is saved unless the user ticks it.
            feldGleitzeitAm.Value = akte.GleitzeitAnfangAm ?? new DateTime(monat.Year, 1, 1);
            feldGleitzeitAm.Checked = akte.GleitzeitAnfangAm != null;
            // In WinForms, toggling the picker's check box also raises ValueChanged, so this
            // handler tracks the tick as well as date changes.
            feldGleitzeitAm.ValueChanged += delegate
            {
                feldGleitzeitStand.Enabled = feldGleitzeitAm.Checked;
            };
            tabelle.Controls.Add(bezeichnungGlzAm, 0, 3);
            tabelle.Controls.Add(feldGleitzeitAm, 1, 3);

            var bezeichnungGlzStand = new Label
            {
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3),
                Text = "Gleitzeitstand, Std.:"
            };
            feldGleitzeitStand.DecimalPlaces = 2;
            feldGleitzeitStand.Increment = 0.50M;
            // The range is symmetric because a deficit is entered as a negative balance.
            feldGleitzeitStand.Minimum = -1000M;
            feldGleitzeitStand.Maximum = 1000M;
            feldGleitzeitStand.Width = 120;
            feldGleitzeitStand.TextAlign = HorizontalAlignment.Right;
            // The stored start balance is clamped into -1000 to 1000 for the same reason as the
            // payout field.
            feldGleitzeitStand.Value = Math.Min(feldGleitzeitStand.Maximum,
                Math.Max(feldGleitzeitStand.Minimum, akte.GleitzeitAnfang));
            // The handler above reacts only to changes, so the initial enabled state has to be set
            // here, after Checked.
            feldGleitzeitStand.Enabled = feldGleitzeitAm.Checked;
            tabelle.Controls.Add(bezeichnungGlzStand, 0, 4);
            tabelle.Controls.Add(feldGleitzeitStand, 1, 4);

            // The button row comes last, in row 5, and spans both columns so the right-to-left
            // flow aligns the buttons to the dialog's right edge.
            tabelle.Controls.Add(knopfZeile, 0, 5);
            tabelle.SetColumnSpan(knopfZeile, 2);

            // Enter triggers the save handler and Escape closes without writing.
            AcceptButton = speichern;
            CancelButton = abbrechen;

            // A 20-second display time gives enough time to read the long hint texts.
            hinweise.AutoPopDelay = 20000;
            hinweise.SetToolTip(feldAusbezahlt,
                "Stunden aus dem Zeitguthaben, die der Mitarbeiter in diesem Monat auf eigenen "
                + "Wunsch ausbezahlt bekommt. Sie stehen in der Aufstellung für die "
                + "Personalverrechnung und werden von der Gutschrift auf das Zeitguthaben "
                + "abgezogen. Null heißt: nichts ausbezahlt.");
            hinweise.SetToolTip(erklaerung,
                "Die Gutschrift auf das Zeitguthaben laut Zeitnachweis, Spalte GLZ samt "
                + "Ersatzruhe. Was davon auf Wunsch ausbezahlt wird, steht dann auf der "
                + "Aufstellung für die Personalverrechnung.");
            hinweise.SetToolTip(feldGleitzeitAm,
                "Der Monat, an dessen Beginn der Gleitzeitstand gilt, etwa der Beginn der "
                + "Gleitzeitperiode. Ohne Haken ist kein Anfangsstand eingetragen; dann "
                + "rechnet die All-In-Deckung keinen Gleitzeitüberhang.");
            hinweise.SetToolTip(feldGleitzeitStand,
                "Das Gleitzeitguthaben an diesem Tag, laut Zeitsystem des Klienten. Ein Minus "
                + "trägst du negativ ein. Am Ende der Gleitzeitperiode wird das Guthaben "
                + "über der Übertragungsgrenze des Modells bei All-In zur Überstunde.");
            hinweise.SetToolTip(speichern,
                "Übernimmt die Zahlen und merkt sie sich für diesen Mitarbeiter.");
            hinweise.SetToolTip(abbrechen,
                "Schließt das Fenster, ohne etwas zu ändern.");
            // This runs after every SetToolTip call above, so it receives the complete set of
            // hints.
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };
            // Styling runs after the buttons are in the layout and have their tooltips.
            Gestaltung.Knopf(speichern, "save", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(abbrechen, "dismiss", M_Tools.Knopfart.Neben);
            // Registration is the last step, once every control exists on the form.
            M_Tools.LesehilfeFenster.Anmelden(this);
        }
    }
}
