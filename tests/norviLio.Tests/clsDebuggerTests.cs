/*
 * Runs scripts in debug mode and drives the debugger window from callbacks registered with
 * clsTestHost.Answer, each given a predicate on an open form and an action to take on it. The
 * actions click toolbar buttons and record button states, output lines and variable values into
 * locals. The assertions check these once RunScript returns, which happens after the window is
 * closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace norviLio.Tests
{
    /// <summary>
    /// The debugger window, driven from timers while RunScript shows it as a modal dialog.
    /// </summary>
    public class clsDebuggerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own engine.
        /// </summary>
        private ScriptingEngine io_SE = new ScriptingEngine();

        /// <summary>
        /// Selects the first row whose Code column equals the text and raises the protected
        /// OnDoubleClick through reflection, which reaches the window's breakpoint toggle.
        /// </summary>
        private static void DoubleClickRow(frmScriptDebug po_Debug, string ps_Code)
        {
            po_Debug.lvSourceCode.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == ps_Code).Selected = true;
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(po_Debug.lvSourceCode, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void Debugger_StopsAtBreakpointStepsShowsVariablesAndRunsToTheEnd()
        {
            List<string> lls_AtBreak = null, lls_AfterStep = null, lls_AtEnd = null;
            string ls_Value = null;
            bool lb_RunOffWhileRunning = false, lb_EndedButtonsOff = false, lb_Visible = false;
            // CALL HOST.LOOK arrives here in the middle of a Run click, so the buttons show the
            // running state: Run and Step off, Pause on.
            io_SE.ExternalFunctionEvent += (s, e) =>
            {
                frmScriptDebug lo_Debug = Application.OpenForms.OfType<frmScriptDebug>().Single();
                lb_RunOffWhileRunning = !lo_Debug.tsbRun.Enabled && !lo_Debug.tsbStep.Enabled && lo_Debug.tsbPause.Enabled;
                io_SE.ExtFunc_SetReturnCode("", "");
            };

            string ls_Error;
            using (clsTestHost.Answer(f => f is frmScriptDebug, f =>
            {
                frmScriptDebug lo_Debug = (frmScriptDebug)f;
                lb_Visible = lo_Debug.Modal;
                DoubleClickRow(lo_Debug, "PRINT \"b\"");
                lo_Debug.tsbRun.PerformClick();
                lls_AtBreak = clsTestHost.Lines(lo_Debug.lstOutput);
                lo_Debug.tsbTrace.PerformClick();
                lo_Debug.tsbStep.PerformClick();
                lls_AfterStep = clsTestHost.Lines(lo_Debug.lstOutput);
                ls_Value = lo_Debug.lvVars.Items.Cast<ListViewItem>().First(i => i.Text == "G").SubItems[2].Text;
                lo_Debug.tsbRun.PerformClick();
                lls_AtEnd = clsTestHost.Lines(lo_Debug.lstOutput);
                lb_EndedButtonsOff = !lo_Debug.tsbRun.Enabled && !lo_Debug.tsbStep.Enabled && !lo_Debug.tsbPause.Enabled;
                lo_Debug.tsbStop.PerformClick();
            }))
            {
                ls_Error = io_SE.RunScript(new[] { "DIM G = 0", "SUB MAIN", "CALL HOST.LOOK", "G = 5", "PRINT \"a\"", "PRINT \"b\"", "PRINTRESULT G", "END SUB" }, null, true, null);
            }

            Assert.Equal("", ls_Error);
            Assert.True(lb_Visible);
            Assert.True(lb_RunOffWhileRunning);
            Assert.Equal(new[] { "a" }, lls_AtBreak);
            Assert.Equal(new[] { "a", "[6] PRINT \"b\"", "b" }, lls_AfterStep);
            Assert.Equal("5", ls_Value);
            Assert.Equal(new[] { "a", "[6] PRINT \"b\"", "b", "[7] PRINTRESULT G", "[8] END SUB", "", "Program finished." }, lls_AtEnd);
            Assert.True(lb_EndedButtonsOff);
            // PRINTRESULT G put G's value 5 into the result data.
            Assert.Equal(new[] { "5" }, io_SE.GetResultData);
        }

        [Fact]
        public void AfterADebugRun_StopInAPlainRunGoesOn()
        {
            // This debug run closes its window at once; the plain run afterwards on the same
            // engine must still pass STOP and print both lines.
            using (clsTestHost.Answer(f => f is frmScriptDebug, f => f.Close()))
            {
                io_SE.RunScript(new[] { "SUB MAIN", "END SUB" }, null, true, null);
            }
            string ls_Error;
            List<string> lls_Out = clsTestHost.Run(io_SE, out ls_Error, "SUB MAIN", "PRINT 1", "STOP", "PRINT 2", "END SUB");

            Assert.Equal("", ls_Error);
            Assert.Equal(new[] { "1", "2" }, lls_Out);
        }

        [Fact]
        public void Debugger_PauseHaltsARunningScriptAndClosingTheWindowEndsItAndClosesItsFiles()
        {
            string ls_File = Path.GetTempFileName();
            bool lb_Paused = false, lb_Closed = false;
            // The first handler clicks Run when the window appears. The DO loop never ends, so
            // that Run returns only through the pause, and Run and Step being enabled afterwards
            // marks the pause.
            using (clsTestHost.Answer(f => f is frmScriptDebug, f =>
            {
                frmScriptDebug lo_Debug = (frmScriptDebug)f;
                lo_Debug.tsbRun.PerformClick();
                lb_Paused = lo_Debug.tsbRun.Enabled && lo_Debug.tsbStep.Enabled;
                lo_Debug.tsbRun.PerformClick();
            }))
            using (clsTestHost.Answer(f => f is frmScriptDebug && !((frmScriptDebug)f).tsbRun.Enabled, f => ((frmScriptDebug)f).tsbPause.PerformClick()))
            using (clsTestHost.Answer(f => f is frmScriptDebug && lb_Paused && !((frmScriptDebug)f).tsbRun.Enabled, f => { f.Close(); lb_Closed = true; }))
            {
                // The second handler pauses while Run is disabled; the third closes the window
                // only once lb_Paused is set, so only during the second Run.
                io_SE.RunScript(new[] { "SUB MAIN", "DIM F = OPEN(\"" + ls_File + "\", \"O\", 1)", "F = WRITE(1, \"kept\")",
                    "DIM N = 0", "DO", "N = N + 1", "LOOP", "END SUB" }, null, true, null);
            }

            Assert.True(lb_Paused);
            Assert.True(lb_Closed);
            // The file was written before the loop and reads back "kept" after the close, so
            // ending the run by closing the window closes its open files.
            Assert.Equal(new[] { "kept" }, File.ReadAllLines(ls_File));
        }

        [Fact]
        public void Debugger_OpenLoadsAnotherScriptInPlaceOfTheFirst()
        {
            string ls_Second = clsTestHost.WriteScript(new[] { "SUB MAIN", "L:", "PRINT \"second\"", "END SUB" });
            string ls_NoMain = clsTestHost.WriteScript(new[] { "SUB OTHER", "END SUB" });
            // The file dialog handler reads this on every Open, so switching it between the two
            // opens picks the other file.
            string ls_Path = ls_Second;
            List<string> lls_Rows = null, lls_Out = null;
            bool lb_NoMainButtonsOff = false;
            using (clsTestHost.Answer(f => f is frmScriptDebug, f =>
            {
                frmScriptDebug lo_Debug = (frmScriptDebug)f;
                lo_Debug.tsbOpen.PerformClick();
                lls_Rows = lo_Debug.lvSourceCode.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList();
                lo_Debug.tsbRun.PerformClick();
                lls_Out = clsTestHost.Lines(lo_Debug.lstOutput);
                ls_Path = ls_NoMain;
                lo_Debug.tsbOpen.PerformClick();
                // The script without MAIN brings up a Loading Script message, answered by the
                // third handler, and leaves Run and Step disabled.
                lb_NoMainButtonsOff = !lo_Debug.tsbRun.Enabled && !lo_Debug.tsbStep.Enabled;
                lo_Debug.Close();
            }))
            using (clsTestHost.Answer(f => f.Text == "Open" && !(f is frmScriptDebug), f =>
            {
                // Fills the first plain ComboBox with empty text with the path, then clicks the
                // dialog's Open button.
                f.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = ls_Path;
                clsTestHost.Click(f, "Open");
            }))
            using (clsTestHost.Answer(f => f.Text == "Loading Script", f => clsTestHost.Click(f, "OK")))
            {
                io_SE.RunScript(new[] { "SUB MAIN", "L:", "PRINT \"first\"", "END SUB" }, null, true, null);
            }

            // The rows and the output show the second script in place of the first, label row L:
            // included.
            Assert.Equal(new[] { "SUB MAIN", "L:", "PRINT \"second\"", "END SUB" }, lls_Rows);
            Assert.Equal(new[] { "second", "", "Program finished." }, lls_Out);
            Assert.True(lb_NoMainButtonsOff);
        }
    }
}
