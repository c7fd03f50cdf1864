/*
 * Holds one sub definition: its name, type, parameter list and line. The error label starts empty
 * and the flag starts false. The parameter list and both local-variable collections start empty,
 * so callers can add to them without a null check.
 */
using System.Collections;
using System.Collections.Generic;

namespace norviLio
{
    class clsSubDefs
    {
        internal string                   is_Name;
        internal string                   is_Type;
        internal List<string>             ils_Parms;
        internal int                      ii_Line;
        internal string                   is_ErrorLabel       = "";
        internal bool                     ib_Error2Caller     = false;
        internal Hashtable                iht_LVars           = new Hashtable();
        internal List<string>             ils_LVars           = new List<string>();

        internal clsSubDefs()
        {
            ils_Parms           = new List<string>();
        }
    }
}
