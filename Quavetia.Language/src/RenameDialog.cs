/*
 * Builds a fixed-size dialog in code, with the name box prefilled. The caller shows it and, after
 * OK, reads the typed name and the checkbox through the two getters.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Quavetia.Language
{
    /// <summary>
    /// Asks for the new name of a definition that is being renamed, and whether the documents
    /// that the rename opens should stay open.
    /// </summary>
    public class RenameDialog : Form
    {
        private TextBox txtNewName = new TextBox();
        private CheckBox chkKeepOpen = new CheckBox();

        public RenameDialog(string oldName)
        {
            Text = "Rename";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(360, 130);

            Label lblName = new Label { Text = "New name for '" + oldName + "':", Location = new Point(12, 12), AutoSize = true };
            // Prefilled so the user edits the current name rather than typing it anew.
            txtNewName.Text = oldName;
            txtNewName.SetBounds(12, 34, 336, 20);
            chkKeepOpen.Text = "Keep modified files open";
            chkKeepOpen.SetBounds(12, 62, 336, 20);
            // Each button's DialogResult closes a modal dialog with that result, and AcceptButton
            // and CancelButton tie Enter and Esc to them.
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 96) };
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 96) };
            Controls.AddRange(new Control[] { lblName, txtNewName, chkKeepOpen, btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Returns the text as typed, untrimmed, so it may be empty or equal to the old name.
        /// </summary>
        public string GetNewName()
        {
            return txtNewName.Text;
        }

        public bool GetKeepDocsOpen()
        {
            return chkKeepOpen.Checked;
        }
    }
}
