/*
 * Runs one script through a ScriptingEngine from the command line and prints what it produced.
 * Arguments after the path become globals when they hold '=' past their first character; any other
 * argument sets the mode, and the last one wins. After the run, the output lines, the result lines
 * and then OK or the error go to the console. The exit code is 0 for an empty error, 1 otherwise,
 * and 2 with no arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace norviLio
{
    /// <summary>
    /// Example host: RunScript.exe script [list|window|debug] [NAME=value ...]. It offers the
    /// script one external function, CONSOLE.WRITE(text).
    /// </summary>
    internal static class clsRunScript
    {
        private static ScriptingEngine io_SE = new ScriptingEngine();

        [STAThread]
        private static int Main(string[] pas_Args)
        {
            if (pas_Args.Length == 0)
            {
                Console.WriteLine("Usage: RunScript.exe <script> [list|window|debug] [NAME=value ...]");
                return 2;
            }

            string ls_Mode = "list";
            List<string> lls_Globals = new List<string>();
            for (int x = 1; x < pas_Args.Length; x++)
            {
                // An '=' at index 0 does not count, so "=x" is taken as a mode while "N=5" is a
                // global.
                if (pas_Args[x].IndexOf('=') > 0)
                {
                    lls_Globals.Add(pas_Args[x]);
                }
                else
                {
                    ls_Mode = pas_Args[x].ToLower();
                }
            }

            io_SE.ExternalFunctionEvent += new ExternalFunctionEventHandler(DoExtFunc);

            // list: the host's own ListBox; window: none, so the engine shows its window
            ListBox lo_Output = ls_Mode == "list" ? new ListBox() : null;
            // Only "debug" turns on debugging; for "window" or any other word the output ListBox
            // is null.
            string ls_Error = io_SE.RunScript(pas_Args[0], lls_Globals, ls_Mode == "debug", lo_Output);

            if (io_SE.GetOutputData != null)
            {
                foreach (object lo_Line in io_SE.GetOutputData.Items)
                {
                    Console.WriteLine(lo_Line);
                }
            }
            foreach (string ls_Line in io_SE.GetResultData)
            {
                Console.WriteLine("RESULT: " + ls_Line);
            }
            Console.WriteLine(ls_Error == "" ? "OK" : "ERROR: " + ls_Error);

            return ls_Error == "" ? 0 : 1;
        }

        private static void DoExtFunc(object sender, ExternalFunctionEventArgs e)
        {
            if (e.FunctionName == "CONSOLE.WRITE")
            {
                string ls_Text = e.ParmsList.Count > 0 ? e.ParmsList[0].Trim() : "";
                // A lone quote character is left as it is, since stripping needs a quote at both
                // ends; "hi" with its quotes prints as hi.
                if (ls_Text.Length > 1 && ls_Text.StartsWith("\"") && ls_Text.EndsWith("\""))
                {
                    ls_Text = ls_Text.Substring(1, ls_Text.Length - 2);
                }
                Console.WriteLine(ls_Text);
                // Each branch answers the call through the engine; only the unknown-name branch
                // passes a message as the second argument.
                io_SE.ExtFunc_SetReturnCode("", "");
            }
            else
            {
                io_SE.ExtFunc_SetReturnCode("", "Unknown external function: " + e.FunctionName);
            }
        }
    }
}
