/*
 * Interprets a script program held as a list of code lines in io_SE.io_ProgramCode, one line per
 * step, starting at a named sub. Run calls RunCmd repeatedly. RunCmd splits the current line into
 * a command word and its parameters, dispatches to a handler, moves the program counter ii_PC and
 * leaves any failure as text in io_SE.is_Error. Run then turns that error into a stop, a skip, a
 * jump to an error label or an unwind to a caller. Sub calls and FOR and DO loops share io_Stack,
 * io_ParentSub holds the locals and error settings of the sub now running, and Expression
 * tokenizes expression text, substitutes keywords and variable values and hands the tokens to
 * clsFktParse.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace norviLio
{
    /// <summary>
    /// Holds the execution state of one run: the program counter, the stack of open calls and
    /// loops, and the sub whose locals are in scope. io_SE supplies the code lines, the variable
    /// tables, the error strings and the output controls.
    /// </summary>
    class clsRunSub
    {
        /// <summary>
        /// Together with io_SE.ilv_SourceCode and io_SE.ilv_Vars being set, makes RunCmd highlight
        /// the line to run next and refresh the variable list after each line.
        /// </summary>
        internal bool ib_Debug;
        /// <summary>
        /// Ends Run's loop. RunCmd clears it at the start of every line; within this class it is
        /// set again by STOP while debugging, or by Run on an error that nothing handles.
        /// </summary>
        internal bool ib_Stop;
        /// <summary>
        /// Marks a stop made by STOP while debugging, so that Run leaves the file slots open and
        /// the run can go on; RunCmd clears it on every line.
        /// </summary>
        internal bool ib_Pause;
        /// <summary>
        /// The name the run was started with, kept in the caller's spelling. Every check against
        /// "MAIN" compares it exactly, and it stays empty when the constructor did not find the
        /// sub.
        /// </summary>
        internal string is_StartSub = "";
        internal string is_RetCode = "";
        /// <summary>
        /// Engine shared with the rest of the program: code lines, labels, subs, global variables,
        /// error texts and the output controls are all reached through it.
        /// </summary>
        internal ScriptingEngine io_SE;
        /// <summary>
        /// Index into io_SE.io_ProgramCode.ilst_Code of the line RunCmd runs next. -1 means no
        /// line, as left by an unknown start sub, by END in a run not started at MAIN, or by an
        /// error with no caller to unwind to.
        /// </summary>
        internal int ii_PC = -1;
        /// <summary>
        /// Open calls and loops, newest on top. Call records of type "S" carry the calling line and
        /// the caller's sub object, FOR records "f" carry the counter name, end value and step, and
        /// DO records "d" carry the DO line.
        /// </summary>
        internal Stack<clsStackRecord> io_Stack = new Stack<clsStackRecord>();
        /// <summary>
        /// Sub definition the current line runs in. Its iht_LVars and ils_LVars hold the locals,
        /// and its is_ErrorLabel and ib_Error2Caller the active error handling. cmdCALL swaps it
        /// for a fresh copy, and the return paths restore the caller's object from the call record.
        /// </summary>
        internal clsSubDefs io_ParentSub = null;

        /// <summary>
        /// Leaves every field at its initializer, so io_SE and io_ParentSub are null and ii_PC is
        /// -1.
        /// </summary>
        internal clsRunSub()
        {
        }


        /// <summary>
        /// Prepares a run at sub ps_Start when iht_Subs knows its upper-cased name; otherwise only
        /// io_SE is set, is_StartSub stays empty and ii_PC stays -1. With pb_NewInstance the run
        /// gets a private copy of po_SubDef, which is how cmdCALL gives each call its own locals;
        /// without it the run works on the stored definition itself.
        /// </summary>
        internal clsRunSub(string ps_Start, bool pb_Debugging, ScriptingEngine po_SE, bool pb_NewInstance, clsSubDefs po_SubDef)
        {
            io_SE = po_SE;
            if (io_SE.io_ProgramCode.iht_Subs.ContainsKey(ps_Start.ToUpper()))
            {
                is_StartSub = ps_Start;
                ib_Debug = pb_Debugging;
                if (pb_NewInstance)
                {
                    io_ParentSub = new clsSubDefs();
                    io_ParentSub.is_Type = po_SubDef.is_Type;
                    io_ParentSub.is_Name = po_SubDef.is_Name;
                    io_ParentSub.is_ErrorLabel = po_SubDef.is_ErrorLabel;
                    // The parameter name list is the same list object as in the definition, while
                    // both local tables are new and empty, so parameter locals created by cmdCALL
                    // land only in this copy.
                    io_ParentSub.ils_Parms = po_SubDef.ils_Parms;
                    io_ParentSub.ils_LVars = new List<string>();
                    io_ParentSub.ii_Line = po_SubDef.ii_Line;
                    io_ParentSub.iht_LVars = new Hashtable();
                    io_ParentSub.ib_Error2Caller = po_SubDef.ib_Error2Caller;
                }
                else
                {
                    // Locals declared during this run are added to the definition object kept in
                    // iht_Subs.
                    io_ParentSub = (clsSubDefs)io_SE.io_ProgramCode.iht_Subs[ps_Start.ToUpper()];
                }
                // Execution begins at the line index stored for the sub.
                ii_PC = io_ParentSub.ii_Line;
           }
        }

        /// <summary>
        /// Executes lines until a command ends the run, ib_Stop is set or a breakpoint line is
        /// reached, and returns true only in the first case. After each line a non-empty
        /// io_SE.is_Error is handled in this order: resume past the line for the "*" marker, jump
        /// to the sub's error label, unwind to the nearest caller with a label when ib_Error2Caller
        /// is set, and otherwise stop.
        /// </summary>
        internal bool Run()
        {
            bool lb_First = true;
            bool lb_Exit = false;

            do
            {
                // Outside MAIN the breakpoint flag of each line reached is cleared before it is
                // tested, so such a run never halts at a breakpoint, and the flags of the lines it
                // passed stay cleared afterwards.
                if (is_StartSub != "MAIN")
                {
                    io_SE.io_ProgramCode.ilst_Code[ii_PC].ib_Breakpoint = false;
                }

                // The first line is exempt, so a run resumed on a breakpoint line executes that
                // line instead of stopping on it again.
                if (!lb_First && io_SE.io_ProgramCode.ilst_Code[ii_PC].ib_Breakpoint)
                {
                    return false;
                }
                lb_First = false;

                // RunCmd clears is_Error first thing, so the previous line's error is saved here;
                // the ERR keyword in Expression reads this saved copy.
                io_SE.is_PrevError = io_SE.is_Error;

                try
                {
                    // An exception from any handler becomes an error text instead of ending the
                    // run, and then goes through the same handling as an error a handler returned.
                    lb_Exit = RunCmd();
                }
                catch (Exception e)
                {
                    io_SE.is_Error = "Error in line " + io_SE.ii_LastCommand.ToString() + ": " + io_SE.is_LastCommand + " [" + e.Message + "]";
                }

                // A command that ends the run leaves the loop at once, before the error handling
                // and before the ib_Stop test.
                if (lb_Exit)
                {
                    break;
                }

                // Neither a label nor unwinding to a caller applies, so the run stops; RunCmd has
                // already decided whether the error was printed.
                if (io_SE.is_Error != "" && io_ParentSub.is_ErrorLabel == "" && !io_ParentSub.ib_Error2Caller)
                {
                    ib_Stop = true;
                }
                else if(io_SE.is_Error != "")
                {
                    // "*" is the marker set by ON ERROR RESUME NEXT: the run continues one line
                    // past where the failing command left ii_PC.
                    if (io_ParentSub.is_ErrorLabel == "*")
                    {
                        ii_PC++;
                    }
                    else if (io_ParentSub.is_ErrorLabel != "")
                    {
                        // Labels are keyed by sub name and label, so ON ERROR GOTO FIX in sub CALC
                        // jumps to the key "CALC.FIX". is_Error stays set until the next RunCmd
                        // clears it, after the loop has copied it into is_PrevError, so ERR at the
                        // label reports this error.
                        cmdGOTO(io_ParentSub.is_Name + "." + io_ParentSub.is_ErrorLabel);
                    }
                    else if(io_ParentSub.ib_Error2Caller)
                    {
                        // cmdCALL sets this flag when the caller had error handling of its own, so
                        // the error is passed up instead of stopping the run.
                        if (io_Stack.Count > 0)
                        {
                            // The locals of the sub being left are emptied.
                            io_ParentSub.iht_LVars.Clear();
                            io_ParentSub.ils_LVars.Clear();
                            // Records are popped until a call record whose restored sub has an
                            // error label. FOR and DO records met on the way are dropped, and a
                            // caller that only passes errors on is left as well, so the error
                            // climbs until some caller handles it.
                            do
                            {
                                clsStackRecord o_SR = io_Stack.Pop();
                                if (o_SR.sType == "S")
                                {
                                    // The call record holds the index of the CALL line, so the
                                    // handling below continues from the caller's CALL.
                                    ii_PC = o_SR.iLine;
                                    // The handler settings of the sub being left are reset.
                                    io_ParentSub.is_ErrorLabel = "";
                                    io_ParentSub.ib_Error2Caller = false;
                                    // The call record holds the caller's own copy of its sub.
                                    io_ParentSub = o_SR.cSub;
                                    if (io_ParentSub.is_ErrorLabel != "")
                                    {
                                        break;
                                    }
                                }
                            } while (true);
                            // For the "*" marker the caller resumes on the line after its CALL.
                            if (io_ParentSub.is_ErrorLabel == "*")
                            {
                                ii_PC++;
                            }
                            else
                            {
                                // Otherwise the caller's own error label is used, qualified by the
                                // caller's sub name.
                                cmdGOTO(io_ParentSub.is_Name + "." + io_ParentSub.is_ErrorLabel);
                            }
                        }
                        else
                        {
                            // With no caller left, the program counter is set to the "no line"
                            // value and the run ends with the error.
                            ii_PC = -1;
                            ib_Stop = true;
                        }
                    }
               }

            } while (!ib_Stop);

            // A pause (STOP while debugging) keeps the ten file slots open so that the run can
            // resume, and so does the end of a function, for the expression that called it. Any
            // other end closes every open reader and writer.
            if (!ib_Pause && !(lb_Exit && is_StartSub != "MAIN"))
            {
                // The reader array's length bounds both arrays, so reader and writer share slot
                // numbers; each slot is closed only when it holds an object.
                for (int li_File = 0; li_File < io_SE.io_ProgramCode.isr_Reader.Length; li_File++)
                {
                    if (io_SE.io_ProgramCode.isr_Reader[li_File] != null)
                    {
                        io_SE.io_ProgramCode.isr_Reader[li_File].Close();
                    }
                    if (io_SE.io_ProgramCode.isw_Writer[li_File] != null)
                    {
                        io_SE.io_ProgramCode.isw_Writer[li_File].Close();
                    }
                }
            }
            // True when END, END SUB or EXIT SUB at the outermost level, or END FUNCTION or EXIT
            // FUNCTION, ended the run; false after STOP while debugging, a breakpoint or an
            // unhandled error.
            return lb_Exit;
        }

        /// <summary>
        /// Runs the single line at ii_PC and returns true only when that line ends the run. The
        /// command word is the upper-cased text before the first '=', blank or '(', and the
        /// remainder is the parameter text. Handlers store their result in io_SE.is_Error and move
        /// ii_PC; afterwards the method updates the debug views, records and prints any error, and
        /// lets the window process messages.
        /// </summary>
        internal bool RunCmd()
        {
            // Set by handlers, by Expression and by the function parser when variables may have
            // changed; it decides whether the variable view is redrawn at the end.
            bool lb_RefreshVars = false;
            // This and the next three locals are the scan state for splitting array index lists:
            // position, inside-quotes flag, bracket depth and start of the current index.
            int li_Help = 0;
            bool lb_Quote = false;
            int li_Bracket = 0;
            int li_Start = 0;

            // Cleared so that is_Error afterwards reflects this line alone; Run has already saved
            // the old value in is_PrevError.
            io_SE.is_Error = "";
            ib_Pause = false;
            ib_Stop = false;

            clsCodeLine o_CL = io_SE.io_ProgramCode.ilst_Code[ii_PC];
            io_SE.ii_LastCommand = ii_PC;
            io_SE.is_LastCommand = o_CL.is_CodeData;

            if (io_SE.ib_Debug2Output)
            {
                io_SE.ilst_Output.Items.Add("[" + (o_CL.ii_DebugLine + 1).ToString() + "] " + o_CL.is_CodeData);
            }

            // The appended text guarantees each search a hit past the real text: '=' at Length+2,
            // blank at Length and '(' at Length+1. The smallest position ends the command word:
            // for "X=5" it is 1 (command X), for "PRINT A" it is 5 (command PRINT), and for "END"
            // with no separator it is 3, the whole line.
            int li_PosEqual = (o_CL.is_CodeData + "  =").IndexOf("=");
            int li_PosBlank = (o_CL.is_CodeData + " ").IndexOf(" ");
            int li_PosBr =    (o_CL.is_CodeData + " (").IndexOf("(");

            if (li_PosBlank < li_PosEqual)
            {
                li_PosEqual = li_PosBlank;
            }
            if (li_PosBr < li_PosEqual)
            {
                li_PosEqual = li_PosBr;
            }

            string ls_Cmd = o_CL.is_CodeData.Substring(0, li_PosEqual).Trim().ToUpper();
            string ls_Parms = "";

            // The remainder starts at the separator itself when it is '=' or '(', which later
            // branches rely on: "X = 5" gives command X with parameters "= 5", and "@A(1)=2" gives
            // @A with "(1)=2". A remainder of a single character leaves the parameters empty.
            if (o_CL.is_CodeData.Length > li_PosEqual + 1)
            {
                ls_Parms = o_CL.is_CodeData.Substring(li_PosEqual).Trim();
            }

            switch (ls_Cmd)
            {
                // The flag is also set after the call, since a declaration changes the set of
                // variables shown.
                case "DIM":
                    io_SE.is_Error = cmdDIM(ls_Parms, ref lb_RefreshVars);
                    lb_RefreshVars = true;
                    break;
                case "CLEAR":
                    // This test is case-sensitive, unlike the variable lookups below, which
                    // upper-case the name.
                    if (ls_Parms == "ERR")
                    {
                        // Both stored errors are emptied, so ERR and LASTERR read empty
                        // afterwards.
                        io_SE.is_PrevError = "";
                        io_SE.is_LastError = "";
                        ii_PC++;
                    }
                    else if ((ls_Parms + " ").Substring(0, 1) == "@")
                    {
                        clsVariable o_ArrayVar = FindVar(ls_Parms.ToUpper());
                        if (o_ArrayVar != null)
                        {
                            o_ArrayVar.iht_Array.Clear();
                        }
                        else
                        {
                            io_SE.is_Error = "Unknown subcommand CLEAR " + ls_Parms;
                        }
                        // ii_PC advances whether or not the name was found.
                        ii_PC++;
                    }
                    else
                    {
                        clsVariable o_Var = FindVar(ls_Parms.ToUpper());
                        if (o_Var != null)
                        {
                            o_Var.is_Value = o_Var.is_InitValue;
                        }
                        else
                        {
                            io_SE.is_Error = "Unknown subcommand CLEAR " + ls_Parms;
                        }
                        ii_PC++;
                    }
                    lb_RefreshVars = true;
                    break;
                // The evaluated text becomes the error, with one pair of surrounding quotes
                // removed, so RAISE "Bad input" sets is_Error to Bad input. ii_PC is not moved
                // here; when the text is non-empty, Run's error handling picks the next line.
                case "RAISE":
                    io_SE.is_Error = "";
                    string ls_ErrCode = Expression(ls_Parms, ref lb_RefreshVars);
                    if(ls_ErrCode.Length > 1 && ls_ErrCode.Substring(0,1) == "\"" && ls_ErrCode.Substring(ls_ErrCode.Length - 1, 1) == "\"")
                    {
                        io_SE.is_Error = ls_ErrCode.Substring(1, ls_ErrCode.Length - 2);
                    }
                    else
                    {
                        io_SE.is_Error = ls_ErrCode;
                    }
                    break;
                case "CALL":
                    io_SE.is_Error = cmdCALL(ls_Parms, ref lb_RefreshVars);
                    lb_RefreshVars = true;
                    break;
                // END alone ends the run, END SUB and END FUNCTION leave a sub, and END IF and END
                // SELECT are plain lines that step on.
                case "END":
                    string ls_EndType = ls_Parms.ToUpper();
                    switch(ls_EndType)
                    {
                        case "":
                            // Outside MAIN the counter is set to -1 so no line is left current; in
                            // MAIN a debugging run reports the end in the output list.
                            if (is_StartSub != "MAIN")
                            {
                                ii_PC = -1;
                            }
                            else
                            {
                                if (io_SE.ib_Debugging)
                                {
                                    io_SE.ilst_Output.Items.Add("");
                                    io_SE.ilst_Output.Items.Add("Program finished.");
                                    io_SE.ilst_Output.SelectedIndex = io_SE.ilst_Output.Items.Count - 1;
                                }
                            }
                            return true;
                        // With no call record left this is the outermost sub, so the run ends;
                        // ii_PC is set to -1 only when not debugging and not in MAIN.
                        case "SUB":
                            if (io_Stack.Count == 0)
                            {
                                if (io_SE.ib_Debugging)
                                {
                                    io_SE.ilst_Output.Items.Add("");
                                    io_SE.ilst_Output.Items.Add("Program finished.");
                                    io_SE.ilst_Output.SelectedIndex = io_SE.ilst_Output.Items.Count - 1;
                                }
                                else if (is_StartSub != "MAIN")
                                {
                                    ii_PC = -1;
                                }
                                return true;
                            }
                            else
                            {
                                // The locals belong to the per-call copy being left. Records down
                                // to the call record are popped, which also drops FOR and DO
                                // records left open inside the sub.
                                io_ParentSub.iht_LVars.Clear();
                                io_ParentSub.ils_LVars.Clear();
                                clsStackRecord o_SR;
                                do
                                {
                                    o_SR = io_Stack.Pop();
                                } while (o_SR.sType != "S");
                                // iLine is the CALL line, so the caller resumes on the line after
                                // it.
                                ii_PC = o_SR.iLine + 1;
                                // Handler settings of the sub being left are cleared.
                                io_ParentSub.is_ErrorLabel = "";
                                io_ParentSub.ib_Error2Caller = false;
                                io_ParentSub = o_SR.cSub;
                                lb_RefreshVars = true;
                            }
                            break;
                        // Ends the run with ii_PC unchanged; in a run not started at MAIN, Run
                        // then keeps the file slots open.
                        case "FUNCTION":
                            return true;
                        // Block ends carry no logic of their own: IF and SELECT handling find them
                        // by nesting level and stop on them, and here execution just moves on.
                        case "IF":
                        case "SELECT":
                            ii_PC++;
                            break;
                        // lb_RefreshVars is still set below for this error, as for every END form
                        // that does not return.
                        default:
                            io_SE.is_Error = "Unknown subcommand END " + ls_Parms;
                            break;
                    }
                    lb_RefreshVars = true;
                    break;
                case "EXIT":
                    string ls_ExitType = ls_Parms.ToUpper();
                    switch(ls_ExitType)
                    {
                        case "SUB":
                            // Records of the loops the sub is left from come off first. With no
                            // call record under them this is the outermost sub, and EXIT SUB ends
                            // the program as END SUB does; otherwise it unwinds to the caller.
                            while (io_Stack.Count > 0 && io_Stack.Peek().sType != "S")
                            {
                                io_Stack.Pop();
                            }
                            if (io_Stack.Count == 0)
                            {
                                if (io_SE.ib_Debugging)
                                {
                                    io_SE.ilst_Output.Items.Add("");
                                    io_SE.ilst_Output.Items.Add("Program finished.");
                                    io_SE.ilst_Output.SelectedIndex = io_SE.ilst_Output.Items.Count - 1;
                                }
                                return true;
                            }
                            else
                            {
                                io_ParentSub.iht_LVars.Clear();
                                io_ParentSub.ils_LVars.Clear();
                                // Only the call record is left on top.
                                clsStackRecord o_SR = io_Stack.Pop();
                                // As with END SUB, the caller resumes on the line after its CALL,
                                // in its own sub object.
                                ii_PC = o_SR.iLine + 1;
                                io_ParentSub.is_ErrorLabel = "";
                                io_ParentSub.ib_Error2Caller = false;
                                io_ParentSub = o_SR.cSub;
                                lb_RefreshVars = true;
                            }
                            break;
                        case "FUNCTION":
                            return true;
                        // The empty-stack test only catches a stack with no records at all;
                        // cmdEXITFORDO then pops records until it meets one of the requested type.
                        case "FOR":
                            if (io_Stack.Count == 0)
                            {
                                io_SE.is_Error = "Logical error: EXIT FOR without FOR";
                            }
                            else
                            {
                                io_SE.is_Error = cmdEXITFORDO("f");
                            }
                            break;
                        case "DO":
                            if (io_Stack.Count == 0)
                            {
                                io_SE.is_Error = "Logical error: EXIT DO without DO";
                            }
                            else
                            {
                                io_SE.is_Error = cmdEXITFORDO("d");
                            }
                            break;
                        default:
                            io_SE.is_Error = "Unknown subcommand EXIT " + ls_Parms;
                            break;
                    }
                    lb_RefreshVars = true;
                    break;
                case "IF":
                    io_SE.is_Error = cmdIF(ls_Parms, ref lb_RefreshVars);
                    break;
                // An ELSEIF or ELSE line is only executed after a taken branch ran to its end, so
                // both simply leave the block.
                case "ELSEIF":
                case "ELSE":
                    io_SE.is_Error = cmdELSE(ls_Parms);
                    break;
                case "FOR":
                    io_SE.is_Error = cmdFOR(ls_Parms, ref lb_RefreshVars);
                    lb_RefreshVars = true;
                    break;
                case "NEXT":
                    io_SE.is_Error = cmdNEXT(ls_Parms);
                    lb_RefreshVars = true;
                    break;
                case "DO":
                    io_SE.is_Error = cmdDO(ls_Parms, ref lb_RefreshVars);
                    break;
                case "LOOP":
                    io_SE.is_Error = cmdLOOP(ls_Parms, ref lb_RefreshVars);
                    break;
                case "SELECT":
                    io_SE.is_Error = cmdSELECT(ls_Parms, ref lb_RefreshVars);
                    break;
                case "CASE":
                    io_SE.is_Error = cmdCASE(ls_Parms);
                    break;
                case "PRINT":
                    io_SE.is_Error = cmdPRINT(ls_Parms, false, ref lb_RefreshVars);
                    break;
                case "PRINTRESULT":
                    io_SE.is_Error = cmdPRINT(ls_Parms, true, ref lb_RefreshVars);
                    break;
                case "SLEEP":
                    io_SE.is_Error = cmdSLEEP(ls_Parms);
                    break;
                case "MSGBOX":
                    io_SE.is_Error = cmdMSGBOX(ls_Parms, ref lb_RefreshVars);
                    break;
                // ii_PC moves first, so a resumed run continues after STOP; without debugging STOP
                // does nothing else.
                case "STOP":
                    ii_PC++;
                    if (io_SE.ib_Debugging)
                    {
                        ib_Stop = true;
                        ib_Pause = true;
                        lb_RefreshVars = true;
                    }
                    break;
                // Only the first word after GOTO is the label, and anything after a blank is
                // ignored. The label is looked up under the current sub's name, so jumps stay
                // within the sub.
                case "GOTO":
                    string ls_NewLabel = "";
                    li_PosEqual = ls_Parms.IndexOf(" ");
                    if (li_PosEqual < 0)
                    {
                        ls_NewLabel = ls_Parms;
                    }
                    else
                    {
                        ls_NewLabel = ls_Parms.Substring(0, li_PosEqual).Trim();
                    }
                    io_SE.is_Error = cmdGOTO(io_ParentSub.is_Name + "." + ls_NewLabel);
                    break;
                // Handles ON ERROR GOTO label, ON ERROR GOTO 0, ON ERROR RESUME NEXT, and the
                // computed form ON expression GOTO label,label,...
                case "ON":
                    if ((ls_Parms + "    ").Substring(0, 6).ToUpper() == "ERROR ")
                    {
                        // From here the text is upper-cased, so the stored error label is
                        // upper-case.
                        ls_Parms = ls_Parms.ToUpper().Substring(6).Trim();
                        // The five padding blanks keep Substring(0, 5) in range for remainders
                        // shorter than five characters.
                        if ((ls_Parms + "     ").Substring(0, 5).ToUpper() == "GOTO ")
                        {
                            ls_Parms = ls_Parms.Substring(5).Trim();
                            // GOTO 0 switches error handling off for the current sub.
                            if (ls_Parms == "0")
                            {
                                io_ParentSub.is_ErrorLabel = "";
                            }
                            else
                            {
                                // The label is set on the current sub object, which inside a
                                // called sub is its per-call copy, and lasts until that sub is
                                // left, where the return paths reset it.
                                io_ParentSub.is_ErrorLabel = ls_Parms;
                            }
                            ii_PC++;
                        }
                        else if ((ls_Parms + "       ").Substring(0, 7).ToUpper() == "RESUME ")
                        {
                            ls_Parms = ls_Parms.Substring(7).Trim();
                            // For ON ERROR RESUME NEXT the remainder is "NEXT", padded to "NEXT"
                            // plus five blanks, whose first five characters match "NEXT ".
                            if ((ls_Parms + "     ").Substring(0, 5).ToUpper() == "NEXT ")
                            {
                                // Run reads "*" as resume-next and advances one line past a
                                // failing command.
                                io_ParentSub.is_ErrorLabel = "*";
                                ii_PC++;
                            }
                            else
                            {
                                io_SE.is_Error = "Unknown subcommand ON ERROR RESUME " + ls_Parms;
                            }
                        }
                        else
                        {
                            io_SE.is_Error = "Unknown subcommand ON ERROR " + ls_Parms;
                        }
                    }
                    else
                    {
                        // The last " GOTO " splits the text: the part before is evaluated to a
                        // whole number and the part after is a comma list of labels. For ON N GOTO
                        // A,B,C with N holding 2 the jump goes to B; 0, 4 or a value IntVal cannot
                        // parse continues on the next line.
                        li_PosEqual = ls_Parms.ToUpper().LastIndexOf(" GOTO ");
                        if (li_PosEqual > 0)
                        {
                            string ls_Option = ls_Parms.Substring(0, li_PosEqual).Trim();
                            int li_Option = IntVal(Expression(ls_Option, ref lb_RefreshVars));
                            ls_Parms = ls_Parms.Substring(li_PosEqual + 6).Trim();
                            string[] las_Options = ls_Parms.Split(',');
                            if (li_Option >= 1 && li_Option <= las_Options.Length)
                            {
                                ls_Option = las_Options[li_Option - 1];
                            }
                            else
                            {
                                ls_Option = "";
                            }
                            if (ls_Option != "")
                            {
                                io_SE.is_Error = cmdGOTO(io_ParentSub.is_Name + "." + ls_Option);
                            }
                            else
                            {
                                io_SE.is_Error = "";
                                ii_PC++;
                            }
                        }
                        else
                        {
                            io_SE.is_Error = "Unknown subcommand ON " + ls_Parms;
                        }
                    }
                    break;
                default:
                    // A command word ending in ':' is a label line and is simply stepped over.
                    if (ls_Cmd.Substring(ls_Cmd.Length - 1) == ":")
                    {
                        // Label
                        ii_PC++;
                    }
                    else if(ls_Parms.Substring(0,1) == "=")
                    {
                        // Assignment -> write variable
                        clsVariable o_Var = FindVar(ls_Cmd);
                        // The name was upper-cased with the command word, matching the keys AddVar
                        // stores.
                        if (o_Var == null)
                        {
                            io_SE.is_Error = "Unknown variable in assignment";
                        }
                        else
                        {
                            // The value is stored as Expression returns it, so a string literal
                            // result keeps its surrounding quotes. ii_PC moves only when
                            // evaluation succeeded; otherwise Run's error handling decides the
                            // next line.
                            ls_Parms = Expression(ls_Parms.Substring(1).Trim(), ref lb_RefreshVars);
                            o_Var.is_Value = ls_Parms;
                            if (io_SE.is_Error == "")
                            {
                                ii_PC++;
                            }
                        }
                        lb_RefreshVars = true;
                    }
                    else if(ls_Parms.Substring(0,1) == "(" && ls_Cmd.Substring(0,1) == "@")
                    {
                        // Array assignment/index

                        lb_RefreshVars = true;
                        // For example "@A(1,X+1)=5" arrives with parameters "(1,X+1)=5". '(' at 0
                        // opens depth 1 with start 1, ',' at 2 ends index "1", ')' at 6 ends
                        // "X+1", and '=' at 7, outside brackets and quotes, leaves "5" as the
                        // value and ends the scan. Commas inside inner brackets stay with their
                        // index.
                        List<string> lls_Parms = new List<string>();

                        li_Help = 0;
                        do
                        {
                            switch (ls_Parms.Substring(li_Help, 1))
                            {
                                case "\"":
                                    lb_Quote = !lb_Quote;
                                    break;
                                case "(":
                                    if (!lb_Quote)
                                    {
                                        li_Bracket++;
                                    }
                                    if (li_Bracket == 1)
                                    {
                                        li_Start = li_Help + 1;
                                    }
                                    break;
                                case ")":
                                    if (!lb_Quote)
                                    {
                                        li_Bracket--;
                                        if (li_Bracket == 0)
                                        {
                                            lls_Parms.Add(ls_Parms.Substring(li_Start, li_Help - li_Start));
                                        }
                                    }
                                    break;
                                case ",":
                                    if (!lb_Quote && li_Bracket == 1)
                                    {
                                        lls_Parms.Add(ls_Parms.Substring(li_Start, li_Help - li_Start));
                                        li_Start = li_Help + 1;
                                    }
                                    break;
                                case "=":
                                    if (li_Bracket == 0 && !lb_Quote)
                                    {
                                        ls_Parms = ls_Parms.Substring(li_Help + 1);
                                        // The rest is the value, so the scan ends here.
                                        li_Help = ls_Parms.Length;
                                    }
                                    break;
                            }
                            li_Help++;
                        } while (li_Help < ls_Parms.Length);

                        // Each index and then the value are evaluated separately, before the array
                        // is looked up.
                        li_Help = 0;
                        while (li_Help < lls_Parms.Count)
                        {
                            lls_Parms[li_Help] = Expression(lls_Parms[li_Help].Trim(), ref lb_RefreshVars);
                            li_Help++;
                        }
                        ls_Parms = Expression(ls_Parms.Trim(), ref lb_RefreshVars);
                        clsVariable o_Var = FindVar(ls_Cmd);
                        if (o_Var != null)
                        {
                            // One to eight indexes map to the WriteArray overloads; any other
                            // count matches no case and writes nothing.
                            switch (lls_Parms.Count)
                            {
                                case 1:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0]);
                                    break;
                                case 2:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1]);
                                    break;
                                case 3:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1], lls_Parms[2]);
                                    break;
                                case 4:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1], lls_Parms[2], lls_Parms[3]);
                                    break;
                                case 5:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1], lls_Parms[2], lls_Parms[3], lls_Parms[4]);
                                    break;
                                case 6:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1], lls_Parms[2], lls_Parms[3], lls_Parms[4], lls_Parms[5]);
                                    break;
                                case 7:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1], lls_Parms[2], lls_Parms[3], lls_Parms[4], lls_Parms[5], lls_Parms[6]);
                                    break;
                                case 8:
                                    o_Var.WriteArray(ls_Parms, lls_Parms[0], lls_Parms[1], lls_Parms[2], lls_Parms[3], lls_Parms[4], lls_Parms[5], lls_Parms[6], lls_Parms[7]);
                                    break;
                            }
                        }
                        else
                        {
                            io_SE.is_Error = "Unknown array variable in assignment";
                        }
                        if (io_SE.is_Error == "")
                        {
                            ii_PC++;
                        }
                    }
                    else
                    {
                        // A line matching none of the forms above is rejected.
                        io_SE.is_Error = "Invalid command line!";
                    }
                    break;
            }

            // Debug
            if (io_SE.ilv_SourceCode != null && ib_Debug)
            {
                // The highlighted row is that of the line to run next, read after the handler
                // moved ii_PC; row 0 is never selected by this test.
                o_CL = io_SE.io_ProgramCode.ilst_Code[ii_PC];
                int li_DL = o_CL.ii_DebugLine;
                if (li_DL > 0)
                {
                    io_SE.ilv_SourceCode.Items[li_DL].Selected = true;
                    io_SE.ilv_SourceCode.Items[li_DL].EnsureVisible();
                }
            }

            // Both lists are scrolled to their newest entry after every line.
            if (io_SE.ilst_Output != null && io_SE.ilst_Output.Items.Count > 0)
            {
                io_SE.ilst_Output.SelectedIndex = io_SE.ilst_Output.Items.Count - 1;
            }
            if (io_SE.ilst_ResultData != null && io_SE.ilst_ResultData.Items.Count > 0)
            {
                io_SE.ilst_ResultData.SelectedIndex = io_SE.ilst_ResultData.Items.Count - 1;
            }
            // The variable view holds one row per global, in ils_GVars order, followed by rows for
            // the locals of one sub, whose name is kept in the view's Tag.
            if (io_SE.ilv_Vars != null && ib_Debug)
            {
                if (lb_RefreshVars)
                {
                    // Global rows are matched by position and their text is used as the key into
                    // iht_GVars, so the view's first rows must stay in step with ils_GVars.
                    for (li_Help = 0; li_Help < io_SE.io_ProgramCode.ils_GVars.Count; li_Help++)
                    {
                        ListViewItem o_LVI = io_SE.ilv_Vars.Items[li_Help];
                        clsVariable o_Var = (clsVariable)io_SE.io_ProgramCode.iht_GVars[o_LVI.Text];
                        o_LVI.SubItems[1].Text = o_Var.is_InitValue;
                        o_LVI.SubItems[2].Text = o_Var.GetDebugValue();
                    }

                    // When another sub is now current, all local rows are removed from the end
                    // backwards and rebuilt from the new sub's locals.
                    if (io_SE.ilv_Vars.Tag == null || io_SE.ilv_Vars.Tag.ToString() != io_ParentSub.is_Name)
                    {
                        for (li_Help = io_SE.ilv_Vars.Items.Count - 1; li_Help >= io_SE.io_ProgramCode.ils_GVars.Count; li_Help--)
                        {
                            io_SE.ilv_Vars.Items.RemoveAt(li_Help);
                        }
                        for (li_Help = 0; li_Help < io_ParentSub.ils_LVars.Count; li_Help++)
                        {
                            clsVariable o_Var = (clsVariable)io_ParentSub.iht_LVars[io_ParentSub.ils_LVars[li_Help]];
                            ListViewItem o_LVI = io_SE.ilv_Vars.Items.Add(o_Var.is_Name);
                            o_LVI.SubItems.Add(o_Var.is_InitValue);
                            o_LVI.SubItems.Add(o_Var.GetDebugValue());
                            o_LVI.ImageKey = "Local";
                        }
                        io_SE.ilv_Vars.Tag = io_ParentSub.is_Name;
                    }
                    else
                    {
                        // Within the same sub, each local's row is found by name and updated; a
                        // local with no row yet, such as one just declared by DIM, is appended.
                        for (li_Help = 0; li_Help < io_ParentSub.ils_LVars.Count; li_Help++)
                        {
                            clsVariable o_Var = (clsVariable)io_ParentSub.iht_LVars[io_ParentSub.ils_LVars[li_Help]];
                            int li_Help2;
                            for (li_Help2 = io_SE.io_ProgramCode.ils_GVars.Count; li_Help2 < io_SE.ilv_Vars.Items.Count; li_Help2++)
                            {
                                ListViewItem o_LVI = io_SE.ilv_Vars.Items[li_Help2];
                                if (o_LVI.Text == o_Var.is_Name)
                                {
                                    o_LVI.SubItems[1].Text = o_Var.is_InitValue;
                                    o_LVI.SubItems[2].Text = o_Var.GetDebugValue();
                                    break;
                                }
                            }
                            // The inner search ran to the end without finding a row for this
                            // local.
                            if (li_Help2 >= io_SE.ilv_Vars.Items.Count)
                            {
                                ListViewItem o_LVI = io_SE.ilv_Vars.Items.Add(o_Var.is_Name);
                                o_LVI.SubItems.Add(o_Var.is_InitValue);
                                o_LVI.SubItems.Add(o_Var.GetDebugValue());
                                o_LVI.ImageKey = "Local";
                            }
                        }
                    }
                }
            }

            // Every error is kept in is_LastError for the LASTERR keyword, even when an error
            // label later handles it.
            if (io_SE.is_Error != "")
            {
                io_SE.is_LastError = io_SE.is_Error;
                // While debugging the error is always printed; otherwise only in a MAIN run with
                // no error handling, where Run is about to stop.
                if (io_SE.ib_Debugging || (io_ParentSub.is_ErrorLabel  == "" && !io_ParentSub.ib_Error2Caller && is_StartSub == "MAIN"))
                {
                    io_SE.ilst_Output.Items.Add(">>>>>>>>>> ERROR: " + io_SE.is_Error);
                    io_SE.ilst_Output.SelectedIndex = io_SE.ilst_Output.Items.Count - 1;
                }
            }
            // Lets the window process pending messages between lines so the views update while the
            // script runs.
            Application.DoEvents();

            // false tells Run to go on with the line now at ii_PC.
            return false;
        }

        /// <summary>
        /// Moves ii_PC to a label keyed "SUB.LABEL" after checking that the jump enters no FOR or
        /// DO body. The lines strictly between the current line and the target are scanned:
        /// openings and closings met in the scan direction must pair up in ls_NestingCheck ("F" for
        /// FOR, "D" for DO), while an unpaired closing line means a surrounding loop is being left
        /// and is counted in li_Left. On failure ii_PC is unchanged and an error text is returned.
        /// </summary>
        internal string cmdGOTO(string ps_GotoLabel)
        {
            int li_GotoLine;
            string ls_NestingCheck;
            string ls_Cmd;
            // Loops that the jump leaves
            int li_Left = 0;

            string ls_GotoLabel = ps_GotoLabel.ToUpper();
            if (io_SE.io_ProgramCode.iht_Labels.ContainsKey(ls_GotoLabel))
            {
                li_GotoLine = (int)io_SE.io_ProgramCode.iht_Labels[ls_GotoLabel];
                ls_NestingCheck = "";
                // A target after the current line is scanned forwards; a target at or before it is
                // scanned backwards, where NEXT and LOOP open a pair and FOR and DO close it.
                if (ii_PC < li_GotoLine)
                {
                    // Go forward
                    for (int ii = ii_PC + 1; ii < li_GotoLine; ii++)
                    {
                        // Forward example: between the two lines lie FOR, NEXT and NEXT. The first
                        // pair cancels, the last NEXT is unpaired, so li_Left becomes 1 and one
                        // loop record is popped.
                        ls_Cmd = ReadCmd(ii);
                        switch (ls_Cmd)
                        {
                            case "FOR":
                                ls_NestingCheck += "F";
                                break;
                            case "NEXT":
                                if (ls_NestingCheck != "")
                                {
                                    if (ls_NestingCheck.Substring(ls_NestingCheck.Length - 1) == "F")
                                    {
                                        ls_NestingCheck = ls_NestingCheck.Substring(0, ls_NestingCheck.Length - 1);
                                    }
                                    else
                                    {
                                        return "GOTO hierarchy error (NEXT)";
                                    }
                                }
                                else
                                {
                                    li_Left++;
                                }
                                break;
                            case "DO":
                                ls_NestingCheck += "D";
                                break;
                            case "LOOP":
                                if (ls_NestingCheck != "")
                                {
                                    if (ls_NestingCheck.Substring(ls_NestingCheck.Length - 1) == "D")
                                    {
                                        ls_NestingCheck = ls_NestingCheck.Substring(0, ls_NestingCheck.Length - 1);
                                    }
                                    else
                                    {
                                        return "GOTO hierarchy error (LOOP)";
                                    }
                                }
                                else
                                {
                                    li_Left++;
                                }
                                break;
                            default: break;
                        }
                    }
                }
                else
                {
                    // Go backward
                    for (int ii = ii_PC - 1 ; ii > li_GotoLine; ii--)
                    {
                        ls_Cmd = ReadCmd(ii);
                        switch (ls_Cmd)
                        {
                            case "FOR":
                                if (ls_NestingCheck != "")
                                {
                                    if (ls_NestingCheck.Substring(ls_NestingCheck.Length - 1) == "F")
                                    {
                                        ls_NestingCheck = ls_NestingCheck.Substring(0, ls_NestingCheck.Length - 1);
                                    }
                                    else
                                    {
                                        return "GOTO hierarchy error (NEXT)";
                                    }
                                }
                                else
                                {
                                    li_Left++;
                                }
                                break;
                            case "NEXT":
                                ls_NestingCheck += "F";
                                break;
                            case "DO":
                                if (ls_NestingCheck != "")
                                {
                                    if (ls_NestingCheck.Substring(ls_NestingCheck.Length - 1) == "D")
                                    {
                                        ls_NestingCheck = ls_NestingCheck.Substring(0, ls_NestingCheck.Length - 1);
                                    }
                                    else
                                    {
                                        return "GOTO hierarchy error (LOOP)";
                                    }
                                }
                                else
                                {
                                    li_Left++;
                                }
                                break;
                            case "LOOP":
                                ls_NestingCheck += "D";
                                break;

                            default: break;
                        }
                    }
                }
                // A leftover entry means an opening line was passed without its closing one, so
                // the target lies inside that loop, as in a forward jump over a single FOR to a
                // label before its NEXT.
                if (ls_NestingCheck != "")
                {
                    return "GOTO hierarchy error (GOTO to FOR/DO loop)";
                }
                // The records of the loops left come off the stack, so that an outer NEXT or
                // LOOP finds its own.
                for (; li_Left > 0 && io_Stack.Count > 0 && io_Stack.Peek().sType != "S"; li_Left--)
                {
                    // Popping stops at a call record, so a jump never removes records belonging to
                    // the caller.
                    io_Stack.Pop();
                }
                ii_PC = li_GotoLine;
            }
            else
            {
                return "Goto label '" + ps_GotoLabel + "' not found.";
            }

            return "";
        }

        /// <summary>
        /// Gives the upper-cased command word of any line, split exactly as RunCmd splits it, so
        /// "next i" yields NEXT and "X=1" yields X.
        /// </summary>
        private string ReadCmd(int pi_PC)
        {
            clsCodeLine o_CL = io_SE.io_ProgramCode.ilst_Code[pi_PC];

            int li_PosEqual = (o_CL.is_CodeData + "  =").IndexOf("=");
            int li_PosBlank = (o_CL.is_CodeData + " ").IndexOf(" ");
            int li_PosBr =    (o_CL.is_CodeData + " (").IndexOf("(");

            if (li_PosBlank < li_PosEqual)
            {
                li_PosEqual = li_PosBlank;
            }
            if (li_PosBr < li_PosEqual)
            {
                li_PosEqual = li_PosBr;
            }

            return o_CL.is_CodeData.Substring(0, li_PosEqual).Trim().ToUpper();
        }

        #region Command handlers

        /// <summary>
        /// "DIM X = 5" arrives as "X = 5": the text after the first '=' is evaluated as the initial
        /// value and the part before is the name; without '=' the empty expression gives an empty
        /// value. The variable goes to the current sub's locals, or to the globals when that sub's
        /// name is empty, and ii_PC moves on even when AddVar reports a duplicate.
        /// </summary>
        private string cmdDIM(string ps_Dim, ref bool lb_RefreshVars)
        {
            string ls_Set = "";
            int li_PosEqual = ps_Dim.IndexOf("=");

            if (li_PosEqual >= 0)
            {
                ls_Set = ps_Dim.Substring(li_PosEqual + 1).Trim();
                ps_Dim = ps_Dim.Substring(0, li_PosEqual).Trim();
            }
            AddVar(io_ParentSub.is_Name, ps_Dim, Expression(ls_Set, ref lb_RefreshVars), ref lb_RefreshVars);

            ii_PC++;

            return io_SE.is_Error;
        }

        /// <summary>
        /// Handles CALL name(args), CALL name and dotted names. For a script sub, a call record
        /// holding the CALL line and the caller's sub object is pushed, a fresh copy of the sub
        /// becomes io_ParentSub and ii_PC jumps to its start, so the return paths can restore the
        /// caller. A dotted name goes to ExternalFunc with the evaluated arguments, and the line
        /// advances on success.
        /// </summary>
        private string cmdCALL(string ps_Call, ref bool lb_RefreshVars)
        {
            List<string> lls_Parms = new List<string>();
            string ls_Help, ls_Help2;

            ls_Help = ps_Call;
            // The sub name is taken from this upper-cased copy, while the arguments are cut from
            // the original text so string literals keep their case.
            ls_Help = ls_Help.ToUpper();
            int li_PosBr = ls_Help.IndexOf("(");
            if (li_PosBr >= 0)
            {
                // The arguments lie between the first '(' and the last ')', so brackets inside
                // arguments stay with them.
                int li_PosEnd = ls_Help.LastIndexOf(")");
                if (li_PosEnd < li_PosBr)
                {
                    return "Syntax error in CALL statement";
                }
                ps_Call = ps_Call.Substring(li_PosBr + 1, li_PosEnd - li_PosBr - 1).Trim();
                li_PosEnd = 0;
                bool lb_Quote = false;
                int li_Bracket = 0;
                // Splits at commas outside quotes and brackets and evaluates each piece at once:
                // for 1, (2,3), "a,b" the pieces are 1, (2,3) and "a,b". The piece after the last
                // comma is handled after the loop.
                for (int li_Index = 0; li_Index < ps_Call.Length; li_Index++)
                {
                    switch (ps_Call.Substring(li_Index, 1))
                    {
                        case "\"":
                            lb_Quote = !lb_Quote;
                            break;
                        case "(":
                            if (!lb_Quote)
                            {
                                li_Bracket++;
                            }
                            break;
                        case ")":
                            if (!lb_Quote)
                            {
                                li_Bracket--;
                            }
                            // The depth check rejects a ')' with no matching '(' inside the
                            // argument text.
                            if (li_Bracket < 0)
                            {
                                return "Error in parameter list: Closing bracket";
                            }
                            break;
                        case ",":
                            if (!lb_Quote && li_Bracket == 0)
                            {
                                ls_Help2 = Expression(ps_Call.Substring(li_PosEnd, li_Index - li_PosEnd).Trim(), ref lb_RefreshVars);
                                if (io_SE.is_Error != "")
                                {
                                    return "Error in parameter list: " + io_SE.is_Error;
                                }
                                lls_Parms.Add(ls_Help2.Trim());
                                li_PosEnd = li_Index + 1;
                            }
                            break;
                    }
                }
                if (li_PosEnd < ps_Call.Length)
                {
                    ls_Help2 = Expression(ps_Call.Substring(li_PosEnd), ref lb_RefreshVars);
                    if (io_SE.is_Error != "")
                    {
                        return "Error in parameter list: " + io_SE.is_Error;
                    }
                    lls_Parms.Add(ls_Help2);
                }
                
                ls_Help = ls_Help.Substring(0, li_PosBr).Trim();
                if (ls_Help.IndexOf(".") < 0)
                {
                    // The call record is pushed before the sub is looked up, and taken off again
                    // when "Unknown subroutine" is returned.
                    clsStackRecord o_SR = new clsStackRecord(io_ParentSub.is_Name, "S", ii_PC, "", 0, io_ParentSub);
                    // The record stores the CALL line and the caller's current sub object, which
                    // END SUB, EXIT SUB and error unwinding restore.
                    io_Stack.Push(o_SR);
                    if (io_SE.io_ProgramCode.iht_Subs.ContainsKey(ls_Help))
                    {
                        bool lb_Store = false;
                        // A caller with its own error label, or one that passes errors up, makes
                        // the callee pass its errors up too, so Run's unwinding can reach that
                        // caller.
                        if (io_ParentSub.is_ErrorLabel != "" || io_ParentSub.ib_Error2Caller)
                        {
                            lb_Store = true;
                        }
                        // Each call runs on its own copy of the sub, so a recursive call gets
                        // locals of its own.
                        io_ParentSub = new clsRunSub(ls_Help, ib_Debug, io_SE, true, (clsSubDefs)io_SE.io_ProgramCode.iht_Subs[ls_Help]).io_ParentSub;
                        // The copy starts with no error label and no passing upward, whatever the
                        // stored definition holds.
                        io_ParentSub.is_ErrorLabel = "";
                        io_ParentSub.ib_Error2Caller = false;
                        if (lb_Store)
                        {
                            io_ParentSub.ib_Error2Caller = true;
                        }
                    }
                    else
                    {
                        io_Stack.Pop();
                        return "Unknown subroutine: " + ls_Help;
                    }

                    // The next RunCmd runs the sub's start line.
                    ii_PC = io_ParentSub.ii_Line;
                    // Parameters become locals by position: a missing argument gives an empty
                    // value and extra arguments are dropped. For SUB F(A, B) called as CALL F(7),
                    // A holds 7 and B is empty.
                    for (int ii = 0; ii < io_ParentSub.ils_Parms.Count; ii++)
                    {
                        string ls_PV = "";
                        if (ii <= lls_Parms.Count - 1)
                        {
                            ls_PV = lls_Parms[ii];
                        }
                        // ii_Line - 1 is passed as the line index recorded for each parameter.
                        clsVariable o_Var = new clsVariable(io_ParentSub.ils_Parms[ii], ls_PV, io_ParentSub.is_Name, io_ParentSub.ii_Line - 1);
                        io_ParentSub.ils_LVars.Add(io_ParentSub.ils_Parms[ii]);
                        io_ParentSub.iht_LVars.Add(io_ParentSub.ils_Parms[ii], o_Var);
                    }
                }
                else
                {
                    // The argument list and the error text are passed by reference, so the
                    // external function can hand results back through both.
                    io_SE.io_ProgramCode.ExternalFunc(ls_Help, ref lls_Parms, ref io_SE.is_Error);
                    if (io_SE.is_Error == "")
                    {
                        ii_PC++;
                    }
                }
            }
            else if (ls_Help.IndexOf(".") < 0)
            {
                // Without brackets no arguments are passed and no parameter locals are created;
                // the sub name is also passed as the record's fourth argument.
                clsStackRecord o_SR = new clsStackRecord(io_ParentSub.is_Name, "S", ii_PC, ls_Help, 0, io_ParentSub);
                io_Stack.Push(o_SR);
                if (io_SE.io_ProgramCode.iht_Subs.ContainsKey(ls_Help))
                {
                    bool lb_Store = false;
                    if (io_ParentSub.is_ErrorLabel != "" || io_ParentSub.ib_Error2Caller)
                    {
                        lb_Store = true;
                    }
                    io_ParentSub = new clsRunSub(ls_Help, ib_Debug, io_SE, true, (clsSubDefs)io_SE.io_ProgramCode.iht_Subs[ls_Help]).io_ParentSub;
                    io_ParentSub.is_ErrorLabel = "";
                    io_ParentSub.ib_Error2Caller = false;
                    if (lb_Store)
                    {
                        io_ParentSub.ib_Error2Caller = true;
                    }
                }
                else
                {
                    io_Stack.Pop();
                    return "Unknown subroutine: " + ls_Help;
                }
                ii_PC = io_ParentSub.ii_Line;
            }
            else
            {
                io_SE.io_ProgramCode.ExternalFunc(ls_Help, ref lls_Parms, ref io_SE.is_Error);
                if (io_SE.is_Error == "")
                {
                    ii_PC++;
                }
            }

            return io_SE.is_Error;
        }

        /// <summary>
        /// Evaluates the condition before the last " THEN"; "0", "", "\"0\"" and "\"\"" count as
        /// false and anything else as true. A true condition enters the next line. A false one
        /// skips lines more than one level below the IF, treats a line exactly one level below as a
        /// branch header, and either tests it as ELSEIF or, for any other header, enters the line
        /// after it; a line at the IF's level or less is the closing line and is stopped on.
        /// </summary>
        private string cmdIF(string ps_If, ref bool lb_RefreshVars)
        {
            // li_Level holds the IF line's index, not a level; that line's ii_Level is the
            // reference for every comparison.
            int li_Level = ii_PC;

            do
            {
                int li_Then = ps_If.ToUpper().LastIndexOf(" THEN");
                if (li_Then < 0)
                {
                    return "Syntax error in IF statement: THEN missing";
                }
                string ls_Cond = Expression(ps_If.Substring(0, li_Then), ref lb_RefreshVars);
                if (io_SE.is_Error == "")
                {
                    if (ls_Cond == "0" || ls_Cond == "\"0\"" || ls_Cond == "" || ls_Cond == "\"\"")
                    {
                        ii_PC++;
                        // With IF at level 1, ELSE at 2 and branch bodies at 3, a false condition
                        // skips the level 3 lines, stops on ELSE and enters the line after it;
                        // with no ELSE it stops on END IF at level 1, which then just moves on.
                        while (io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level > io_SE.io_ProgramCode.ilst_Code[li_Level].ii_Level + 1)
                        {
                            ii_PC++;
                        }
                        if (io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level > io_SE.io_ProgramCode.ilst_Code[li_Level].ii_Level)
                        {
                            ps_If = io_SE.io_ProgramCode.ilst_Code[ii_PC].is_CodeData.ToUpper().Trim();
                            if (ps_If.Length >= 7 && ps_If.Substring(0, 7) == "ELSEIF ")
                            {
                                // The ELSEIF condition is taken from the upper-cased line and
                                // tested on the next pass of the loop.
                                ps_If = ps_If.Trim().Substring(7).Trim();
                            }
                            else
                            {
                                // Any other header at that level, such as ELSE, opens its branch
                                // on the following line.
                                ii_PC++;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        ii_PC++;
                        break;
                    }
                }
                else
                {
                    // An evaluation error leaves ii_PC on the line whose condition failed.
                    break;
                }
            } while (true);

            return io_SE.is_Error;
        }

        /// <summary>
        /// Reached only when a taken branch ran into the next ELSEIF or ELSE, so every line at this
        /// header's level or deeper is skipped, landing on the closing line of the block.
        /// </summary>
        private string cmdELSE(string ps_Else)
        {
            int li_Ptr = ii_PC + 1;
            while (io_SE.io_ProgramCode.ilst_Code[li_Ptr].ii_Level >= io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level)
            {
                li_Ptr++;
            }
            ii_PC = li_Ptr;

            return io_SE.is_Error;
        }

        private string cmdFOR(string ps_For, ref bool lb_RefreshVars)
        {
            string ls_For = ps_For.ToUpper();
            int li_Pos = ps_For.IndexOf("=");

            if (li_Pos < 0)
            {
                return "Syntax error in FOR statement: No index variable";
            }
            else
            {
                string ls_Var = ls_For.Substring(0, li_Pos).Trim();
                ps_For = ps_For.Substring(li_Pos + 1).Trim();
                ls_For = ps_For.ToUpper();
                clsVariable o_Cnt = FindVar(ls_Var);
                if (o_Cnt == null)
                {
                    return "Syntax error in FOR statement: Index variable unknown";
                }
                // " TO " and " STEP " must stand between blanks, so "1 TO 10" is split but "1TO10"
                // is not.
                li_Pos = ls_For.IndexOf(" TO ");
                if (li_Pos < 0)
                {
                    return "Syntax error in FOR statement: TO missing";
                }
                else
                {
                    string ls_Start = Expression(ls_For.Substring(0, li_Pos).Trim(), ref lb_RefreshVars);
                    if (ls_Start.Length > 1 && ls_Start.Substring(0, 1) == "\"" && ls_Start.Substring(ls_Start.Length -1, 1) == "\"")
                    {
                        ls_Start = ls_Start.Substring(1, ls_Start.Length - 2);
                    }
                    if (!io_SE.io_ProgramCode.IsNumeric(ls_Start))
                    {
                        return "Syntax error in FOR statement: Start value not numeric";
                    }
                    o_Cnt.is_Value = ls_Start;
                    ls_For = ls_For.Substring(li_Pos + 4).Trim();
                    clsStackRecord o_SR = new clsStackRecord("", "f", ii_PC, ls_Var, 0, io_ParentSub);
                    li_Pos = ls_For.IndexOf(" STEP ");
                    if (li_Pos < 0)
                    {
                        o_SR.dStep = 1;
                        ls_Start = Expression(ls_For, ref lb_RefreshVars);
                        if (ls_Start.Length > 1 && ls_Start.Substring(0, 1) == "\"" && ls_Start.Substring(ls_Start.Length - 1, 1) == "\"")
                        {
                            ls_Start = ls_Start.Substring(1, ls_Start.Length - 2);
                        }
                        if (!io_SE.io_ProgramCode.IsNumeric(ls_Start))
                        {
                            return "Syntax error in FOR statement: End value not numeric";
                        }
                        o_SR.sParent = ls_Start;
                    }
                    else
                    {
                        ls_Start = Expression(ls_For.Substring(0, li_Pos).Trim(), ref lb_RefreshVars);
                        if (ls_Start.Length > 1 && ls_Start.Substring(0, 1) == "\"" && ls_Start.Substring(ls_Start.Length - 1, 1) == "\"")
                        {
                            ls_Start = ls_Start.Substring(1, ls_Start.Length - 2);
                        }
                        if (!io_SE.io_ProgramCode.IsNumeric(ls_Start))
                        {
                            return "Syntax error in FOR statement: End value not numeric";
                        }
                        o_SR.sParent = ls_Start;
                        ls_For = ls_For.Substring(li_Pos + 6).Trim();
                        ls_Start = Expression(ls_For, ref lb_RefreshVars);
                        if (ls_Start.Length > 1 && ls_Start.Substring(0, 1) == "\"" && ls_Start.Substring(ls_Start.Length - 1, 1) == "\"")
                        {
                            ls_Start = ls_Start.Substring(1, ls_Start.Length - 2);
                        }
                        if (!io_SE.io_ProgramCode.IsNumeric(ls_Start))
                        {
                            return "Syntax error in FOR statement: Step value not numeric";
                        }
                        // Numbers are parsed with the invariant culture, matching the '.' decimal
                        // form cmdNEXT writes back to the counter.
                        o_SR.dStep = double.Parse(ls_Start, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        if (o_SR.dStep == 0)
                        {
                            return "Syntax error in FOR statement: Step value is 0";
                        }
                    }
                    // For a positive step the loop is skipped when the end is below the start, for
                    // a negative one when it is above: FOR I = 5 TO 1 skips the body, FOR I = 5 TO
                    // 1 STEP -1 runs it.
                    if ((o_SR.dStep > 0 && double.Parse(o_SR.sParent,
                                System.Globalization.CultureInfo.InvariantCulture.NumberFormat) < double.Parse(o_Cnt.is_Value,
                                System.Globalization.CultureInfo.InvariantCulture.NumberFormat)) ||
                        (o_SR.dStep < 0 && double.Parse(o_SR.sParent,
                                System.Globalization.CultureInfo.InvariantCulture.NumberFormat) > double.Parse(o_Cnt.is_Value,
                                System.Globalization.CultureInfo.InvariantCulture.NumberFormat)))
                    {
                        //Skip
                        li_Pos = ii_PC + 1;
                        // The NEXT is taken to be the first later line at the FOR's level, and
                        // execution continues after it.
                        for (; li_Pos < io_SE.io_ProgramCode.ilst_Code.Count; li_Pos++)
                        {
                            if (io_SE.io_ProgramCode.ilst_Code[li_Pos].ii_Level == io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level)
                            {
                                break;
                            }
                        }
                        ii_PC = li_Pos + 1;
                    }
                    else
                    {
                        io_Stack.Push(o_SR);
                        ii_PC++;
                    }
                }
            }

            return io_SE.is_Error;
        }

        /// <summary>
        /// Pops records until one of the requested type, dropping records of inner loops, then
        /// continues after the first later line at that loop's level. With FOR at index 10 and its
        /// NEXT at index 20, both at level 1, ii_PC becomes 21.
        /// </summary>
        private string cmdEXITFORDO(string ps_ExitType)
        {
            if (io_Stack.Count == 0)
            {
                io_SE.is_Error = "Logical error: EXIT outside FOR/NEXT or DO/LOOP";
            }
            clsStackRecord o_SR = null;
            do
            {
                o_SR = io_Stack.Pop();
            } while (o_SR.sType != ps_ExitType);
            ii_PC = o_SR.iLine;
            for (int ii = ii_PC + 1; ii < io_SE.io_ProgramCode.ilst_Code.Count; ii++)
            {
                if (io_SE.io_ProgramCode.ilst_Code[ii].ii_Level == io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level)
                {
                    ii_PC = ii + 1;
                    return io_SE.is_Error;
                }
            }

            return "Logical error: EXIT FOR without FOR ... NEXT";
        }

        /// <summary>
        /// Requires the top record to be a FOR record, so a DO still open inside the FOR is a
        /// hierarchy error. The counter is increased by the step and written back in invariant
        /// format, and a named NEXT must name the same counter. While the counter has not passed
        /// the end, ii_PC is set to the FOR line and then advanced, so the body restarts without
        /// the FOR line running again.
        /// </summary>
        private string cmdNEXT(string ps_Next)
        {
            if(io_Stack.Count == 0)
            {
                return "Logical error: NEXT without FOR";
            }
            else
            {
                clsStackRecord o_SR = io_Stack.Peek();
                if (o_SR.sType != "f")
                {
                    return "Logical error: NEXT hierarchy error";
                }
                else
                {
                    clsVariable o_Var = FindVar(o_SR.sProc);
                    double lf_Help = double.Parse(o_Var.is_Value,
                            System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + o_SR.dStep;
                    o_Var.is_Value = lf_Help.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    if (ps_Next != "")
                    {
                        clsVariable o_CntNext = FindVar(ps_Next.ToUpper());
                        if (o_Var.is_Name != o_CntNext.is_Name)
                        {
                            return "NEXT variable '" + o_CntNext.is_Name.ToUpper() + "' is not equal to actual FOR variable '" + o_Var.is_Name + "'";
                        }
                    }
                    if (o_SR.dStep > 0)
                    {
                        if (double.Parse(o_SR.sParent,
                                System.Globalization.CultureInfo.InvariantCulture.NumberFormat) >= lf_Help)
                        {
                            ii_PC = o_SR.iLine;
                        }
                        else
                        {
                            o_SR = io_Stack.Pop();
                        }
                    }
                    else
                    {
                        if (double.Parse(o_SR.sParent,
                                System.Globalization.CultureInfo.InvariantCulture.NumberFormat) <= lf_Help)
                        {
                            ii_PC = o_SR.iLine;
                        }
                        else
                        {
                            o_SR = io_Stack.Pop();
                        }
                    }
                    ii_PC++;
                }
            }

            return io_SE.is_Error;
        }

        /// <summary>
        /// Pushes a record "d" holding the DO line when the loop is entered. DO WHILE c enters when
        /// c is true, DO UNTIL c when c is false, and a bare DO always enters; otherwise cmdEXITDO
        /// jumps past the loop without a record. Because cmdLOOP sends control back to this line,
        /// the DO condition is tested on every pass.
        /// </summary>
        private string cmdDO(string ps_Do, ref bool lb_RefreshVars)
        {
            clsStackRecord o_SR = new clsStackRecord("", "d", ii_PC, "", 0, io_ParentSub);
            string ls_Help = ps_Do.ToUpper();
            // A parameter text of six or more characters is taken as a condition form, so "WHILE
            // X" splits into keyword and expression at index 6.
            if (ls_Help.Length > 5)
            {
                string ls_Expression = ps_Do.Substring(6).Trim();
                if (ls_Help.Substring(0, 6) == "WHILE ")
                {
                    ls_Help = Expression(ls_Expression, ref lb_RefreshVars);
                    if (io_SE.is_Error == "")
                    {
                        if (ls_Help == "0"  || ls_Help == "\"0\"" || ls_Help == "\"\"" || ls_Help == "")
                        {
                            return cmdEXITDO(ii_PC);
                        }
                        else
                        {
                            ii_PC++;
                            io_Stack.Push(o_SR);
                        }
                    }
                    else
                    {
                        return "Syntax error: Error in conditional expression";
                    }
                }
                else if(ls_Help.Substring(0, 6) == "UNTIL ")
                {
                    ls_Help = Expression(ls_Expression, ref lb_RefreshVars);
                    if (io_SE.is_Error == "")
                    {
                        if (ls_Help != "0" && ls_Help != "\"0\"" && ls_Help != "\"\"" && ls_Help != "")
                        {
                            return cmdEXITDO(ii_PC);
                        }
                        else
                        {
                            ii_PC++;
                            io_Stack.Push(o_SR);
                        }
                    }
                    else
                    {
                        return "Syntax error: Error in conditional expression";
                    }
                }
                else
                {
                    return "Syntax error in DO condition (WHILE or UNTIL missing)";
                }
            }
            else
            {
                ii_PC++;
                io_Stack.Push(o_SR);
           }

            return io_SE.is_Error;
        }

        /// <summary>
        /// Pops the top record, which must be a DO record. A bare LOOP returns to the DO line; LOOP
        /// WHILE c returns when c is true and LOOP UNTIL c when it is false, else execution goes on
        /// after LOOP. Returning to the DO line re-runs cmdDO, which pushes a new record and tests
        /// its own condition.
        /// </summary>
        private string cmdLOOP(string ps_Loop, ref bool lb_RefreshVars)
        {
            if (io_Stack.Count == 0)
            {
                return "Logical error: LOOP without DO";
            }
            else
            {
                clsStackRecord o_SR = io_Stack.Pop();
                if (o_SR.sType != "d")
                {
                    return "Logical error: LOOP hierarchy error";
                }
                if (ps_Loop == "")
                {
                    ii_PC = o_SR.iLine;
                }
                else
                {
                    string ls_Help = ps_Loop.ToUpper();
                    if (ls_Help.Length > 5)
                    {
                        string ls_Expression = ps_Loop.Substring(6).Trim();
                        if (ls_Help.Substring(0, 6) == "WHILE ")
                        {
                            ls_Help = Expression(ls_Expression, ref lb_RefreshVars);
                            if (io_SE.is_Error == "")
                            {
                                if (ls_Help != "0" && ls_Help != "\"0\"" && ls_Help != "\"\"" && ls_Help != "")
                                {
                                    // For DO / X = X + 1 / LOOP WHILE X < 3 with X starting at 0,
                                    // the body runs three times: after the third pass X is 3, the
                                    // condition is false and ii_PC moves past LOOP.
                                    ii_PC = o_SR.iLine;
                                }
                                else
                                {
                                    ii_PC++;
                                }
                            }
                            else
                            {
                                return "Syntax error: Error in conditional expression";
                            }
                        }
                        else if (ls_Help.Substring(0, 6) == "UNTIL ")
                        {
                            ls_Help = Expression(ls_Expression, ref lb_RefreshVars);
                            if (io_SE.is_Error == "")
                            {
                                if (ls_Help == "0" || ls_Help == "\"0\"" || ls_Help == "\"\"" || ls_Help == "")
                                {
                                    ii_PC = o_SR.iLine;
                                }
                                else
                                {
                                    ii_PC++;
                                }
                            }
                            else
                            {
                                return "Syntax error: Error in conditional expression";
                            }
                        }
                        else
                        {
                            return "Syntax error in LOOP condition (WHILE or UNTIL missing)";
                        }
                    }
                }
            }

            return io_SE.is_Error;
        }

        /// <summary>
        /// The closing LOOP is the first later line at the DO's level, and execution continues
        /// after it; when no such line exists the DO is reported as lacking its LOOP.
        /// </summary>
        private string cmdEXITDO(int pi_PC_Do)
        {
            for (int ii = pi_PC_Do + 1; ii < io_SE.io_ProgramCode.ilst_Code.Count; ii++)
            {
                if (io_SE.io_ProgramCode.ilst_Code[ii].ii_Level == io_SE.io_ProgramCode.ilst_Code[pi_PC_Do].ii_Level)
                {
                    ii_PC = ii + 1;
                    return io_SE.is_Error;
                }
            }

            return "Logical error: DO without LOOP";
        }

        /// <summary>
        /// "SELECT CASE X" evaluates X and compares it as text, quotes stripped, with each CASE
        /// header one level below the SELECT. The first header whose value matches, or CASE ELSE,
        /// opens its branch on the next line. If none matches, the scan stops on the first line at
        /// the SELECT's level or less, the closing line, which then runs.
        /// </summary>
        private string cmdSELECT(string ps_Select, ref bool lb_RefreshVars)
        {
            int li_Level;
            string ls_Select;

            // The parameter must start with CASE and be at least six characters long, so that a
            // value expression follows.
            if (ps_Select == "" || ps_Select.Length < 6 || ps_Select.Substring(0, 4).ToUpper() != "CASE")
            {
                return "Syntax error in SELECT CASE statement";
            }
            ps_Select = ps_Select.Substring(4).Trim();
            string ls_Compare = Expression(ps_Select, ref lb_RefreshVars);
            if (io_SE.is_Error != "")
            {
                return "Error in SELECT CASE expression: " + io_SE.is_Error;
            }
            if (ls_Compare.Length > 1 && ls_Compare.Substring(0, 1) == "\"" && ls_Compare.Substring(ls_Compare.Length - 1, 1) == "\"")
            {
                ls_Compare = ls_Compare.Substring(1, ls_Compare.Length - 2);
            }
            li_Level = io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level;
            ii_PC++;
            do
            {
                ls_Select = io_SE.io_ProgramCode.ilst_Code[ii_PC].is_CodeData;
                // Lines more than one level deeper are branch bodies and are passed over without
                // testing.
                if (io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level == li_Level + 1)
                {
                    if (ls_Select.Length > 4 && ls_Select.Substring(0, 5).ToUpper() == "CASE ")
                    {
                        ls_Select = ls_Select.Substring(4).Trim();
                        if (ls_Select.ToUpper() == "ELSE")
                        {
                            ii_PC++;
                            return io_SE.is_Error;
                        }
                        else
                        {
                            ls_Select = Expression(ls_Select, ref lb_RefreshVars);
                            if (io_SE.is_Error != "")
                            {
                                return "Error in CASE expression: " + io_SE.is_Error;
                            }
                            if (ls_Select.Length > 1 && ls_Select.Substring(0, 1) == "\"" && ls_Select.Substring(ls_Select.Length - 1, 1) == "\"")
                            {
                                ls_Select = ls_Select.Substring(1, ls_Select.Length - 2);
                            }
                            // The comparison is plain text equality: a value "A" matches CASE "A"
                            // once both lose their quotes, while 1 and 1.0 do not match.
                            if (ls_Select == ls_Compare)
                            {
                                ii_PC++;
                                return io_SE.is_Error;
                            }
                        }
                    }
                }

                ii_PC++;
            } while (io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level > li_Level);

            return io_SE.is_Error;
        }

        /// <summary>
        /// Reached when a matched branch runs into the next CASE header, so the remaining branches
        /// are skipped up to the closing line, as in cmdELSE.
        /// </summary>
        private string cmdCASE(string ps_Case)
        {
            int li_Ptr = ii_PC + 1;
            while (io_SE.io_ProgramCode.ilst_Code[li_Ptr].ii_Level >= io_SE.io_ProgramCode.ilst_Code[ii_PC].ii_Level)
            {
                li_Ptr++;
            }
            ii_PC = li_Ptr;

            return io_SE.is_Error;
        }

        /// <summary>
        /// Builds one output line from the parameter text: blanks outside quotes are dropped, the
        /// text is cut at ',' and ';' outside quotes, and each piece is evaluated with its quotes
        /// stripped. ';' joins pieces directly, while ',' first pads the line to the next multiple
        /// of 8 characters. The line goes to the output list, or with pb_PrintToResultData to
        /// ils_ResultData and, when present, the result list.
        /// </summary>
        private string cmdPRINT(string ps_Data, bool pb_PrintToResultData, ref bool lb_RefreshVars)
        {
            StringBuilder lsb_Parms = new StringBuilder("");
            string ls_Print = "";
            string ls_Parms = "";

            bool lb_Quote = false;
            int li_Bracket = 0;
            for (int ii = 0; ii < ps_Data.Length; ii++)
            {
                switch (ps_Data.Substring(ii, 1))
                {
                    case "\"":
                        lb_Quote = !lb_Quote;
                        lsb_Parms.Append(ps_Data.Substring(ii, 1));
                        break;
                    case "(":
                        if (!lb_Quote)
                        {
                            li_Bracket++;
                        }
                        lsb_Parms.Append(ps_Data.Substring(ii, 1));
                        break;
                    case ")":
                        if (!lb_Quote)
                        {
                            li_Bracket--;
                        }
                        if (li_Bracket < 0)
                        {
                            return "Bracket error in PRINT";
                        }
                        lsb_Parms.Append(ps_Data.Substring(ii, 1));
                        break;
                    case " ":
                        if (lb_Quote)
                        {
                            lsb_Parms.Append(" ");
                        }
                        break;
                    case ",":
                        // Commas inside brackets belong to function arguments and stay in the
                        // piece.
                        if (lb_Quote || li_Bracket > 0)
                        {
                            lsb_Parms.Append(ps_Data.Substring(ii, 1));
                        }
                        else
                        {
                            ls_Parms = Expression(lsb_Parms.ToString(), ref lb_RefreshVars);
                            if (ls_Parms.Length > 1 && ls_Parms.Substring(0, 1) == "\"" && ls_Parms.Substring(ls_Parms.Length - 1, 1) == "\"")
                            {
                                ls_Parms = ls_Parms.Substring(1, ls_Parms.Length - 2);
                            }
                            ls_Print += ls_Parms;
                            lsb_Parms.Clear();
                            // For PRINT "AB", "C"; "D" the comma pads "AB" to 8 characters, then C
                            // and D follow, giving "AB      CD"; a line whose length is already a
                            // multiple of 8 gets no padding.
                            while (ls_Print.Length % 8 != 0)
                            {
                                ls_Print += " ";
                            }
                        }
                        break;
                    case ";":
                        if (lb_Quote)
                        {
                            lsb_Parms.Append(ps_Data.Substring(ii, 1));
                        }
                        else
                        {
                            ls_Parms = Expression(lsb_Parms.ToString(), ref lb_RefreshVars);
                            if (ls_Parms.Length > 1 && ls_Parms.Substring(0, 1) == "\"" && ls_Parms.Substring(ls_Parms.Length - 1, 1) == "\"")
                            {
                                ls_Parms = ls_Parms.Substring(1, ls_Parms.Length - 2);
                            }
                            ls_Print += ls_Parms;
                            lsb_Parms.Clear();
                        }
                        break;
                    default:
                        lsb_Parms.Append(ps_Data.Substring(ii, 1));
                        break;
                }
            }
            if (lsb_Parms.ToString() != "")
            {
                ls_Parms = Expression(lsb_Parms.ToString(), ref lb_RefreshVars);
                if (ls_Parms.Length > 1 && ls_Parms.Substring(0, 1) == "\"" && ls_Parms.Substring(ls_Parms.Length - 1, 1) == "\"")
                {
                    ls_Parms = ls_Parms.Substring(1, ls_Parms.Length - 2);
                }
                ls_Print += ls_Parms;
            }
            if (!pb_PrintToResultData)
            {
                io_SE.ilst_Output.Items.Add(ls_Print);
                io_SE.ilst_Output.SelectedIndex = io_SE.ilst_Output.Items.Count - 1;
            }
            else
            {
                io_SE.ils_ResultData.Add(ls_Print);
                if (io_SE.ilst_ResultData != null)
                {
                    io_SE.ilst_ResultData.Items.Add(ls_Print);
                }
            }
            if (io_SE.is_Error == "")
            {
                ii_PC++;
            }

            return io_SE.is_Error;
        }

        /// <summary>
        /// The parameter text is not evaluated: SLEEP 500 waits 500 milliseconds, while a variable
        /// name or anything else IntVal cannot parse gives 0. The calling thread is blocked for the
        /// whole wait.
        /// </summary>
        private string cmdSLEEP(string ps_WaitTime)
        {
            Thread.Sleep(IntVal(ps_WaitTime));

            ii_PC++;

            return io_SE.is_Error;
        }

        /// <summary>
        /// Shows the evaluated text, one pair of surrounding quotes removed, in a modal box; the
        /// run waits until the box is closed.
        /// </summary>
        private string cmdMSGBOX(string ps_MsgText, ref bool lb_RefreshVars)
        {
            string ls_MsgText = Expression(ps_MsgText, ref lb_RefreshVars);
            if (ls_MsgText.Length > 1 && ls_MsgText.Substring(0, 1) == "\"" && ls_MsgText.Substring(ls_MsgText.Length - 1, 1) == "\"")
            {
                ls_MsgText = ls_MsgText.Substring(1, ls_MsgText.Length - 2);
            }
            MessageBox.Show(ls_MsgText, "Script message", MessageBoxButtons.OK, MessageBoxIcon.Information);

            ii_PC++;

            return io_SE.is_Error;
        }

        /// <summary>
        /// Declares a variable under an upper-cased name and returns it, or sets io_SE.is_Error and
        /// returns null when the name already exists in its scope. An empty ps_Sub makes it global;
        /// any other value puts it among the locals of io_ParentSub, whatever sub that name
        /// denotes. Each table gets a matching entry in its name list, which fixes the row order in
        /// the variable view.
        /// </summary>
        private clsVariable AddVar( string ps_Sub, string ps_VarName, string ps_DefValue, ref bool lb_RefreshVars)
        {
            clsVariable o_Var = null;

            ps_Sub = ps_Sub.ToUpper();
            ps_VarName = ps_VarName.ToUpper();

            if (ps_Sub == "")
            {
                // Global Variable
                if (io_SE.io_ProgramCode.iht_GVars.ContainsKey(ps_VarName))
                {
                    io_SE.is_Error = "Global variable " + ps_VarName + " already exists!";
                    return null;
                }

                // ii_PC is recorded as the declaring line.
                o_Var = new clsVariable(ps_VarName, ps_DefValue, ps_Sub, ii_PC);
                io_SE.io_ProgramCode.iht_GVars.Add(ps_VarName, o_Var);
                io_SE.io_ProgramCode.ils_GVars.Add(ps_VarName);
            }
            else
            {
                if (io_ParentSub.iht_LVars.ContainsKey(ps_VarName))
                {
                    io_SE.is_Error = "Local variable " + ps_VarName + " already exists!";
                    return null;
                }

                o_Var = new clsVariable(ps_VarName, ps_DefValue, ps_Sub, ii_PC);
                io_ParentSub.iht_LVars.Add(ps_VarName, o_Var);
                io_ParentSub.ils_LVars.Add(ps_VarName);
            }

            return o_Var;
        }

        /// <summary>
        /// Looks in the current sub's locals first, so a local hides a global of the same name,
        /// then in the globals; returns null when neither has it. Keys are stored upper-case, so
        /// callers pass upper-cased names.
        /// </summary>
        private clsVariable FindVar( string ps_VarName)
        {
            // Find the variable

            clsVariable o_Var = null;
            if (io_ParentSub != null && io_ParentSub.iht_LVars.ContainsKey(ps_VarName))
            {
                o_Var = (clsVariable)io_ParentSub.iht_LVars[ps_VarName];
            }
            if (o_Var == null && io_SE.io_ProgramCode.iht_GVars.ContainsKey(ps_VarName))
            {
                o_Var = (clsVariable)io_SE.io_ProgramCode.iht_GVars[ps_VarName];
            }

            return o_Var;
        }
        #endregion

        /// <summary>
        /// Reads an integer from a value, removing one pair of surrounding quotes first; text
        /// int.TryParse rejects, such as "3.5" or "abc", gives 0, while "\"12\"" gives 12.
        /// </summary>
        internal static int IntVal(string ps_Data)
        {
            int li_RetVal = 0;
            if (ps_Data.Length > 1 && ps_Data.Substring(0, 1) == "\"" && ps_Data.Substring(ps_Data.Length - 1, 1) == "\"")
            {
                int.TryParse(ps_Data.Substring(1,ps_Data.Length-2), out li_RetVal);
            }
            else
            {
                int.TryParse(ps_Data, out li_RetVal);
            }
            return li_RetVal;
        }

        /*************************************************

         Expression analyser

         *************************************************/

        internal string Expression(string ps_Expression, ref bool lb_RefreshVars)
        {
            // Evaluates expression text to one value string, or returns "" with is_Error set. It
            // rewrites AND and OR to '?' and '|', removes blanks outside quotes, splits the text
            // into tokens, replaces keywords and plain variable names by their values, joins
            // two-character comparison operators and lets clsFktParse reduce the tokens. A list
            // that does not reduce to one token is an error, and an empty expression returns "".
            int li_Help;
            int li_Help2;
            // lsb_Check becomes a copy of the text with every character inside quotes replaced by
            // '_', so keyword searches cannot hit string contents while positions stay the same.
            StringBuilder lsb_Check = new StringBuilder("");

            bool lb_Quote = false;
            for (li_Help = 0; li_Help < ps_Expression.Length; li_Help++)
            {
                if (ps_Expression.Substring(li_Help, 1) == "\"")
                {
                    lb_Quote = !lb_Quote;
                    lsb_Check.Append("\"");
                }
                else
                {
                    if (lb_Quote)
                    {
                        lsb_Check.Append("_");
                    }
                    else
                    {
                        lsb_Check.Append(ps_Expression.Substring(li_Help, 1));
                    }
                }
            }

            string ls_Help = lsb_Check.ToString().ToUpper();
            // Both copies change at the same position and by the same length, keeping them
            // aligned: "A AND B" becomes "A ? B" and "A OR B" becomes "A | B". The search needs
            // blanks on both sides of the keyword.
            li_Help = ls_Help.IndexOf(" AND ");
            while (li_Help >= 0)
            {
                ls_Help = ls_Help.Substring(0, li_Help) + " ? " + ls_Help.Substring(li_Help + 5);
                ps_Expression = ps_Expression.Substring(0, li_Help) + " ? " + ps_Expression.Substring(li_Help + 5);

                li_Help = ls_Help.IndexOf(" AND ");
            }
            li_Help = ls_Help.IndexOf(" OR ");
            while (li_Help >= 0)
            {
                ls_Help = ls_Help.Substring(0, li_Help) + " | " + ls_Help.Substring(li_Help + 4);
                ps_Expression = ps_Expression.Substring(0, li_Help) + " | " + ps_Expression.Substring(li_Help + 4);

                li_Help = ls_Help.IndexOf(" OR ");
            }
            
            lb_Quote = false;
            // Scanning from the end keeps the positions still to be scanned valid when a blank is
            // removed; "A + 1" becomes "A+1" while a quoted "a b" keeps its blank.
            for (li_Help = ps_Expression.Length - 1; li_Help >= 0; li_Help--)
            {
                switch (ps_Expression.Substring(li_Help,1))
                {
                    case "\"":
                        lb_Quote = !lb_Quote;
                        break;
                    case " ":
                    case "\t":
                        if (!lb_Quote)
                        {
                            ps_Expression = ps_Expression.Substring(0,li_Help) + ps_Expression.Substring(li_Help + 1);
                        }
                        break;
                }
            }

            string ls_Token = "";
            List<string> lls_Tokens = new List<string>();
            // Each operator, bracket and comma becomes a token of its own and ends the pending
            // name or number; other characters, including '.', build up that name or number, so
            // "X+1.5" gives X, +, 1.5.
            for (li_Help = 0; li_Help < ps_Expression.Length; li_Help++)
            {
                ls_Help = ps_Expression.Substring(li_Help, 1);
                switch (ls_Help)
                {
                    case "(":
                    case ")":
                    case "*":
                    case "/":
                    case "^":
                    case "&":
                    case ",":
                    case "<":
                    case ">":
                    case "=":
                    case "?":
                    case "|":
                        if (ls_Token != "")
                        {
                            lls_Tokens.Add(ls_Token);
                        }
                        lls_Tokens.Add(ls_Help);
                        ls_Token = "";
                        break;
                    case "+":
                    case "-":
                        if (ls_Token != "")
                        {
                            lls_Tokens.Add(ls_Token);
                        }
                        lls_Tokens.Add(ls_Help);
                        ls_Token = "";
                        break;
                    case "\"":
                        // A literal runs to the next single quote, and a doubled quote inside is
                        // kept as one quote, so the text "x""y" gives the token "x"y" with its
                        // outer quotes. An unclosed literal runs to the end of the text.
                        for (li_Help2 = li_Help + 1; li_Help2 < ps_Expression.Length; li_Help2++)
                        {
                            if (ps_Expression.Substring(li_Help2, 1) == "\"")
                            {
                                if (li_Help2 != ps_Expression.Length - 1 && ps_Expression.Substring(li_Help2 + 1, 1) == "\"")
                                {
                                    li_Help2++;
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        string ls_Literal = ps_Expression.Substring(li_Help + 1, li_Help2 - li_Help - 1);
                        lls_Tokens.Add("\"" + ls_Literal.Replace("\"\"", "\"") +"\"");
                        ls_Token = "";
                        li_Help = li_Help2;
                        break;
                    default:
                        ls_Token = ls_Token + ls_Help;
                        break;
                }
            }
            if (ls_Token != "")
            {
                lls_Tokens.Add(ls_Token);
            }

            for (li_Help = 0; li_Help < lls_Tokens.Count; li_Help++)
            {
                // Keywords match case-insensitively; ERR reads the error saved before this line
                // and LASTERR the last error RunCmd recorded.
                switch (lls_Tokens[li_Help].ToUpper())
                {
                    case "ERR":
                        lls_Tokens[li_Help] = io_SE.is_PrevError;
                        break;
                    case "LASTERR":
                        lls_Tokens[li_Help] = io_SE.is_LastError;
                        break;
                    case "TRUE":
                        lls_Tokens[li_Help] = "1";
                        break;
                    case "FALSE":
                        lls_Tokens[li_Help] = "0";
                        break;
                    case "PI":
                        lls_Tokens[li_Help] = "3.141592653589";
                        break;
                    case "TIMER":
                        DateTime ldt_Now = DateTime.Now;
                        // Seconds since midnight with milliseconds as a fraction: at 01:02:03.500
                        // the value is 3723.5.
                        float lf_Seconds = ldt_Now.Hour * 3600 + ldt_Now.Minute * 60  + ldt_Now.Second + (ldt_Now.Millisecond / 1000f);
                        lls_Tokens[li_Help] = lf_Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "DATETIME":
                    case "DATETIME$":
                        lls_Tokens[li_Help] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        break;
                    case "TIME":
                    case "TIME$":
                        lls_Tokens[li_Help] = DateTime.Now.ToString("HH:mm:ss");
                        break;
                    case "DATE":
                    case "DATE$":
                        lls_Tokens[li_Help] = DateTime.Now.ToString("yyyy-MM-dd");
                        break;
                    case "APP_PATH":
                        // The current directory, with a trailing backslash added when missing.
                        lls_Tokens[li_Help] = Environment.CurrentDirectory;
                        if (lls_Tokens[li_Help].Length > 0 && lls_Tokens[li_Help].Substring(lls_Tokens[li_Help].Length - 1, 1) != "\\")
                        {
                            lls_Tokens[li_Help] = lls_Tokens[li_Help] + "\\";
                        }
                        break;
                    default:
                        if (lls_Tokens[li_Help] != "")
                        {
                            char[] lca_Help = lls_Tokens[li_Help].Substring(0, 1).ToUpper().ToCharArray();
                            if (lca_Help[0] >= 'A' && lca_Help[0] <= 'Z')
                            {
                                // A name followed by '(' is a function call and is left for the
                                // parser; any other name must be a variable, whose stored value,
                                // quotes included, replaces it. Tokens starting with a digit or a
                                // quote stay as they are.
                                if (li_Help == lls_Tokens.Count - 1 || lls_Tokens[li_Help + 1] != "(")
                                {
                                    string ls_VarName = lls_Tokens[li_Help].ToUpper();
                                    clsVariable o_Var = FindVar(ls_VarName);
                                    if (o_Var == null)
                                    {
                                        io_SE.is_Error = "Unknown variable in expression: " + ls_VarName;
                                    }
                                    else
                                    {
                                        lls_Tokens[li_Help] = o_Var.is_Value;
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            // Adjacent comparison characters merge into one operator, with the reversed forms
            // normalized: "=>" to ">=", "=<" to "<=", "><" to "<>". The bound keeps at least one
            // token after the pair, so "A<>B" gives A, <>, B.
            for (li_Help = 1; li_Help < lls_Tokens.Count - 2; li_Help++)
            {
                ls_Help = lls_Tokens[li_Help];
                if (ls_Help == "=" || ls_Help == "<" || ls_Help == ">")
                {
                    ls_Help = lls_Tokens[li_Help + 1];
                    if (ls_Help == "=" || ls_Help == "<" || ls_Help == ">")
                    {
                        lls_Tokens[li_Help] = lls_Tokens[li_Help] + lls_Tokens[li_Help + 1];
                        lls_Tokens.RemoveAt(li_Help + 1);
                        ls_Help = lls_Tokens[li_Help];
                        switch (ls_Help)
                        {
                            case "=>":
                                lls_Tokens[li_Help] = ">=";
                                break;
                            case "=<":
                                lls_Tokens[li_Help] = "<=";
                                break;
                            case "><":
                                lls_Tokens[li_Help] = "<>";
                                break;
                        }
                    }
                }
            }
            if (lls_Tokens.Count > 1)
            {
                // The token range, the error text, the sub table, the current sub, the program
                // counter and the refresh flag are passed by reference, so the parser may change
                // any of them.
                clsFktParse o_FktParse = new clsFktParse();
                o_FktParse.io_SE = io_SE;
                li_Help = 0;
                o_FktParse.FktParse(0, lls_Tokens.Count - 1, ref li_Help, ref lls_Tokens, ref io_SE.is_Error, ref io_SE.io_ProgramCode.iht_Subs, ref io_ParentSub, ref ii_PC, ref lb_RefreshVars);
            }
            // A list still longer than one token means the expression did not reduce to a single
            // value.
            if (lls_Tokens.Count > 1)
            {
                io_SE.is_Error = "Expression error: " + io_SE.is_Error;
            }

            // On any error the result is empty, so a failed evaluation gives an empty value.
            if (io_SE.is_Error == "")
            {
                if (lls_Tokens.Count > 0)
                {
                    return lls_Tokens[0];
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
    }
}
