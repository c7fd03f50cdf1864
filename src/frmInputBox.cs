/*
 * Modal prompt built in code. Its OK handler copies the typed text into the engine's is_InputBox
 * and closes the dialog with OK, while Cancel closes it through its DialogResult without touching
 * that field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace norviLio
{
    /// <summary>
    /// The INPUTBOX dialog. OK writes the text into io_SE.is_InputBox; Cancel leaves it as the
    /// caller set it, which is empty.
    /// </summary>
    internal class frmInputBox : Form
    {
        /// <summary>
        /// Must be set before OK is clicked, since the OK handler writes through it.
        /// </summary>
        internal ScriptingEngine io_SE;
        internal Label lblPrompt = new Label();
        internal TextBox txtInput = new TextBox();
        internal Button btnOK = new Button();
        internal Button btnCancel = new Button();

        internal frmInputBox()
        {
            lblPrompt.SetBounds(12, 9, 376, 40);
            txtInput.SetBounds(12, 56, 376, 20);
            btnOK.SetBounds(232, 88, 75, 23);
            btnOK.Text = "OK";
            btnOK.Click += new EventHandler(btnOK_Click);
            btnCancel.SetBounds(313, 88, 75, 23);
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOK, btnCancel });
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(400, 123);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            io_SE.is_InputBox = txtInput.Text;
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }
    }
}
