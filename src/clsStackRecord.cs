/*
 * Bundles a parent name, a type, a line number, a procedure name, a step held as a double and a
 * clsSubDefs reference into one record. The constructor copies each argument into its field
 * unchanged.
 */
namespace norviLio
{
    class clsStackRecord
    {
        internal string     sType;
        internal string     sProc;
        internal string     sParent;
        internal int        iLine;
        internal double     dStep;
        internal clsSubDefs cSub;

        internal clsStackRecord(string _sParent, string _sType, int _iLine, string _sProc, double _dStep,clsSubDefs _cSub)
        {
            this.sParent    = _sParent;
            this.sType      = _sType;
            this.iLine      = _iLine;
            this.sProc      = _sProc;
            this.dStep      = _dStep;
            this.cSub       = _cSub;
        }
    }
}
