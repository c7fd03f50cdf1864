using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono wants one thread
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norviLio.Tests
{
    /// <summary>
    /// Runs scripts as a host does and answers the dialogs they open.
    /// </summary>
    internal static class clsTestHost
    {
        /// <summary>
        /// Runs the lines into a ListBox of the host's; returns the output lines.
        /// </summary>
        internal static List<string> Run(ScriptingEngine po_SE, out string ps_Error, params string[] pas_Lines)
        {
            ListBox lo_Output = new ListBox();
            ps_Error = po_SE.RunScript(pas_Lines, new List<string>(), false, lo_Output);
            return Lines(lo_Output);
        }

        internal static List<string> Lines(ListBox po_List)
        {
            return po_List.Items.Cast<object>().Select(o => o.ToString()).ToList();
        }

        /// <summary>
        /// Writes the lines as main.bas in a folder of its own, with the given name/text side files.
        /// </summary>
        internal static string WriteScript(string[] pas_Lines, params string[] pas_SideFiles)
        {
            string ls_Dir = Path.Combine(Path.GetTempPath(), "norviLio" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ls_Dir);
            File.WriteAllLines(Path.Combine(ls_Dir, "main.bas"), pas_Lines);
            for (int x = 0; x + 1 < pas_SideFiles.Length; x += 2)
            {
                File.WriteAllText(Path.Combine(ls_Dir, pas_SideFiles[x]), pas_SideFiles[x + 1]);
            }
            return Path.Combine(ls_Dir, "main.bas");
        }

        /// <summary>
        /// Each time a form that pf_Match accepts is shown, pa_Answer handles it (a modal dialog
        /// blocks the test's thread, so a Windows Forms timer answers it). Dispose to stop.
        /// </summary>
        internal static Timer Answer(Func<Form, bool> pf_Match, Action<Form> pa_Answer)
        {
            List<Form> llo_Done = new List<Form>();
            Timer lo_Timer = new Timer();
            lo_Timer.Interval = 50;
            lo_Timer.Tick += (s, e) =>
            {
                foreach (Form lo_Form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (lo_Form.Visible && !llo_Done.Contains(lo_Form) && pf_Match(lo_Form))
                    {
                        llo_Done.Add(lo_Form);
                        pa_Answer(lo_Form);
                    }
                }
            };
            lo_Timer.Start();
            return lo_Timer;
        }

        /// <summary>
        /// Clicks the button with the given text on a message box.
        /// </summary>
        internal static void Click(Form po_Form, string ps_Button)
        {
            po_Form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == ps_Button).PerformClick();
        }
    }
}
