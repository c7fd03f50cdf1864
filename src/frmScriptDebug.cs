using System.Drawing;
using System.Windows.Forms;

namespace norviLio
{
    /// <summary>
    /// The debugger window. Its views are handed to the engine before the script is parsed, so
    /// the loader fills the source and variable views.
    /// </summary>
    internal class frmScriptDebug : Form
    {
        internal ScriptingEngine io_SE;
        internal ListView lvSourceCode = new ListView();
        internal ListView lvVars = new ListView();
        internal ListBox lstOutput = new ListBox();
        internal ListBox lstResultData = new ListBox();

        internal frmScriptDebug(ScriptingEngine po_SE)
        {
            io_SE = po_SE;

            lvSourceCode.Columns.Add("Line", 50);
            lvSourceCode.Columns.Add("Code", 500);
            lvSourceCode.MultiSelect = false;
            lvVars.Columns.Add("Name", 100);
            lvVars.Columns.Add("Initial value", 100);
            lvVars.Columns.Add("Value", 150);
            foreach (ListView lo_View in new ListView[] { lvSourceCode, lvVars })
            {
                lo_View.View = View.Details;
                lo_View.FullRowSelect = true;
                lo_View.HideSelection = false;
                lo_View.Dock = DockStyle.Fill;
            }
            lstOutput.Dock = DockStyle.Fill;
            lstOutput.IntegralHeight = false;
            lstResultData.Dock = DockStyle.Fill;
            lstResultData.IntegralHeight = false;

            // Source on the left; variables, output and result lines stacked on the right
            SplitContainer lo_Main = new SplitContainer();
            SplitContainer lo_Right = new SplitContainer();
            SplitContainer lo_Lists = new SplitContainer();
            lo_Main.Dock = DockStyle.Fill;
            lo_Right.Dock = DockStyle.Fill;
            lo_Lists.Dock = DockStyle.Fill;
            lo_Right.Orientation = Orientation.Horizontal;
            lo_Lists.Orientation = Orientation.Horizontal;
            lo_Main.Panel1.Controls.Add(lvSourceCode);
            lo_Main.Panel2.Controls.Add(lo_Right);
            lo_Right.Panel1.Controls.Add(lvVars);
            lo_Right.Panel2.Controls.Add(lo_Lists);
            lo_Lists.Panel1.Controls.Add(lstOutput);
            lo_Lists.Panel2.Controls.Add(lstResultData);
            Controls.Add(lo_Main);

            ClientSize = new Size(1000, 600);
            lo_Main.SplitterDistance = 580;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Script debugger";

            io_SE.ilv_SourceCode = lvSourceCode;
            io_SE.ilv_Vars = lvVars;
            io_SE.ilst_Output = lstOutput;
            io_SE.ilst_ResultData = lstResultData;
        }
    }
}
