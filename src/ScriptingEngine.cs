/*
 * Runs a script given as text lines, either passed in directly or read from a file. It builds a
 * fresh clsProgramCode, parses the lines, resets globals and sub locals, and applies
 * caller-supplied "NAME=value" globals. It then runs from sub MAIN: into the caller's ListBox,
 * into a temporary frmScript window, or modally under frmScriptDebug. The ExtFunc_ methods are
 * called back while the script runs, to write output and result lines, to read or set globals
 * (including "@NAME(index)" array elements) and to write to numbered open files. is_Error holds
 * the shared status: an empty string means success, and RunScript returns it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

using norviLio.Properties;

#endregion

namespace norviLio
{
	public class ScriptingEngine
	{
        #region Events

        /// <summary>
        /// Raised by DoExtFunc with a null sender; with no subscriber, an external call only sets
        /// is_Error.
        /// </summary>
        public event ExternalFunctionEventHandler ExternalFunctionEvent;

        #endregion

		#region Variables and Properties
		/// <summary>
		/// When set, result lines are shown here as well as collected; a non-debug run sets it to
		/// null.
		/// </summary>
		internal ListBox ilst_ResultData = null;
		internal ListBox ilst_Output = null;

		internal ListView ilv_SourceCode = null;
		internal ListView ilv_Vars = null;

		internal int ii_LastCommand = 0;
		internal bool ib_Debugging = false;
		internal bool ib_Debug2Output = false;

		/// <summary>
		/// Cleared at the start of every Run_Script, so it only holds the latest run's results.
		/// </summary>
		internal List<string> ils_ResultData = new List<string>();

		internal clsProgramCode io_ProgramCode = null;

		internal string is_Result = "";

		internal string is_Error = "";
		internal string is_PrevError = "";
		internal string is_LastError = "";
		internal string is_LastCommand = "";

		internal string is_InputBox = "";

		public ListBox GetOutputData
		{
			get { return ilst_Output; }
		}

		public List<string> GetResultData
		{
			get { return ils_ResultData; }
		}

		public string GetError
		{
			get { return is_Error; }
		}
		#endregion

		#region Constructors
		public ScriptingEngine()
		{
		}
		#endregion

        #region Public Functions

        /// <summary>
        /// Unlike the file overload, this overload leaves is_FileName and is_Path unset on the new
        /// program code.
        /// </summary>
        public string RunScript(string[] pas_Script, List<string> pls_GlobalVars, bool pb_Debug, ListBox plst_Output)
		{
			is_Error = "";

			io_ProgramCode = new clsProgramCode();

			Run_Script(pas_Script, pls_GlobalVars, pb_Debug, plst_Output);

			return is_Error;
		}

		/// <summary>
		/// Loads the script from a file and runs it. The folder part of the path is kept as the
		/// script's base path, so the name must contain a backslash or a slash or Substring throws.
		/// </summary>
		public string RunScript(string ps_ScriptFile, List<string> pls_GlobalVars, bool pb_Debug, ListBox plst_Output)
		{
			if (ps_ScriptFile == "")
			{
				return "No script file defined!";
			}

			string[] las_Script = ReadFile(ps_ScriptFile);

			if (las_Script.Length == 0) 
			{
				return "Script file is empty!";
			}

			io_ProgramCode = new clsProgramCode();

			io_ProgramCode.is_FileName = ps_ScriptFile;
			// Example: "C:\scripts\demo.txt" gives is_Path "C:\scripts", without the trailing
			// separator.
			io_ProgramCode.is_Path = io_ProgramCode.is_FileName.Substring(0, io_ProgramCode.is_FileName.LastIndexOfAny(new char[] { '\\', '/' }));

			is_Error = "";

			Run_Script(las_Script, pls_GlobalVars, pb_Debug, plst_Output);

			return is_Error;
		}

        #endregion

        #region Internal Functions

        /// <summary>
        /// A zero-byte file yields an empty array, which the file overload of RunScript reports as
        /// an empty script.
        /// </summary>
        internal string[] ReadFile(string ps_Filename)
		{
			List<String> lls_ListTmp = new List<String>();

			StreamReader lo_SR = new StreamReader(ps_Filename, Encoding.Default);

			while (!lo_SR.EndOfStream)
			{
				lls_ListTmp.Add(lo_SR.ReadLine());
			}

			lo_SR.Close();

			return lls_ListTmp.ToArray();
		}

		internal string Run_Script(string[] pas_Script, List<string> pls_GlobalVars, bool pb_Debug, ListBox plst_Output)
		{
			ils_ResultData.Clear();
            frmScriptDebug lo_DebugForm = null;
			
			if (pb_Debug)
			{
				// In debug mode the caller's list is ignored; output goes wherever the debug form
				// directs it.
				plst_Output = null;
			}

			if (pas_Script.Length == 0)
			{
				is_Error = "No script data set!";
			}
			else
			{
				try
				{
					io_ProgramCode.io_SE = this;

                    // Each RunScript creates a new clsProgramCode, so this handler is attached
                    // once per program object.
                    io_ProgramCode.ExtFuncEvent += new ExternalFunctionEventHandler(DoExtFunc);

					ib_Debugging = pb_Debug;

					if (pb_Debug)
					{
                        lo_DebugForm = new frmScriptDebug(this);
					}
					else
					{
						// Loading clears the output list, so it must be this run's, not the last one's
						ilst_Output = plst_Output;
					}

					// Must run before ResetProgram, which reads the parsed globals and subs.
					io_ProgramCode.InitScript(pas_Script);

					// Reports a missing MAIN through is_Error rather than an exception, so the
					// global values are still applied and the error stops the run at the check
					// below.
					ResetProgram();

					if (pls_GlobalVars != null)
					{
						for (int x=0; x<pls_GlobalVars.Count; x++)
						{
							// Example: " count = 5 " sets global "COUNT" to "5". Entries without
							// '=' or beginning with '=' are skipped silently. Each unknown name
							// overwrites is_Error, so only the last one is reported, and the loop
							// continues.
							int pos = pls_GlobalVars[x].IndexOf("=");

							if (pos > 0)
							{
								string ls_Var = pls_GlobalVars[x].Substring(0,pos).Trim().ToUpper();
								string ls_Val = pls_GlobalVars[x].Substring(pos+1).Trim();

								if (io_ProgramCode.iht_GVars.ContainsKey(ls_Var))
								{
									((clsVariable)io_ProgramCode.iht_GVars[ls_Var]).is_Value = ls_Val;
								}
								else
								{
									is_Error = "Global variable not defined: " + ls_Var;
								}
							}
						}
					}					
				}
				catch (Exception e)
				{
                    // Replaces any earlier error message, such as a missing MAIN.
                    is_Error = "Error in initialization of global variables: " + e.Message;
				}

				// Nothing runs if parsing, the reset or the global assignment set an error.
				if (is_Error == "")
				{
					if (!pb_Debug)
					{
						frmScript lo_ScriptForm = null;

                        if (plst_Output != null)
                        {
                            ilst_Output = plst_Output;
                        }
                        else
                        {
                            // The window is shown without blocking, and it is disposed once the
                            // run below returns.
                            lo_ScriptForm = new frmScript(this); 
                            lo_ScriptForm.Show(); 
                     
                            ilst_Output = lo_ScriptForm.lstOutput;
                        }

                        // With these cleared, result lines are only collected in ils_ResultData
                        // during a normal run.
                        ilst_ResultData = null;
                        ilv_SourceCode = null;
                        ilv_Vars = null;

                        io_ProgramCode.io_StartupSub.Run();

                        if (lo_ScriptForm != null)
                        {
                            lo_ScriptForm.Dispose();
                        } 
					}
					else
					{
						// Blocks until the debug window closes; stepping through the script is
						// left to that form.
						lo_DebugForm.ShowDialog();
                        lo_DebugForm.Dispose();
					}
				}
			}

			return is_Error;
		}

        
		private void ResetProgram()
		{
			// Restores each global to its initial value, so repeated runs start from the same
			// state.
			for (int x=0; x<io_ProgramCode.ils_GVars.Count; x++)
			{
				clsVariable lo_GVar = (clsVariable)io_ProgramCode.iht_GVars[io_ProgramCode.ils_GVars[x]];
				lo_GVar.is_Value = lo_GVar.is_InitValue;
			}

			for (int x=0; x<io_ProgramCode.ils_Subs.Count; x++)
			{
				clsSubDefs lo_Sub = (clsSubDefs)io_ProgramCode.iht_Subs[io_ProgramCode.ils_Subs[x]];
				// Local variables of every sub are dropped, both the lookup table and the ordered
				// name list.
				lo_Sub.iht_LVars.Clear();
				lo_Sub.ils_LVars.Clear();
			}

			clsSubDefs lo_MainSub = (clsSubDefs)io_ProgramCode.iht_Subs["MAIN"];

			if (lo_MainSub == null)
			{
				is_Error = "Sub 'MAIN' not found!";
				return;
			}

			// Execution starts at MAIN's first line, with MAIN as the context of the startup sub.
			io_ProgramCode.io_StartupSub.ii_PC = lo_MainSub.ii_Line;
			io_ProgramCode.io_StartupSub.io_ParentSub = lo_MainSub;

			if (ilst_Output != null)
			{
				ilst_Output.Items.Clear();
			}
		}
		#endregion


		#region External Functions
		public void ExtFunc_SetReturnCode(string ps_Result, string ps_Error)
		{
			is_Result = ps_Result;
			// Overwrites is_Error, so a handler can report failure, or clear an earlier error by
			// passing "".
			is_Error  = ps_Error;
		}

		public bool ExtFunc_SetGlobalVar(string ps_GVar, string ps_Val)
		{
			// The name must not be empty. The array form needs '(' and a final character that is
			// dropped: "@LIST(3)" gives array "@LIST" and index "3". Only the array name is
			// upper-cased here; a plain name is passed to FindGlobalVar unchanged.
			if (ps_GVar.Substring(0,1) == "@")
			{
				int pos = ps_GVar.IndexOf("(");

				string ls_Array = ps_GVar.Substring(0,pos).Trim().ToUpper();
				string ls_Index = ps_GVar.Substring(pos+1,ps_GVar.Length-pos-2).Trim();

				clsVariable lo_Var = io_ProgramCode.FindGlobalVar(ls_Array);

				if (lo_Var != null)
				{
					lo_Var.WriteArray(ps_Val, ls_Index);
					return true;
				}
				
					
				return false;
			}

			clsVariable lo_Var2 = io_ProgramCode.FindGlobalVar(ps_GVar);
			
			if (lo_Var2 != null)
			{
				lo_Var2.is_Value = ps_Val;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Uses the same name parsing as ExtFunc_SetGlobalVar; an unknown name returns "" with
		/// pb_VarExists false.
		/// </summary>
		public string ExtFunc_GetGlobalVar(string ps_GVar, out bool pb_VarExists)
		{
			if (ps_GVar.Substring(0,1) == "@")
			{
				int pos = ps_GVar.IndexOf("(");

				string ls_Array = ps_GVar.Substring(0,pos).Trim().ToUpper();
				string ls_Index = ps_GVar.Substring(pos+1,ps_GVar.Length-pos-2).Trim();

				clsVariable lo_Var = io_ProgramCode.FindGlobalVar(ls_Array);
					
				if (lo_Var != null)
				{
					pb_VarExists = true;
					return lo_Var.ReadArray(ls_Index);
				}
				else
				{
					pb_VarExists = false;
					return "";
				}
			}
			else
			{
				clsVariable lo_Var = io_ProgramCode.FindGlobalVar(ps_GVar);
			
				if (lo_Var != null)
				{
					pb_VarExists = true;
					return lo_Var.is_Value;
				}
				else
				{
					pb_VarExists = false;
					return "";
				}
			}
		}

		public void ExtFunc_WriteOutputText(string ps_WriteData, bool pb_NewLine)
		{
			if (ilst_Output != null)
			{
				// With pb_NewLine false, the last line is replaced instead, so repeated calls can
				// update one line in place; the first write always adds a line.
				if (pb_NewLine || ilst_Output.Items.Count == 0)
				{
					ilst_Output.Items.Add(ps_WriteData);
					ilst_Output.SelectedIndex = ilst_Output.Items.Count-1;
				}
				else
				{
					ilst_Output.Items[ilst_Output.Items.Count-1] = ps_WriteData;
				}

				// Keeps the window repainting, because the script runs on the UI thread until it
				// ends.
				Application.DoEvents();
			}
		}

		public void ExtFunc_WriteResultText(string ps_WriteData)
		{
			ils_ResultData.Add(ps_WriteData);

			if (ilst_ResultData != null)
			{
				ilst_ResultData.Items.Add(ps_WriteData);
			}
		}

		public string ExtFunc_WriteFileText(int pi_FileHandle, string ps_WriteData, bool pb_NewLine)
		{
			// Handles start at 1: handle 1 uses isw_Writer[0]. Success returns ""; otherwise an
			// error text is returned.
			if (pi_FileHandle >= 1 && pi_FileHandle <= io_ProgramCode.isw_Writer.Length)
			{
				if (io_ProgramCode.isw_Writer[pi_FileHandle-1] != null)
				{
					if (pb_NewLine)
					{
						io_ProgramCode.isw_Writer[pi_FileHandle-1].WriteLine(ps_WriteData);
					}
					else
					{
						io_ProgramCode.isw_Writer[pi_FileHandle-1].Write(ps_WriteData);
					}
					
					return "";
				}
				else
				{
					return "File #" + pi_FileHandle.ToString() + " is not open!";
				}
			}
			else
			{
				return "File handle #" + pi_FileHandle.ToString() + " is invalid!";
			}
		}

        internal void DoExtFunc(object sender, ExternalFunctionEventArgs e)
        { 
            if (ExternalFunctionEvent == null)
            {
                is_Error = "No external function handler defined!";
                return;
            }

            // The handler receives the same event-args object that the program code raised.
            ExternalFunctionEvent(null, e);

        }


        #endregion   
    }
}
