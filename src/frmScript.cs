using System.Drawing;
using System.Windows.Forms;

namespace norviLio
{
    /// <summary>
    /// The engine's own output window, shown while a plain run has no ListBox of the host's.
    /// </summary>
    internal class frmScript : Form
    {
        internal ScriptingEngine io_SE;
        internal ListBox lstOutput = new ListBox();

        internal frmScript(ScriptingEngine po_SE)
        {
            io_SE = po_SE;

            lstOutput.Dock = DockStyle.Fill;
            lstOutput.IntegralHeight = false;
            Controls.Add(lstOutput);
            ClientSize = new Size(600, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Script output";
        }
    }
}
