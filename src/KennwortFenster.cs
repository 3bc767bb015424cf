/*
 * Two static entry points build a modal dialog through a private constructor and return the text
 * of the first field after OK, or null after any other close. The constructor's `festlegen` flag
 * chooses the mode. In ask mode there is one field and OK always closes. In set mode a second
 * field is added, and `Uebernehmen` keeps the dialog open until both entries match. An empty field
 * is returned as "", not null, so callers tell "cancelled" from "no password" only by null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Die Kennwortfragen für die gespeicherten Arbeitszeitmodelle: beim Start das Kennwort eingeben, im Zahnrad eines
// setzen, ändern oder entfernen.
namespace TalraRio
{
    /// <summary>
    /// Only `Abfragen` and `Festlegen` can create this dialog, because the constructor is private.
    /// </summary>
    public class KennwortFenster : Form
    {
        readonly TextBox feldKennwort = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
        /// <summary>
        /// This field is always created, but it is placed in the layout only in set mode. In ask
        /// mode it stays empty and is never compared.
        /// </summary>
        readonly TextBox feldWiederholen = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Chooses both the layout (one field or two) and whether `Uebernehmen` compares the two
        /// entries.
        /// </summary>
        readonly bool festlegen;
        readonly ToolTip hinweise = new ToolTip();

        KennwortFenster(string titel, string text, bool festlegen)
        {
            this.festlegen = festlegen;
            Text = titel;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            ClientSize = new Size(440, 180);

            var tabelle = new TableLayoutPanel
            { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2, RowCount = 4 };
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabelle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The four rows are the intro, the password, the repeat field and the button bar. In
            // ask mode row 2 stays empty and, being auto-sized, takes no height.
            for (int i = 0; i < 4; i++) tabelle.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var einleitung = new Label { AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(3, 3, 3, 10), Text = text };
            tabelle.Controls.Add(einleitung, 0, 0); tabelle.SetColumnSpan(einleitung, 2);

            var schriftKennwort = new Label { AutoSize = true, Text = festlegen ? "Neues Kennwort:" : "Kennwort:", Margin = new Padding(3, 6, 8, 3) };
            tabelle.Controls.Add(schriftKennwort, 0, 1); tabelle.Controls.Add(feldKennwort, 1, 1);
            if (festlegen)
            {
                var schriftWiederholen = new Label { AutoSize = true, Text = "Wiederholen:", Margin = new Padding(3, 6, 8, 3) };
                tabelle.Controls.Add(schriftWiederholen, 0, 2); tabelle.Controls.Add(feldWiederholen, 1, 2);
                hinweise.SetToolTip(feldWiederholen, "Dasselbe Kennwort noch einmal, damit sich kein Tippfehler einschleicht.");
            }

            var schaltleiste = new FlowLayoutPanel
            { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(3, 16, 3, 3) };
            var schaltOk = new Button { Text = "OK", Size = new Size(110, 30), AutoSize = true };
            // The Cancel button carries `DialogResult.Cancel`, so it closes the modal dialog
            // without a handler. OK has no result of its own, so only `Uebernehmen` can end the
            // dialog with OK.
            var schaltAbbrechen = new Button { Text = "Abbrechen", Size = new Size(110, 30), AutoSize = true, DialogResult = DialogResult.Cancel };
            schaltOk.Click += (s, e) => Uebernehmen();
            schaltleiste.Controls.Add(schaltOk); schaltleiste.Controls.Add(schaltAbbrechen);
            tabelle.Controls.Add(schaltleiste, 0, 3); tabelle.SetColumnSpan(schaltleiste, 2);

            Controls.Add(tabelle);
            // Enter clicks OK and so goes through the same match check. Esc acts like Abbrechen.
            AcceptButton = schaltOk; CancelButton = schaltAbbrechen;

            hinweise.SetToolTip(feldKennwort, festlegen
                ? "Das Kennwort, nach dem das Programm beim Start fragt. Es wird nirgends gespeichert: Ohne es gehen die Daten nicht auf."
                : "Das Kennwort, das du im Zahnrad unter „Kennwort für die Daten …“ festgelegt hast.");
            hinweise.SetToolTip(schaltAbbrechen, festlegen ? "Lässt das Kennwort, wie es ist." : "Ohne Kennwort bleiben die Daten verschlossen und unverändert.");
            Tooltiptext.UmbrechenFuer(this, hinweise);
            // Der Hinweis hat keinen Container, der ihn mit dem Fenster freigibt.
            Disposed += delegate { hinweise.Dispose(); };

            Gestaltung.Knopf(schaltOk, "checkmark", M_Tools.Knopfart.Haupt);
            Gestaltung.Knopf(schaltAbbrechen, "dismiss", M_Tools.Knopfart.Neben);
            M_Tools.LesehilfeFenster.Anmelden(this);
            Gestaltung.Einpassen(this, tabelle);
        }

        /// <summary>
        /// In ask mode any text is accepted, even an empty one. In set mode the comparison is exact
        /// and case-sensitive, so "abc" against "Abc" is rejected.
        /// </summary>
        void Uebernehmen()
        {
            // Two different entries would lock the data behind a password nobody knows.
            if (festlegen && feldKennwort.Text != feldWiederholen.Text)
            {
                MessageBox.Show(this, "Die beiden Eingaben stimmen nicht überein.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // No DialogResult is set here, so the dialog stays open and the user can correct
                // the second entry.
                feldWiederholen.Focus();
                return;
            }
            // Setting `DialogResult` on a modal form already ends `ShowDialog`. `Close` ends it as
            // well.
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>Fragt beim Lesen nach dem Kennwort; null heißt abgebrochen.</summary>
        public static string Abfragen(bool falsch)
        {
            // `falsch` only switches the intro text to the retry message. Asking again is left to
            // the caller, which calls this method once per attempt.
            using (var fenster = new KennwortFenster("Kennwort für die Daten", falsch
                ? "Das Kennwort stimmt nicht. Versuch es noch einmal."
                : "Die gespeicherten Arbeitszeitmodelle sind mit einem Kennwort geschützt. Gib es ein, um sie zu öffnen.", false))
            {
                // There is no owner window here, so the dialog is centred on the screen rather
                // than on a parent.
                fenster.StartPosition = FormStartPosition.CenterScreen;
                // The field is read after `ShowDialog` returns but before `using` disposes the
                // form. Closing with the window's X gives Cancel and therefore null.
                return fenster.ShowDialog() == DialogResult.OK ? fenster.feldKennwort.Text : null;
            }
        }

        /// <summary>Setzt, ändert oder entfernt das Kennwort; null heißt abgebrochen, "" kein Kennwort.</summary>
        public static string Festlegen(IWin32Window besitzer, bool mitKennwort)
        {
            // The dialog always opens in set mode. `mitKennwort` only picks the title and adds the
            // sentence saying that two empty fields remove the password. Without a password, two
            // empty fields also return "".
            using (var fenster = new KennwortFenster(mitKennwort ? "Kennwort für die Daten ändern" : "Kennwort für die Daten",
                "Verschlüsselt sind die Arbeitszeitmodelle immer mit dem Schlüssel deiner Lizenz. Ein Kennwort schützt sie zusätzlich."
                + (mitKennwort ? " Lässt du beide Felder leer, wird das Kennwort entfernt." : string.Empty), true))
            {
                fenster.StartPosition = FormStartPosition.CenterParent;
                // Centred on `besitzer`, which is also passed to `ShowDialog` as the owner.
                return fenster.ShowDialog(besitzer) == DialogResult.OK ? fenster.feldKennwort.Text : null;
            }
        }
    }
}
