/*
 * Drives the scripting engine the way a host does. Each test builds script lines or a script file
 * and runs them through RunScript, sometimes with preset globals and an output ListBox. It then
 * checks the returned error text, the engine's error, its output list and its result data. Several
 * tests attach ExternalFunctionEvent handlers, and each of those handlers answers every call
 * through ExtFunc_SetReturnCode before returning.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace norviLio.Tests
{
    /// <summary>
    /// The host's side: RunScript, presets, the engine's window, external functions, callbacks.
    /// </summary>
    public class clsScriptingEngineTests
    {
        /// <summary>
        /// xUnit creates a new instance of this class for each test, so every test starts with a
        /// fresh engine and no leftover event handlers.
        /// </summary>
        private ScriptingEngine io_SE = new ScriptingEngine();
        /// <summary>
        /// Receives the text the helper host's run returns, which is empty when the run ends
        /// without error.
        /// </summary>
        private string is_Error;

        [Fact]
        public void RunScript_Lines_PrintGoesToListBoxAndPrintResultToResultData()
        {
            ListBox lo_Output = new ListBox();
            // PRINT joins its semicolon-separated items with no separator, so "a"; 1 + 2 prints as
            // "a3". PRINTRESULT goes to the result data, not to the ListBox.
            string ls_Return = io_SE.RunScript(new string[] { "SUB MAIN", "PRINT \"a\"; 1 + 2", "PRINTRESULT \"r\"", "END SUB" }, null, false, lo_Output);

            Assert.Equal("", ls_Return);
            Assert.Equal("", io_SE.GetError);
            // A ListBox passed in is used as the engine's output list itself, not copied.
            Assert.Same(lo_Output, io_SE.GetOutputData);
            Assert.Equal(new object[] { "a3" }, lo_Output.Items.Cast<object>());
            Assert.Equal(new[] { "r" }, io_SE.GetResultData);
        }

        [Fact]
        public void RunScript_UnhandledError_EndsRunAndIsReturned()
        {
            // The RAISE is not handled, so the run stops there and PRINT 2 never runs. The message
            // is both returned and written to the output as an ERROR line.
            List<string> lls_Out = clsTestHost.Run(io_SE, out is_Error, "SUB MAIN", "PRINT 1", "RAISE \"bad\"", "PRINT 2", "END SUB");

            Assert.Equal("bad", is_Error);
            Assert.Equal("bad", io_SE.GetError);
            Assert.Equal(new[] { "1", ">>>>>>>>>> ERROR: bad" }, lls_Out);
        }

        [Fact]
        public void RunScript_File_ReadsIncludesFromTheScriptsFolder()
        {
            // Side files are given as name/text pairs. The second INCLUDE has a leading tab, which
            // shows indented INCLUDE lines are still read.
            string ls_File = clsTestHost.WriteScript(new[] { "INCLUDE lib.bas", "\tINCLUDE two.bas", "SUB MAIN", "CALL HELLO", "CALL TWO", "END SUB" },
                "lib.bas", "SUB HELLO\nPRINT \"from include\"\nEND SUB\n", "two.bas", "SUB TWO\nPRINT \"indented\"\nEND SUB\n");
            ListBox lo_Output = new ListBox();

            Assert.Equal("", io_SE.RunScript(ls_File, null, false, lo_Output));
            Assert.Equal(new object[] { "from include", "indented" }, lo_Output.Items.Cast<object>());
        }

        [Fact]
        public void RunScript_File_EmptyPathOrEmptyFileIsRefused()
        {
            // An empty array writes an empty main.bas, which gets a different refusal from an
            // empty path.
            string ls_File = clsTestHost.WriteScript(new string[0]);

            Assert.Equal("No script file defined!", io_SE.RunScript("", null, false, new ListBox()));
            Assert.Equal("Script file is empty!", io_SE.RunScript(ls_File, null, false, new ListBox()));
        }

        [Fact]
        public void PresetGlobals_SetDimmedGlobalsBeforeTheRun()
        {
            ListBox lo_Output = new ListBox();
            // " count = 7 " matches COUNT despite the spaces and lower case, and overrides the DIM
            // value of 1. "ignored" has no equals sign and causes no error.
            io_SE.RunScript(new[] { "DIM COUNT = 1", "DIM NAME", "SUB MAIN", "PRINT COUNT; NAME", "END SUB" },
                new List<string> { " count = 7 ", "NAME=Bob", "ignored" }, false, lo_Output);

            Assert.Equal(new object[] { "7Bob" }, lo_Output.Items.Cast<object>());
        }

        [Fact]
        public void PresetGlobals_UnknownName_NothingRuns()
        {
            ListBox lo_Output = new ListBox();
            // A preset naming an undeclared global fails the whole run before MAIN starts, so the
            // output stays empty.
            string ls_Return = io_SE.RunScript(new[] { "DIM A", "SUB MAIN", "PRINT 1", "END SUB" }, new List<string> { "B=1" }, false, lo_Output);

            Assert.Equal("Global variable not defined: B", ls_Return);
            Assert.Empty(lo_Output.Items);
        }

        [Fact]
        public void WithoutListBox_TheEnginesWindowShowsTheRunAndIsDisposedAfterIt()
        {
            frmScript lo_Window = null;
            bool lb_Visible = false;
            // The handler runs mid-script, while the engine's own window is still open, so it can
            // capture that window and its visibility.
            io_SE.ExternalFunctionEvent += (s, e) =>
            {
                lo_Window = Application.OpenForms.OfType<frmScript>().Single();
                lb_Visible = lo_Window.Visible;
                io_SE.ExtFunc_SetReturnCode("", "");
            };

            // Passing null instead of a ListBox makes the engine show its own window for the run.
            Assert.Equal("", io_SE.RunScript(new[] { "SUB MAIN", "PRINT \"shown\"", "CALL HOST.LOOK", "END SUB" }, null, false, null));
            Assert.True(lb_Visible);
            Assert.True(lo_Window.IsDisposed);
            // After the window is disposed, the engine's output data is still that window's list,
            // and its items can still be read.
            Assert.Same(lo_Window.lstOutput, io_SE.GetOutputData);
            Assert.Equal(new object[] { "shown" }, io_SE.GetOutputData.Items.Cast<object>());
        }

        [Fact]
        public void ExternalFunctions_InExpressionsAndCalls_AreAnsweredByTheHost()
        {
            List<string> lls_Calls = new List<string>();
            io_SE.ExternalFunctionEvent += (s, e) =>
            {
                // Arguments arrive as strings, and string literals keep their quotes, as in "a".
                lls_Calls.Add(e.FunctionName + "(" + string.Join(",", e.ParmsList) + ")");
                switch (e.FunctionName)
                {
                    // TWICE(21) returns "42", so X becomes 42 + 1 = 43.
                    case "TWICE": io_SE.ExtFunc_SetReturnCode((int.Parse(e.ParmsList[0]) * 2).ToString(), ""); break;
                    case "OBJ.METHOD": io_SE.ExtFunc_SetReturnCode("", ""); break;
                    // A non-empty second argument becomes the run's error and stops the script
                    // before "not reached".
                    default: io_SE.ExtFunc_SetReturnCode("", "Unknown: " + e.FunctionName); break;
                }
            };

            List<string> lls_Out = clsTestHost.Run(io_SE, out is_Error, "SUB MAIN", "DIM X = TWICE(21) + 1", "PRINT X",
                "CALL OBJ.METHOD(\"a\", X)", "CALL OTHER.THING", "PRINT \"not reached\"", "END SUB");

            // A CALL without parentheses reaches the handler with an empty parameter list.
            Assert.Equal(new[] { "TWICE(21)", "OBJ.METHOD(\"a\",43)", "OTHER.THING()" }, lls_Calls);
            Assert.Equal("Unknown: OTHER.THING", is_Error);
            Assert.Equal(new[] { "43", ">>>>>>>>>> ERROR: Unknown: OTHER.THING" }, lls_Out);
        }

        [Fact]
        public void ExternalFunctions_WithoutHandler_AreAnError()
        {
            clsTestHost.Run(io_SE, out is_Error, "SUB MAIN", "DIM X = HOST(1)", "END SUB");

            Assert.Equal("Expression error: No external function handler defined!", is_Error);
        }

        [Fact]
        public void HostCallbacks_ReadAndWriteGlobalsOutputResultsAndFiles()
        {
            string ls_File = Path.GetTempFileName();
            List<string> lls_Seen = new List<string>();
            io_SE.ExternalFunctionEvent += (s, e) =>
            {
                bool lb_Exists;
                // G reads as 1 with True. @A(1) keeps its quotes, giving "one" with True. NONE
                // gives an empty string with False.
                lls_Seen.Add(io_SE.ExtFunc_GetGlobalVar("G", out lb_Exists) + lb_Exists);
                lls_Seen.Add(io_SE.ExtFunc_GetGlobalVar("@A(1)", out lb_Exists) + lb_Exists);
                lls_Seen.Add(io_SE.ExtFunc_GetGlobalVar("NONE", out lb_Exists) + lb_Exists);
                // Setting G and @A(2) succeeds, but setting the undeclared NONE returns False,
                // which makes "TrueTrueFalse".
                lls_Seen.Add(io_SE.ExtFunc_SetGlobalVar("G", "5").ToString() + io_SE.ExtFunc_SetGlobalVar("@A(2)", "x") + io_SE.ExtFunc_SetGlobalVar("NONE", "1"));
                io_SE.ExtFunc_WriteOutputText("progress 1", true);
                // In the final output, only the line written with false remains; the one written
                // with true does not.
                io_SE.ExtFunc_WriteOutputText("progress 2", false);
                io_SE.ExtFunc_WriteResultText("result");
                // Handle 3 was opened by the script, so the write returns an empty string. Handle
                // 4 is not open, and handle 11 is rejected as invalid.
                lls_Seen.Add(io_SE.ExtFunc_WriteFileText(3, "to file", true));
                lls_Seen.Add(io_SE.ExtFunc_WriteFileText(4, "x", true));
                lls_Seen.Add(io_SE.ExtFunc_WriteFileText(11, "x", true));
                io_SE.ExtFunc_SetReturnCode("", "");
            };

            // The script closes handle 3 before the run ends, so the test reads the finished file
            // afterwards.
            List<string> lls_Out = clsTestHost.Run(io_SE, out is_Error, "DIM G = 1", "DIM @A", "SUB MAIN", "@A(1) = \"one\"",
                "DIM F = OPEN(\"" + ls_File + "\", \"O\", 3)", "CALL HOST.WORK", "F = CLOSE(3)", "PRINT G; @A(2)", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "1True", "\"one\"True", "False", "TrueTrueFalse", "", "File #4 is not open!", "File handle #11 is invalid!" }, lls_Seen);
            Assert.Equal(new[] { "progress 2", "5x" }, lls_Out);
            Assert.Equal(new[] { "result" }, io_SE.GetResultData);
            Assert.Equal(new[] { "to file" }, File.ReadAllLines(ls_File));
        }
    }
}
