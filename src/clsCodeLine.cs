/*
 * Holds one line of text with its line number and breakpoint flag, all set together by the
 * constructor.
 */
namespace norviLio
{
    class clsCodeLine
    {
        internal string is_CodeData = "";
        /// <summary>
        /// The constructor never sets this, so it stays -1.
        /// </summary>
        internal int ii_Level = -1;
        internal int ii_DebugLine = -1;
        internal bool ib_Breakpoint;

        internal clsCodeLine(string ps_Dat, int pi_Line, bool pb_Breakpoint)
        {
            this.is_CodeData    = ps_Dat;
            this.ii_DebugLine = pi_Line;
            this.ib_Breakpoint = pb_Breakpoint;
        }
    }
}
