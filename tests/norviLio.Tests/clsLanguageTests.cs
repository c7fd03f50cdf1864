/*
 * Checks the script language end to end. Each test passes script lines to the Run helper, which
 * runs them through clsTestHost.Run on this class's engine and keeps the error text in is_Error.
 * The test then compares the printed lines and the error with values worked out by hand. Dialogs
 * are answered through clsTestHost.Answer while the script waits on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace norviLio.Tests
{
    /// <summary>
    /// The script language, run through ScriptingEngine as a host runs it.
    /// </summary>
    public class clsLanguageTests
    {
        private ScriptingEngine io_SE = new ScriptingEngine();
        /// <summary>
        /// Overwritten by every Run, so after two runs in one test it holds the second run's error.
        /// </summary>
        private string is_Error;

        private List<string> Run(params string[] pas_Lines)
        {
            return clsTestHost.Run(io_SE, out is_Error, pas_Lines);
        }

        [Fact]
        public void Loading_DropsCommentsAndFindsGlobalsSubsAndLabels()
        {
            // G is 2 * 3 = 6. The apostrophe inside the string is text while the one after it
            // starts a comment, and GOTO DONE skips "skipped".
            List<string> lls_Out = Run("' a comment", "DIM G = 2 * 3 ' global", "", "SUB MAIN", "    GOTO DONE",
                "    PRINT \"skipped\"", "DONE:", "    PRINT \"it's \"; G   ' not part of the string", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "it's 6" }, lls_Out);
        }

        [Theory]
        [InlineData("SUB MAIN|SUB INNER|END SUB|END SUB")]
        [InlineData("DIM A|DIM A|SUB MAIN|END SUB")]
        [InlineData("SUB OTHER|PRINT 1|END SUB")]
        public void Loading_Errors_AreShownByMessageBoxAndTheScriptDoesNotRun(string ps_Script)
        {
            List<string> lls_Captions = new List<string>();
            List<string> lls_Out;
            using (clsTestHost.Answer(f => f.Text == "Loading Script", f => { lls_Captions.Add(f.Text); clsTestHost.Click(f, "OK"); }))
            {
                // PRINT 1 is appended after the last line. Each case (nested SUB, duplicate
                // global, no MAIN) ends in one "Loading Script" message and the same error, with
                // nothing printed.
                lls_Out = Run((ps_Script + "|PRINT 1").Split('|'));
            }

            Assert.Single(lls_Captions);
            Assert.Equal("Sub 'MAIN' not found!", is_Error);
            Assert.Empty(lls_Out);
        }

        [Fact]
        public void Expressions_FollowPrecedenceAndCompareNumbersAsNumbers()
        {
            // Traced: 2 + 3 * 2 ^ 2 = 2 + 12 = 14; 10 / 4 - 1 = 1.5; 2 ^ 3 ^ 2 = 2 ^ 9 = 512, so ^
            // groups from the right. In the second PRINT, + binds before &, giving "abc2", "10" >
            // "9" gives 1 as a numeric comparison, and "B" < "a" gives 1.
            List<string> lls_Out = Run("SUB MAIN", "DIM S = \"ab\"", "DIM X", "PRINT 2 + 3 * 2 ^ 2; \" \"; 10 / 4 - 1; \" \"; 2 ^ 3 ^ 2",
                "PRINT S & \"c\" & 1 + 1; 10 > 9; \"10\" > \"9\"; \"a\" < \"b\"; \"B\" < \"a\"; 2 <> 2; 3 => 3",
                "X = 3 > 2 AND 2 > 3", "PRINT X;", "X = 1 = 0 OR TRUE", "PRINT X; FALSE; PI",
                "PRINT LEN(DATE); LEN(TIME); LEN(DATETIME); TIMER >= 0; APP_PATH",
                "X = 3 <> (1 + 1) AND 3 >= (1 + 1) AND 0 > -1", "PRINT X; 3 <= (1 + 1)", "END SUB");

            Assert.Equal("", is_Error);
            // Comparisons print 1 or 0, and "PRINT X;" with its trailing semicolon still makes its
            // own line "0". LEN of DATE, TIME and DATETIME is 10, 8 and 19, and APP_PATH is the
            // current directory with a closing backslash.
            Assert.Equal(new[] { "14 1.5 512", "abc2111101", "0", "103.141592653589",
                "10819" + "1" + Environment.CurrentDirectory + "\\", "10" }, lls_Out);
        }

        [Theory]
        [InlineData("PRINT NOPE", "Unknown variable in expression: NOPE")]
        [InlineData("NOPE = 1", "Unknown variable in assignment")]
        [InlineData("PRINT 1 / 0", "Calculation error: Division by zero")]
        [InlineData("PRINT \"a\" * 2", "Operand for arithmetic operation is not numeric")]
        [InlineData("DIM X|DIM X", "Local variable X already exists!")]
        public void Expressions_Errors(string ps_Line, string ps_Error)
        {
            // An error ends the run and is also printed as the last output line, behind the
            // ">>>>>>>>>> ERROR: " marker.
            List<string> lls_Out = Run(("SUB MAIN|" + ps_Line + "|END SUB").Split('|'));

            Assert.Contains(ps_Error, is_Error);
            Assert.Equal(">>>>>>>>>> ERROR: " + is_Error, lls_Out[lls_Out.Count - 1]);
        }

        [Fact]
        public void ControlFlow_BranchesLoopsSelectAndJumps()
        {
            // Traced: STEP -3 prints 10, 7 and 4 and leaves at 4 through EXIT FOR; FOR 5 TO 1
            // without STEP makes no pass; DO UNTIL tests before its body. ON 2 GOTO takes L2,
            // while ON 5 with two labels falls through. GOTO OUT leaves the inner loop but lands
            // in the outer one, which goes on, printing "out 12" and "out 22".
            List<string> lls_Out = Run("SUB MAIN", "DIM I", "DIM J", "DIM N = 0", "DIM S = \"b\"",
                "IF N = 1 THEN", "PRINT \"one\"", "ELSEIF N = 0 THEN", "PRINT \"zero\"", "ELSE", "PRINT \"other\"", "END IF",
                "IF N THEN", "PRINT \"no\"", "ELSE", "PRINT \"else\"", "END IF",
                "FOR I = 10 TO 1 STEP -3", "PRINT \"for \"; I", "IF I < 5 THEN", "EXIT FOR", "END IF", "NEXT",
                "FOR I = 5 TO 1", "PRINT \"never\"", "NEXT I",
                "DO WHILE N < 3", "N = N + 1", "LOOP", "PRINT \"while \"; N",
                "DO", "N = N - 1", "IF N = 1 THEN", "EXIT DO", "END IF", "LOOP UNTIL N < 0", "PRINT \"exit do \"; N",
                "DO UNTIL N = 1", "PRINT \"never\"", "LOOP",
                "SELECT CASE S", "CASE \"a\"", "PRINT \"a\"", "CASE \"b\"", "PRINT \"case b\"", "CASE ELSE", "PRINT \"else\"", "END SELECT",
                "SELECT CASE 9", "CASE 1", "PRINT \"1\"", "CASE ELSE", "PRINT \"case else\"", "END SELECT",
                "ON 2 GOTO L1,L2", "L1:", "PRINT \"L1\"", "L2:", "ON 5 GOTO L1,L2", "PRINT \"on out of range\"",
                "GOTO L3", "PRINT \"skipped\"", "L3:",
                "FOR I = 1 TO 2", "FOR J = 1 TO 5", "IF J = 2 THEN", "GOTO OUT", "END IF", "NEXT", "OUT:", "PRINT \"out \"; I; J", "NEXT", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "zero", "else", "for 10", "for 7", "for 4", "while 3", "exit do 1", "case b", "case else", "on out of range",
                "out 12", "out 22" }, lls_Out);
        }

        [Theory]
        [InlineData("GOTO IN|FOR I = 1 TO 2|IN:|NEXT", "GOTO hierarchy error (GOTO to FOR/DO loop)")]
        [InlineData("GOTO NOWHERE", "Goto label 'MAIN.NOWHERE' not found.")]
        [InlineData("FOR I = 1 TO 2 STEP 0|NEXT", "Syntax error in FOR statement: Step value is 0")]
        [InlineData("IF I = 1|END IF", "Syntax error in IF statement: THEN missing")]
        [InlineData("ON ERROR FOO", "Unknown subcommand ON ERROR FOO")]
        public void ControlFlow_Errors(string ps_Lines, string ps_Error)
        {
            Run(("SUB MAIN|DIM I|" + ps_Lines + "|END SUB").Split('|'));

            Assert.Equal(ps_Error, is_Error);
        }

        [Fact]
        public void SubsAndFunctions_TakeParametersReturnResultsAndEnd()
        {
            // SHOW's X = 99 does not reach MAIN's X, which still prints 1. TWICE returns by
            // assigning to its own name, so TWICE(TWICE(3)) is 12. END inside STOPPER ends the
            // whole run with no error.
            List<string> lls_Out = Run("SUB MAIN", "DIM X = 1", "CALL SHOW(X, \"b\")", "PRINT \"x \"; X; \" twice \"; TWICE(TWICE(3))",
                "CALL STOPPER", "PRINT \"not reached\"", "END SUB",
                "SUB SHOW(X, Y)", "X = 99", "PRINT \"show \"; X; Y", "IF X > 0 THEN", "EXIT SUB", "END IF", "PRINT \"not reached\"", "END SUB",
                "FUNCTION TWICE(N)", "TWICE = N * 2", "END FUNCTION",
                "SUB STOPPER", "END", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "show 99b", "x 1 twice 12" }, lls_Out);
        }

        [Fact]
        public void SubsAndFunctions_RecurseAndAreLeftFromInsideLoops()
        {
            // DOWN prints after recursing, so the deepest call prints first: down 0, 1, 2. FIND,
            // JUMP and MAIN each leave from inside a loop, by EXIT SUB or GOTO, with no error.
            List<string> lls_Out = Run("SUB MAIN", "DIM I", "CALL DOWN(2)", "CALL FIND()", "CALL JUMP", "FOR I = 1 TO 3", "EXIT SUB", "NEXT", "END SUB",
                "SUB DOWN(N)", "IF N > 0 THEN", "CALL DOWN(N - 1)", "END IF", "PRINT \"down \"; N", "END SUB",
                "SUB FIND()", "DIM I", "FOR I = 1 TO 5", "IF I = 2 THEN", "EXIT SUB", "END IF", "NEXT", "END SUB",
                "SUB JUMP", "DO", "GOTO OUT", "LOOP", "OUT:", "PRINT \"jumped\"", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "down 0", "down 1", "down 2", "jumped" }, lls_Out);
        }

        [Fact]
        public void SubsAndFunctions_UnknownSubroutineIsAnError()
        {
            Run("SUB MAIN", "CALL NOSUCH(1)", "END SUB");
            Assert.Equal("Unknown subroutine: NOSUCH", is_Error);

            // Under ON ERROR RESUME NEXT the failed call is passed over and the run goes on.
            List<string> lls_Out = Run("SUB MAIN", "ON ERROR RESUME NEXT", "CALL NOSUCH(1)", "PRINT \"after\"", "END SUB");
            Assert.Equal(new[] { "after" }, lls_Out);
        }

        [Fact]
        public void Errors_HandlersResumeRaiseAndPassUpToTheCaller()
        {
            // RAISE jumps to HANDLER, where LASTERR is "boom" until CLEAR ERR empties it. Under
            // RESUME NEXT the division error is read through ERR. INNER has no handler, so "deep"
            // climbs out of its FOR to MAIN's TOP. After ON ERROR GOTO 0, "final" ends the run.
            List<string> lls_Out = Run("SUB MAIN", "DIM Z",
                "ON ERROR GOTO HANDLER", "RAISE \"boom\"", "PRINT \"not reached\"", "HANDLER:", "PRINT \"caught \"; LASTERR",
                "CLEAR ERR", "PRINT \"cleared [\"; LASTERR; \"]\"",
                "ON ERROR RESUME NEXT", "Z = 1 / 0", "PRINT \"resumed: \"; ERR",
                "ON ERROR GOTO TOP", "CALL INNER", "PRINT \"not reached\"", "TOP:", "PRINT \"from inner: \"; LASTERR",
                "ON ERROR GOTO 0", "RAISE \"final\"", "PRINT \"not reached\"", "END SUB",
                "SUB INNER", "DIM I", "FOR I = 1 TO 2", "RAISE \"deep\"", "NEXT", "PRINT \"not reached\"", "END SUB");

            Assert.Equal("final", is_Error);
            Assert.Equal(new[] { "caught boom", "cleared []", "resumed: Calculation error: Division by zero",
                "from inner: deep", ">>>>>>>>>> ERROR: final" }, lls_Out);
        }

        [Fact]
        public void Errors_InACalleeWithoutHandlerEndTheRun()
        {
            // Neither sub has a handler, so the callee's error ends the run before MAIN prints.
            List<string> lls_Out = Run("SUB MAIN", "CALL INNER", "PRINT \"not reached\"", "END SUB", "SUB INNER", "RAISE \"deep\"", "END SUB");

            Assert.Equal("deep", is_Error);
            Assert.Equal(new[] { ">>>>>>>>>> ERROR: deep" }, lls_Out);
        }

        [Fact]
        public void Arrays_HoldElementsByIndexAndCanBeClearedAndSplit()
        {
            // An element never set prints empty in @G but "-" in @L, which was DIMmed with "-".
            // @G(2, 3) and @G(2,3) are the same element. SPLIT of "a;;c" returns 3 and fills @G
            // with a, an empty item and c, giving "3ac".
            List<string> lls_Out = Run("DIM @G", "SUB MAIN", "DIM @L = \"-\"", "DIM N", "@G(1) = \"x\"", "@G(2, 3) = 7", "@L(1) = 5", "@L(3) = 1 + (2 * 3)",
                "PRINT @G(1); @G(2,3); \"[\"; @G(9); \"]\"; @L(1); @L(2); @L(3)",
                "CLEAR @G", "PRINT \"[\"; @G(1); \"]\"",
                "N = SPLIT(\"a;;c\", \";\", \"@G\")", "PRINT N; @G(1); @G(2); @G(3)", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "x7[]5-7", "[]", "3ac" }, lls_Out);
        }

        [Fact]
        public void Arrays_UnknownArrayIsAnError()
        {
            Run("SUB MAIN", "@NONE(1) = 2", "END SUB");

            Assert.Equal("Unknown array variable in assignment", is_Error);
        }

        [Fact]
        public void BuiltInFunctions_Compute()
        {
            // The first PRINT gives 3, 3, -3, 4, 3.14, 12, -1 and -2 back to back, FIX(-3.7) being
            // -3. String positions count from 1: INSTR finds "l" at 3, INSTRREV at 4, and
            // MID("hello", 4) runs to the end, "lo".
            List<string> lls_Out = Run("SUB MAIN", "DIM R = RND(1)",
                "PRINT ABS(-3); INT(3.7); FIX(-3.7); SQR(16); ROUND(3.14159, 2); VAL(\"12\"); SGN(-5); -SQR(4)",
                "PRINT LOG(1); LOG10(100); EXP(0); SIN(0); COS(0); TAN(0); ATN(0); R >= 0 AND R < 1",
                "PRINT LEN(\"abcd\"); INSTR(\"hello\", \"l\"); INSTRREV(\"hello\", \"l\"); ASC(\"A\"); CHR(66); ISNUMERIC(\"-1.5\"); ISNUMERIC(\"x\")",
                "PRINT \"[\"; SPACE(2); STRING(3, \"z\"); TRIM(\"  q  \"); LTRIM(\" l\"); RTRIM(\"r \"); \"]\"",
                "PRINT UCASE(\"a\"); LCASE(\"B\"); LEFT(\"hello\", 2); RIGHT(\"hello\", 3); MID(\"hello\", 2, 3); MID(\"hello\", 4); REPLACE(\"aXb\", \"X\", \"-\")",
                "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "33-343.1412-1-2", "02101001", "43465B10", "[  zzzqlr]", "Abhelloellloa-b" }, lls_Out);
        }

        [Fact]
        public void BuiltInFunctions_WrongArgumentCountIsAnError()
        {
            Run("SUB MAIN", "PRINT LOG10(1, 2)", "END SUB");

            Assert.Equal("Expression error: Invalid parameter count in function LOG10", is_Error);
        }

        [Fact]
        public void Files_OpenWriteReadAndWholeFilesWithArrays()
        {
            string ls_File = Path.GetTempFileName();
            string ls_Copy = ls_File + ".copy";
            List<string> lls_Out = Run("SUB MAIN", "DIM F", "DIM @L",
                "F = OPEN(\"" + ls_File + "\", \"O\", 1)", "F = WRITE(1, \"line1\")", "F = CLOSE(1)",
                "F = OPEN(\"" + ls_File + "\", \"A\", 1)", "F = WRITE(1, \"line2\")", "F = CLOSE(1)",
                "F = OPEN(\"" + ls_File + "\", \"I\", 2)", "DO UNTIL EOF(2)", "PRINT \"read \"; READ(2)", "LOOP", "F = CLOSE(2)",
                "PRINT READFILE(\"" + ls_File + "\", \"@L\"); @L(2)", "@L(3) = \"three\"",
                "PRINT WRITEFILE(\"" + ls_Copy + "\", \"@L\", 0)",
                "F = OPEN(\"" + ls_File + "\", \"O\", 3)", "F = WRITE(3, \"not closed\")", "END SUB");

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "read line1", "read line2", "2line2", "3" }, lls_Out);
            Assert.Equal(new[] { "\"line1\"", "\"line2\"", "\"three\"" }, File.ReadAllLines(ls_Copy));
            // The last OPEN with mode O emptied the file and was never closed, yet the file holds
            // "not closed" after the run, so a file left open is written out when the run ends.
            Assert.Equal(new[] { "not closed" }, File.ReadAllLines(ls_File));
        }

        [Fact]
        public void Files_UsedNumberAndClosedFileAreErrors()
        {
            string ls_File = Path.GetTempFileName();
            // File number 1 is still open from the first OPEN when the second one asks for it.
            Run("SUB MAIN", "DIM F = OPEN(\"" + ls_File + "\", \"O\", 1)", "F = OPEN(\"" + ls_File + "\", \"I\", 1)", "END SUB");
            Assert.Equal("File #1 already in use.", is_Error);

            Run("SUB MAIN", "DIM F = READ(4)", "END SUB");
            Assert.StartsWith("READ file #4: ", is_Error);
        }

        [Fact]
        public void Dialogs_InputBoxAndMessageBoxAnswerTheScript()
        {
            List<string> lls_Out;
            using (clsTestHost.Answer(f => f is frmInputBox, f =>
            {
                frmInputBox lo_Input = (frmInputBox)f;
                // Only the first INPUTBOX matches prompt, title and default and gets OK with
                // "typed"; the second is cancelled and prints empty, as "[]".
                if (lo_Input.lblPrompt.Text == "Name?" && lo_Input.Text == "Title" && lo_Input.txtInput.Text == "def")
                {
                    lo_Input.txtInput.Text = "typed";
                    lo_Input.btnOK.PerformClick();
                }
                else
                {
                    lo_Input.btnCancel.PerformClick();
                }
            }))
            using (clsTestHost.Answer(f => f.Text == "Sure?" || f.Text == "Script message", f => clsTestHost.Click(f, f.Text == "Sure?" ? "No" : "OK")))
            {
                // The MSGBOX function, answered with No, returns "N"; the MSGBOX statement shows
                // the caption "Script message" and is closed with OK.
                lls_Out = Run("SUB MAIN", "PRINT INPUTBOX(\"Name?\", \"Title\", \"def\")", "PRINT \"[\"; INPUTBOX(\"Other\", \"T\", \"x\"); \"]\"",
                    "PRINT MSGBOX(\"Really?\", \"Sure?\", \"QY2\")", "MSGBOX \"hello\"", "PRINT \"after\"", "END SUB");
            }

            Assert.Equal("", is_Error);
            Assert.Equal(new[] { "typed", "[]", "N", "after" }, lls_Out);
        }

        [Fact]
        public void Waiting_SleepWaitsAndStopWithoutDebuggerGoesOn()
        {
            Stopwatch lo_Watch = Stopwatch.StartNew();
            // STOP without the debugger does not halt the run, so "on" is printed; SLEEP 300 makes
            // the run last at least 300 ms.
            List<string> lls_Out = Run("SUB MAIN", "SLEEP 300", "STOP", "PRINT \"on\"", "END SUB");

            Assert.True(lo_Watch.ElapsedMilliseconds >= 300);
            Assert.Equal(new[] { "on" }, lls_Out);
        }
    }
}
