/*
 * Debugger window that lays out the source, variable, output and result views, hands those
 * controls to the engine, and drives the startup sub of the engine's program code from a toolbar.
 * Run calls the sub's Run and Step calls its RunCmd; Pause and closing the window steer it through
 * the sub's ib_Stop and ib_Pause flags. ib_Running and ib_Ended record what the last action left,
 * and SetButtons turns them into enabled buttons after each change. Double-clicking a code row
 * toggles that line's breakpoint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using norviLio.Properties;

namespace norviLio
{
    /// <summary>
    /// The debugger window. Its views are handed to the engine before the script is parsed, so
    /// the loader fills the source and variable views; the toolbar drives the startup sub.
    /// </summary>
    internal class frmScriptDebug : Form
    {
        internal ScriptingEngine io_SE;
        internal ListView lvSourceCode = new ListView();
        internal ListView lvVars = new ListView();
        internal ListBox lstOutput = new ListBox();
        internal ListBox lstResultData = new ListBox();
        internal ToolStrip tsMain = new ToolStrip();
        internal ToolStripButton tsbOpen;
        internal ToolStripButton tsbRun;
        internal ToolStripButton tsbStep;
        internal ToolStripButton tsbPause;
        internal ToolStripButton tsbStop;
        internal ToolStripButton tsbTrace;

        /// <summary>
        /// True only while a Run click is inside the sub's Run, which also locks Open.
        /// </summary>
        private bool ib_Running = false;
        /// <summary>
        /// Run and Step are disabled while this is set, so only opening a script that has MAIN
        /// clears it again.
        /// </summary>
        private bool ib_Ended = false;

        internal frmScriptDebug(ScriptingEngine po_SE)
        {
            io_SE = po_SE;

            lvSourceCode.Columns.Add("Line", 50);
            lvSourceCode.Columns.Add("Code", 500);
            lvSourceCode.MultiSelect = false;
            lvSourceCode.DoubleClick += new EventHandler(lvSourceCode_DoubleClick);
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
            // Horizontal orientation stacks each pair of panels top over bottom, giving variables
            // above output above results.
            lo_Right.Orientation = Orientation.Horizontal;
            lo_Lists.Orientation = Orientation.Horizontal;
            lo_Main.Panel1.Controls.Add(lvSourceCode);
            lo_Main.Panel2.Controls.Add(lo_Right);
            lo_Right.Panel1.Controls.Add(lvVars);
            lo_Right.Panel2.Controls.Add(lo_Lists);
            lo_Lists.Panel1.Controls.Add(lstOutput);
            lo_Lists.Panel2.Controls.Add(lstResultData);
            Controls.Add(lo_Main);

            tsbOpen = new ToolStripButton("Open", Resources.open_file_button16, new EventHandler(tsbOpen_Click));
            tsbRun = new ToolStripButton("Run", Resources.play_button_arrowhead16, new EventHandler(tsbRun_Click));
            tsbStep = new ToolStripButton("Step", Resources.forward_media_step16, new EventHandler(tsbStep_Click));
            tsbPause = new ToolStripButton("Pause", Resources.pause_button16, new EventHandler(tsbPause_Click));
            tsbStop = new ToolStripButton("Stop", Resources.stop_button_black_rounded_square16, new EventHandler(tsbStop_Click));
            tsbTrace = new ToolStripButton("Trace", Resources.debug16);
            tsbTrace.CheckOnClick = true;
            tsbTrace.CheckedChanged += new EventHandler(tsbTrace_CheckedChanged);
            tsMain.Items.AddRange(new ToolStripItem[] { tsbOpen, new ToolStripSeparator(), tsbRun, tsbStep, tsbPause, tsbStop, new ToolStripSeparator(), tsbTrace });
            // Added after the filled SplitContainer, so docking places it at the top first and the
            // fill area starts below it.
            Controls.Add(tsMain);

            ClientSize = new Size(1000, 600);
            lo_Main.SplitterDistance = 580;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Script debugger";

            // The engine writes into whatever controls these fields hold, so building this window
            // is what routes the listing, variables, output and results into it.
            io_SE.ilv_SourceCode = lvSourceCode;
            io_SE.ilv_Vars = lvVars;
            io_SE.ilst_Output = lstOutput;
            io_SE.ilst_ResultData = lstResultData;
        }

        /// <summary>
        /// Running: Run, Step and Open off, Pause on. Ended: Run, Step and Pause off, Open on.
        /// Otherwise all are on; Stop is never disabled, so the window can always be closed.
        /// </summary>
        private void SetButtons()
        {
            tsbRun.Enabled = !ib_Running && !ib_Ended;
            tsbStep.Enabled = !ib_Running && !ib_Ended;
            tsbPause.Enabled = !ib_Ended;
            tsbOpen.Enabled = !ib_Running;
        }

        // Runs to a breakpoint, a STOP, a pause, an unhandled error or the end
        private void tsbRun_Click(object sender, EventArgs e)
        {
            clsRunSub lo_Sub = io_SE.io_ProgramCode.io_StartupSub;
            ib_Running = true;
            SetButtons();
            // Returns true when the sub reached its end; the click handler waits here until Run
            // comes back.
            bool lb_End = lo_Sub.Run();
            ib_Running = false;
            // An unhandled error stops the run without a pause
            ib_Ended = lb_End || (lo_Sub.ib_Stop && !lo_Sub.ib_Pause);
            SetButtons();
        }

        private void tsbStep_Click(object sender, EventArgs e)
        {
            // RunCmd executes one command and returns true once the sub has ended; stepping does
            // not set ib_Running.
            ib_Ended = io_SE.io_ProgramCode.io_StartupSub.RunCmd();
            SetButtons();
        }

        private void tsbPause_Click(object sender, EventArgs e)
        {
            // Both flags together make a running sub halt in a state that Run or Step can
            // continue, as the check after Run expects.
            io_SE.io_ProgramCode.io_StartupSub.ib_Stop = true;
            io_SE.io_ProgramCode.io_StartupSub.ib_Pause = true;
        }

        private void tsbStop_Click(object sender, EventArgs e)
        {
            Close();
        }

        // Closing ends the run: a stop without pause lets Run close the files
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            io_SE.io_ProgramCode.io_StartupSub.ib_Stop = true;
            io_SE.io_ProgramCode.io_StartupSub.ib_Pause = false;
            // Tracing is switched off with the window so it does not carry into later runs of the
            // same engine.
            io_SE.ib_Debug2Output = false;
            base.OnFormClosing(e);
        }

        private void tsbTrace_CheckedChanged(object sender, EventArgs e)
        {
            // With tracing on, each executed line is first written to the output as its number and
            // code, as "[6] PRINT "b"" before "b".
            io_SE.ib_Debug2Output = tsbTrace.Checked;
        }

        // Rows with a Tag hold the index of their code line
        private void lvSourceCode_DoubleClick(object sender, EventArgs e)
        {
            // Rows without a Tag are not code lines and are ignored, as is a double-click with
            // nothing selected.
            if (lvSourceCode.SelectedItems.Count == 0 || lvSourceCode.SelectedItems[0].Tag == null)
            {
                return;
            }
            ListViewItem lo_Item = lvSourceCode.SelectedItems[0];
            clsCodeLine lo_Line = io_SE.io_ProgramCode.ilst_Code[(int)lo_Item.Tag];
            lo_Line.ib_Breakpoint = !lo_Line.ib_Breakpoint;
            // The row color mirrors the breakpoint flag: LightCoral when set, the view's own
            // background when cleared.
            lo_Item.BackColor = lo_Line.ib_Breakpoint ? Color.LightCoral : lvSourceCode.BackColor;
        }

        private void tsbOpen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog lo_Dialog = new OpenFileDialog())
            {
                lo_Dialog.Filter = "Scripts (*.bas)|*.bas|All files (*.*)|*.*";
                if (lo_Dialog.ShowDialog(this) == DialogResult.OK)
                {
                    io_SE.io_ProgramCode.OpenScript(lo_Dialog.FileName);
                    // The loader has said it already when MAIN is missing
                    ib_Ended = !io_SE.io_ProgramCode.iht_Subs.ContainsKey("MAIN");
                    SetButtons();
                }
            }
        }
    }
}
