/*
 * Loads a text script into a list of code lines, checks its block structure and builds the lookup
 * tables the interpreter runs from: global variables, sub and function entry points, and labels.
 * OpenScript reads a file and passes its lines to InitScript, which empties every table and any
 * attached debug view before InitializeScript runs its passes in a fixed order: INCLUDE expansion,
 * nesting levels, removal of blank and comment lines, space collapsing, debug-row mapping, global
 * DIMs, then subs, functions and labels. The order matters because the later tables store indexes
 * into the compacted line list. The remaining helpers serve running code: variable lookup and
 * assignment, numeric tests and conversions, and passing external function calls out through an
 * event.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.IO;

namespace norviLio
{
  class clsProgramCode
  {
    /// <summary>
    /// Set only by OpenScript; while it is empty, INCLUDE lines are commented out instead of read.
    /// </summary>
    internal String is_FileName = "";
    /// <summary>
    /// Folder of is_FileName without the trailing separator; INCLUDE names are resolved against it.
    /// </summary>
    internal String is_Path = "";
    internal ScriptingEngine io_SE; // Ref to parent object
    // Array of code lines
    internal List<clsCodeLine> ilst_Code = new List<clsCodeLine>();
    // Hashtable of global variables
    internal Hashtable iht_GVars = new Hashtable();
    // List of global variable names
    internal List<String> ils_GVars = new List<String>();
    // Hashtable of sub and function locations
    internal Hashtable iht_Subs = new Hashtable();
    // List of sub and function names
    internal List<String> ils_Subs = new List<String>();
    // Hashtable of labels
    internal Hashtable iht_Labels = new Hashtable();
    // Startup sub object ("Main")
    internal clsRunSub io_StartupSub;
    // readers/writers
    internal StreamReader[] isr_Reader = new StreamReader[10];
    /// <summary>
    /// Fixed at ten slots, like the reader array, so a slot index outside 0 to 9 throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal StreamWriter[] isw_Writer = new StreamWriter[10];

    internal void OpenScript(String ps_ScriptFile)
    {
      is_FileName = ps_ScriptFile;
      // is_Path ends just before the last '\' or '/', e.g. C:\s\main.txt gives C:\s; a name with
      // neither separator makes Substring throw ArgumentOutOfRangeException.
      is_Path = is_FileName.Substring(0, is_FileName.LastIndexOfAny(new char[] { '\\', '/' }));
      String[] lsa_Data = File.ReadAllLines(ps_ScriptFile);
      InitScript(lsa_Data);
    }

    // Load and parse a script from a string array (either opened file or debug window)
    internal void InitScript(String[] pas_Script)
    {
      // Each debug view is optional and a null one is skipped, so loading works without the
      // debugger window.
      if (io_SE.ilv_SourceCode != null)
      {
        io_SE.ilv_SourceCode.Items.Clear();
      }

      if (io_SE.ilv_Vars != null)
      {
        io_SE.ilv_Vars.Items.Clear();
      }

      if (io_SE.ilst_Output != null)
      {
        io_SE.ilst_Output.Items.Clear();
      }

      // Every table is emptied before parsing, so a reload never mixes entries from the previous
      // script.
      ilst_Code.Clear();
      iht_GVars.Clear();
      ils_GVars.Clear();
      iht_Subs.Clear();
      ils_Subs.Clear();
      iht_Labels.Clear();

      // io_StartupSub is null before the first load; otherwise its stack is emptied here, and a
      // new object replaces it only when parsing reaches its end.
      if (io_StartupSub != null)
      {
        io_StartupSub.io_Stack.Clear();
      }

      InitializeScript(pas_Script);
    }

    // Load and parse a script from a string array (either opened file or debug window)
    private void InitializeScript(String[] pas_Data)
    {
      int li_Level;
      Stack lo_Stack;
      String ls_Token;

      // This rewrites the caller's array in place; lines pulled in by INCLUDE are added later and
      // do not pass through this loop.
      for (int i = 0; i < pas_Data.Length; i++)
      {
        // Convert tabs to 4 spaces
        pas_Data[i] = pas_Data[i].Replace("\t", "    ");
      }

      // Add source code to running first
      for (int i = 0; i < pas_Data.Length; i++)
      {
        // The test needs more than eight characters after trimming, so a bare INCLUDE with no name
        // stays an ordinary line. Lines read from an included file are added as they are and are
        // not scanned for INCLUDE, so inclusion goes one level deep.
        if (pas_Data[i].Trim().Length > 8 && (pas_Data[i].Trim().ToUpper()).Substring(0, 8) == "INCLUDE ")
        {
          // With no file name the line becomes a comment, which the comment pass below removes.
          if (is_FileName == "")
          {
            clsCodeLine loCodeLine = new clsCodeLine("' " + pas_Data[i] + " --> ignored", ilst_Code.Count, false);
            ilst_Code.Add(loCodeLine);
            continue;
          }
          String ls_FileToInclude = pas_Data[i].Trim().Substring(8).Trim();
          // The start and end markers begin with an apostrophe, so they appear in the source view
          // but are dropped along with the other comments.
          clsCodeLine loCodeLine1 = new clsCodeLine("' >>>>>> Start of INCLUDE: " + ls_FileToInclude + " <<<<<<", -1, false);
          ilst_Code.Add(loCodeLine1);
          // The name is taken relative to the script's folder: INCLUDE lib.txt in C:\s\main.txt
          // reads C:\s\lib.txt.
          String[] lsa_Data1 = File.ReadAllLines(is_Path + "\\" + ls_FileToInclude);
          foreach (string ls_Line in lsa_Data1)
          {
            // The second argument is the line's index in ilst_Code, which equals its row in the
            // source view filled below, since that view gets one row per list entry in the same
            // order.
            clsCodeLine loCodeLine2 = new clsCodeLine(ls_Line, ilst_Code.Count, false);
            ilst_Code.Add(loCodeLine2);
          }
          loCodeLine1 = new clsCodeLine("' >>>>>> End of INCLUDE: " + ls_FileToInclude + " <<<<<<", -1, false);
          ilst_Code.Add(loCodeLine1);
        }
        else
        {
          clsCodeLine loCodeLine = new clsCodeLine(pas_Data[i], ilst_Code.Count, false); // this line adds the line to the running script
          ilst_Code.Add(loCodeLine);
        }
      }

      // Rows show the untrimmed text and are numbered from 0001; SetCursor finds a row by this
      // four-digit label.
      if (io_SE.ilv_SourceCode != null)
      {
        for (int i = 0; i < ilst_Code.Count; i++)
        {
          io_SE.ilv_SourceCode.Items.Add((i + 1).ToString("0000")).SubItems.Add(ilst_Code[i].is_CodeData);
        }
      }

      // Set nesting level and locate sub/functions, verify hierarchy
      li_Level = 0; lo_Stack = new Stack();
      // ii_Level records depth: 0 for code outside any sub and for SUB/FUNCTION headers, 1 for a
      // sub body, and two more for each open IF, SELECT, FOR or DO, with ELSE, ELSEIF and CASE one
      // below their block body. The stack holds S, F, i, s, f or d per open block so each closer
      // can check its opener. Example: SUB MAIN (0), FOR (1), body (3), NEXT (1), END SUB (1).
      for (int i = 0; i < ilst_Code.Count; i++)
      {
        ilst_Code[i].is_CodeData = ilst_Code[i].is_CodeData.Trim();
        ls_Token = ilst_Code[i].is_CodeData.ToUpper() + " ";
        // Blank and whole-line comment lines are marked with 9999 and removed after this loop.
        if (ls_Token == " " || ls_Token.Substring(0, 1) == "'")
        { //Empty Line // Remove the comments
          ilst_Code[i].ii_Level = 9999; // Remove line later
          continue;
        }
        // The appended space lets IndexOf find the end of the first word even on one-word lines
        // such as LOOP.
        String ls_Instr = ls_Token.Substring(0, ls_Token.IndexOf(" "));
        switch (ls_Instr)
        {
          case "SUB":
          case "FUNCTION":
            if (li_Level != 0)
            {
              // No line has been removed yet, so i + 1 is the row label shown in the source view.
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: Nested SUB/FUNCTION (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            li_Level = 1;
            ilst_Code[i].ii_Level = li_Level - 1;
            // Pushes S or F, which END SUB and END FUNCTION compare against.
            lo_Stack.Push(ls_Instr.Substring(0, 1));
            break;
          case "IF":
          case "SELECT":
          case "FOR":
          case "DO":
            if (li_Level == 0)
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " outside SUB/FUNCTION (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            // An IF directly in a sub body moves the level from 1 to 3, while the IF line itself
            // is stored at 1.
            li_Level = li_Level + 2;
            ilst_Code[i].ii_Level = li_Level - 2;
            lo_Stack.Push(ls_Instr.Substring(0, 1).ToLower());
            break;
          case "ELSEIF":
          case "ELSE":
            // Level 3 or more means a block is open inside a sub. The stack is only peeked, since
            // ELSE does not close the IF, so the IF must be the innermost open block.
            if (li_Level < 3)
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " outside SUB/FUNCTION (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            ilst_Code[i].ii_Level = li_Level - 1;
            if (lo_Stack.Peek().ToString() != "i")
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " without IF (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            break;
          case "CASE":
            if (li_Level < 3)
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " outside SUB/FUNCTION (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            ilst_Code[i].ii_Level = li_Level - 1;
            if (lo_Stack.Peek().ToString() != "s")
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " without SELECT (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            break;
          case "NEXT":
            if (li_Level < 3)
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " outside SUB/FUNCTION (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            // NEXT closes the FOR and takes the level after the decrement, the same level as its
            // FOR line.
            li_Level = li_Level - 2;
            ilst_Code[i].ii_Level = li_Level;
            if (lo_Stack.Peek().ToString() != "f")
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " without FOR (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            lo_Stack.Pop();
            break;
          case "LOOP":
            if (li_Level < 3)
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " outside SUB/FUNCTION (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            li_Level = li_Level - 2;
            ilst_Code[i].ii_Level = li_Level;
            if (lo_Stack.Peek().ToString() != "d")
            {
              SetCursor(i + 1);
              MessageBox.Show("Hierarchy error: " + ls_Instr + " without DO (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
              return;
            }
            lo_Stack.Pop();
            break;
          case "END": // Can be SUB, FUNCTION, IF, SELECT
            // Takes the second word, so END IF yields IF; a bare END yields an empty word and
            // falls to default.
            ls_Instr = ls_Token.Substring(ls_Token.IndexOf(" ")).Trim() + " ";
            ls_Instr = ls_Instr.Substring(0, ls_Instr.IndexOf(" "));
            switch (ls_Instr)
            {
              case "SUB":
              case "FUNCTION":
                if (li_Level != 1)
                {
                  SetCursor(i + 1);
                  MessageBox.Show("Hierarchy error: END " + ls_Instr + " (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                  return;
                }
                li_Level = 0;
                // END SUB is stored at 1, inside the body, while its header is at 0; the debugger
                // mapping below gives a Tag only to lines not at 0.
                ilst_Code[i].ii_Level = 1;
                if (lo_Stack.Peek().ToString() != ls_Instr.Substring(0, 1))
                {
                  SetCursor(i + 1);
                  MessageBox.Show("Hierarchy error: END " + ls_Instr + " (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                  return;
                }
                lo_Stack.Pop();
                break;
              case "IF":
              case "SELECT":
                if (li_Level < 3)
                {
                  SetCursor(i + 1);
                  MessageBox.Show("Hierarchy error: END " + ls_Instr + " (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                  return;
                }
                li_Level = li_Level - 2;
                ilst_Code[i].ii_Level = li_Level;
                if (lo_Stack.Peek().ToString() != ls_Instr.Substring(0, 1).ToLower())
                {
                  SetCursor(i + 1);
                  MessageBox.Show("Hierarchy error: END " + ls_Instr + " (line " + (i + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                  return;
                }
                lo_Stack.Pop();
                break;
              default:
                ilst_Code[i].ii_Level = li_Level;
                break;
            }
            break;
          default:
            ilst_Code[i].ii_Level = li_Level;
            break;
        }
      }

      // Remove empty code lines (we know they have level 9999)
      li_Level = 0;
      // Runs backward so RemoveAt does not shift lines not yet visited.
      for (int i = ilst_Code.Count - 1; i >= 0; i--)
      {
        if (ilst_Code[i].ii_Level == 9999)
        {
          ilst_Code.RemoveAt(i);
          continue;
        }
        // Remove inline comments while we are at it
        li_Level = 0;
        String ls_Code = ilst_Code[i].is_CodeData;
        // A double quote toggles li_Level between 0 and 1, so an apostrophe inside a string is
        // kept: PRINT "it's" ' note becomes PRINT "it's".
        for (int j = 0; j < ls_Code.Length; j++)
        {
          if (ls_Code.Substring(j, 1) == "\"")
          {
            li_Level = 1 - li_Level;
          }
          else if (ls_Code.Substring(j, 1) == "'" & li_Level == 0)
          {
            ilst_Code[i].is_CodeData = ls_Code.Substring(0, j).Trim();
            // Moving j past the end stops the scan at the first unquoted apostrophe.
            j = ls_Code.Length;
          }
        }
      }

      // Remove spare spaces, unquoted
      li_Level = 0;
      // Collapses each run of unquoted spaces to one, e.g. X   =  1 becomes X = 1.
      for (int i = 0; i < ilst_Code.Count; i++)
      {
        String ls_Code = ilst_Code[i].is_CodeData;
        for (int j = 0; j < ls_Code.Length; j++)
        {
          if (ls_Code.Substring(j, 1) == "\"")
          {
            li_Level = 1 - li_Level;
          }
          else if (ls_Code.Substring(j, 1) == " " & li_Level == 0 && j < ls_Code.Length - 1)
          {
            if (ls_Code.Substring(j + 1, 1) == " ") // The space is only removed when the value right next to it is ALSO a space
            {
              ls_Code = ls_Code.Substring(0, j) + ls_Code.Substring(j + 1);
              // Stepping back makes the same position be checked again, so a run of any length
              // shrinks to a single space.
              j--;
            }
          }
        }
        ilst_Code[i].is_CodeData = ls_Code;
      }

      // Update debugger with corrected code order
      if (io_SE.ilv_SourceCode != null)
      {
        // Lines at level 0, which are globals and SUB/FUNCTION headers, get no Tag. For each other
        // line the row at ii_DebugLine stores its index in the compacted list, e.g. row 0007 holds
        // 4 once three blank lines above it are gone.
        for (int i = 0; i < ilst_Code.Count; i++)
        {
          if (ilst_Code[i].ii_Level != 0)
          {
            io_SE.ilv_SourceCode.Items[ilst_Code[i].ii_DebugLine].Tag = i; // Debug code index is stored in ListViewItem's Tag property
          }
        }
      }

      // Locate, store global variables and label tags
      for (int i = 0; i < ilst_Code.Count; i++)
      {
        // A fresh clsRunSub is made for every line; it is used only to evaluate a global's initial
        // value through Expression.
        clsRunSub lo_Sub = new clsRunSub();
        lo_Sub.io_SE = this.io_SE;
        String ls_Code = ilst_Code[i].is_CodeData + " ";
        String ls_Data = ls_Code.Substring(0, ls_Code.IndexOf(" "));
        // Only DIM lines at level 0, outside any sub, create globals.
        if (ls_Data.ToUpper() == "DIM" && ilst_Code[i].ii_Level == 0)
        { // DIM of global variable
          // Skips DIM and its space: DIM Count = 5 gives name COUNT and initial expression 5,
          // while DIM Name with no '=' gives an empty initial value.
          ls_Data = ls_Code.Substring(4).Trim();
          Int32 li_Pos = ls_Data.IndexOf('=');
          if (li_Pos < 0)
          {
            ls_Code = "";
          }
          else
          {
            ls_Code = ls_Data.Substring(li_Pos + 1).Trim();
            ls_Data = ls_Data.Substring(0, li_Pos);
          }
          ls_Data = ls_Data.ToUpper().Trim();
          bool lb_TrapErrors = false;
          // The initial value is computed once, here at load time, with lb_TrapErrors set to
          // false.
          clsVariable gVariable = new clsVariable(ls_Data, ls_Code == "" ? "" : lo_Sub.Expression(ls_Code, ref lb_TrapErrors), "", i);
          // Make sure it's not already been created
          if (iht_GVars.ContainsKey(ls_Data))
          {
            // Both lines are given as source rows, as the hierarchy errors above give them.
            SetCursor(ilst_Code[i].ii_DebugLine + 1);
            gVariable = (clsVariable)iht_GVars[ls_Data];
            MessageBox.Show("Global variable '" + ls_Data + "' already defined! (lines " + (ilst_Code[gVariable.ii_Line].ii_DebugLine + 1) + ", " + (ilst_Code[i].ii_DebugLine + 1).ToString() + ")", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
          }
          // The hashtable gives lookup by uppercase name, and ils_GVars keeps declaration order.
          iht_GVars.Add(ls_Data, gVariable);
          ils_GVars.Add(ls_Data);

          if (io_SE.ilv_Vars != null)
          {
            // The row shows the name, the initial value and the current value.
            ListViewItem lo_Item = io_SE.ilv_Vars.Items.Add(ls_Data);
            lo_Item.SubItems.Add(gVariable.is_InitValue);
            lo_Item.SubItems.Add(gVariable.is_Value);
            lo_Item.ImageKey = "Global";
          }
        }
      }



      // Locate, store subs, functions, and label tags
      String ls_Sub = "";
      // ls_Sub holds the name of the most recent SUB or FUNCTION, so labels are keyed per sub;
      // before the first one it is empty.
      Int32 li_Pos1;
      for (int i = 0; i < ilst_Code.Count; i++)
      {
        String ls_Code = ilst_Code[i].is_CodeData.Trim() + " ";
        String ls_Token1 = ls_Code.Substring(0, ls_Code.IndexOf(" ")).ToUpper();
        if (ls_Token1 == "SUB")
        { // New sub
          clsSubDefs lo_Sub = new clsSubDefs();
          // ii_Line is the index after the header in the compacted list, which is the first body
          // line.
          lo_Sub.ii_Line = i + 1;
          lo_Sub.is_Type = "S";
          // Skips SUB and its space.
          ls_Token1 = ls_Code.Substring(4);
          li_Pos1 = ls_Token1.IndexOf('(');
          if (li_Pos1 < 0)
          {
            lo_Sub.is_Name = ls_Token1.ToUpper().Trim();
          }
          else
          {
            lo_Sub.is_Name = ls_Token1.Substring(0, li_Pos1).ToUpper().Trim();
            ls_Token1 = ls_Token1.Substring(li_Pos1).Trim();
            // Drops the first and last characters, the brackets, so SUB Add(a, b) yields name ADD
            // and parameters A and B.
            ls_Token1 = ls_Token1.Substring(1, ls_Token1.Length - 2).Trim();
            // Empty brackets declare no parameter.
            string[] lsa_Data1 = ls_Token1 == "" ? new string[0] : ls_Token1.Split(',');
            for (int j = 0; j < lsa_Data1.Length; j++)
            {
              lo_Sub.ils_Parms.Add(lsa_Data1[j].Trim().ToUpper());
            }
          }
          // Hashtable.Add throws ArgumentException when a SUB or FUNCTION of the same name was
          // already added.
          iht_Subs.Add(lo_Sub.is_Name, lo_Sub);

          ils_Subs.Add(lo_Sub.is_Name);

          ls_Sub = lo_Sub.is_Name;
          continue;
        }
        if (ls_Token1 == "FUNCTION")
        { // New function
          clsSubDefs lo_Sub = new clsSubDefs();
          lo_Sub.ii_Line = i + 1;
          lo_Sub.is_Type = "F";
          // Skips FUNCTION and its space; the rest is parsed as for SUB, with type F.
          ls_Token1 = ls_Code.Substring(9);
          li_Pos1 = ls_Token1.IndexOf('(');
          if (li_Pos1 < 0)
          {
            lo_Sub.is_Name = ls_Token1.ToUpper().Trim();
          }
          else
          {
            lo_Sub.is_Name = ls_Token1.Substring(0, li_Pos1).ToUpper().Trim();
            ls_Token1 = ls_Token1.Substring(li_Pos1).Trim();
            ls_Token1 = ls_Token1.Substring(1, ls_Token1.Length - 2).Trim();
            string[] lsa_Data1 = ls_Token1 == "" ? new string[0] : ls_Token1.Split(',');
            for (int j = 0; j < lsa_Data1.Length; j++)
            {
              lo_Sub.ils_Parms.Add(lsa_Data1[j].Trim().ToUpper());
            }
          }
          iht_Subs.Add(lo_Sub.is_Name, lo_Sub);

          ils_Subs.Add(lo_Sub.is_Name);

          ls_Sub = lo_Sub.is_Name;
          continue;
        }
        // ls_Token1 is already uppercase, so a line Retry: inside sub MAIN stores key MAIN.RETRY
        // with its compacted index; a repeated key makes Hashtable.Add throw.
        if (ls_Token1.Substring(ls_Token1.Length - 1) == ":")
        { // New label tag
          iht_Labels.Add(ls_Sub.ToUpper() + "." + ls_Token1.Substring(0, ls_Token1.Length - 1).Trim().ToUpper(), i);
        }

      }

      // Check for MAIN 
      io_StartupSub = new clsRunSub("MAIN", true, io_SE, false, null);
      // A null io_ParentSub on the new object is taken as MAIN not found; only a message is shown
      // and the object stays assigned.
      if (io_StartupSub.io_ParentSub == null)
      {
        MessageBox.Show("Sub MAIN missing in script!", "Loading Script", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    // Locate cursor to correct position
    internal void SetCursor(Int32 pi_Line)
    {
      // Without the source view there is nothing to select.
      if (io_SE.ilv_SourceCode == null)
      {
        return;
      }
      // pi_Line is a 1-based source row matched against the four-digit label, so 12 finds row
      // 0012; only the first match is selected.
      for (int i = 0; i < io_SE.ilv_SourceCode.Items.Count; i++)
      {
        if (io_SE.ilv_SourceCode.Items[i].Text == pi_Line.ToString("0000"))
        {
          io_SE.ilv_SourceCode.Items[i].EnsureVisible();
          io_SE.ilv_SourceCode.Items[i].Selected = true;
          break;
        }
      }
    }

    // Set Global Variable
    internal Boolean SetGlobalVar(String ps_VarName, String ps_VarValue)
    {
      // Names are stored uppercase, so the lookup ignores case. Only an existing global is
      // changed: an unknown name returns false and creates nothing.
      ps_VarName = ps_VarName.ToUpper();
      if (iht_GVars.ContainsKey(ps_VarName))
      {
        ((clsVariable)iht_GVars[ps_VarName]).is_Value = ps_VarValue;
        return true;
      }
      return false;
    }

    // Check if numeric 
    internal Boolean IsNumeric(String ps_Data)
    {
      char[] lca_Parm;
      Boolean lb_Decimal = false;

      // A value quoted at both ends is tested without its quotes, so "42" counts as numeric.
      if (ps_Data.Length > 1 && ps_Data.Substring(0, 1) == "\"" && ps_Data.Substring(ps_Data.Length - 1, 1) == "\"")
      {
        ps_Data = ps_Data.Substring(1, ps_Data.Length - 2);
      }

      lca_Parm = ps_Data.Trim().ToCharArray();
      // A minus is allowed only as the first character and a point at most once; any other
      // non-digit fails. Examples: -12.5 true, 1-2 false, 1.2.3 false, 1e3 false.
      for (int i = 0; i < lca_Parm.Length; i++)
      {
        if (lca_Parm[i] == '-')
        {
          if (i != 0)
          {
            return false;
          }
        }
        else if (lca_Parm[i] == '.')
        {
          if (lb_Decimal)
          {
            return false;
          }
          lb_Decimal = true;
        }
        else if (lca_Parm[i] < '0' || lca_Parm[i] > '9')
        {
          return false;
        }
      }
      return true;
    }

    internal Int32 IntVal(String ps_Data)
    {
      Int32 li_RetVal = 0;
      // Quotes are stripped only when something sits between them. Int32.TryParse uses the current
      // culture and leaves 0 on failure, so "42" gives 42, while 4.5, abc or a value beyond the
      // Int32 range give 0.
      if (ps_Data.Length > 2 && ps_Data.Substring(0, 1) == "\"" && ps_Data.Substring(ps_Data.Length - 1, 1) == "\"")
      {
        Int32.TryParse(ps_Data.Substring(1, ps_Data.Length - 2), out li_RetVal);
      }
      else
      {
        Int32.TryParse(ps_Data, out li_RetVal);
      }

      return li_RetVal;
    }

    internal double DoubleVal(String ps_Data)
    {
      double ldb_RetVal = 0;
      if (ps_Data.Length > 2 && ps_Data.Substring(0, 1) == "\"" && ps_Data.Substring(ps_Data.Length - 1, 1) == "\"")
      {
        // Invariant culture with NumberStyles.Any makes the point the decimal separator and commas
        // thousand separators, so 1,234.5 gives 1234.5 and 1e3 gives 1000; failure leaves 0.
        double.TryParse(ps_Data.Substring(1, ps_Data.Length - 2), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out ldb_RetVal);
      }
      else
      {
        double.TryParse(ps_Data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out ldb_RetVal);
      }

      return ldb_RetVal;
    }

    // General purpose variable search
    internal clsVariable FindVar(String ps_VarName)
    {
      clsVariable lo_Var = null;

      // Surrounding quotes are dropped, so a quoted name finds the same variable.
      if (ps_VarName.Length > 1 && ps_VarName.Substring(0, 1) == "\"" && ps_VarName.Substring(ps_VarName.Length - 1, 1) == "\"")
      {
        ps_VarName = ps_VarName.Substring(1, ps_VarName.Length - 2);
      }

      // Locals of io_StartupSub.io_ParentSub are searched first, so a local hides a global of the
      // same name; a null io_ParentSub goes straight to the globals. io_StartupSub must already
      // exist, which is so once a load has reached its end.
      if (io_StartupSub.io_ParentSub != null)
      {
        if (io_StartupSub.io_ParentSub.iht_LVars.ContainsKey(ps_VarName.ToUpper()))
        {
          lo_Var = (clsVariable)io_StartupSub.io_ParentSub.iht_LVars[ps_VarName.ToUpper()];
        }
      }

      // If it wasn't found in the stack, check global variables
      if (lo_Var == null)
      {
        if (iht_GVars.ContainsKey(ps_VarName.ToUpper()))
        {
          lo_Var = (clsVariable)iht_GVars[ps_VarName.ToUpper()];
        }
      }
      // Null when neither table holds the name.
      return lo_Var;
    }

    // Special purpose variable search - Global Variables Only
    internal clsVariable FindGlobalVar(String ps_VarName)
    {
      // Same quote stripping and uppercase lookup as FindVar, but locals are never consulted, so a
      // global hidden by a local is still found.
      clsVariable lo_Var = null;

      if (ps_VarName.Length > 1 && ps_VarName.Substring(0, 1) == "\"" && ps_VarName.Substring(ps_VarName.Length - 1, 1) == "\"")
      {
        ps_VarName = ps_VarName.Substring(1, ps_VarName.Length - 2);
      }

      if (iht_GVars.ContainsKey(ps_VarName.ToUpper()))
      {
        lo_Var = (clsVariable)iht_GVars[ps_VarName.ToUpper()];
      }

      return lo_Var;
    }

    // External Function Event: EventHandler
    internal event ExternalFunctionEventHandler ExtFuncEvent;

    // External Function Event: Raise Event
    internal String ExternalFunc(String ps_Function, ref List<String> pls_Parms, ref String ps_Error)
    {
      // Raise event. The clsRunSub function that has called the external function
      // will handle the event.
      String ls_RetVal;
      // The error output is only cleared here; nothing in this method sets it.
      ps_Error = "";

      // The event is invoked directly, so a handler must be attached before this runs. Handlers
      // run synchronously and finish before io_SE.is_Result is read, so the value returned is
      // whatever they left there.
      ExtFuncEvent(null, new ExternalFunctionEventArgs(ps_Function, pls_Parms));
      ls_RetVal = io_SE.is_Result;

      return ls_RetVal;
    }

  }
}
