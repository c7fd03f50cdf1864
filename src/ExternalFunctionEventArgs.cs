using System;
using System.Collections.Generic;

namespace norviLio
{
    /// <summary>
    /// Simple event arguments class to pass
    /// back to the parser and in turn the calling
    /// code the name of the function the parser
    /// encountered that it doesn't understand.
    /// </summary>
    public class ExternalFunctionEventArgs : EventArgs
    {
        // Backing field
        private string sFunctionName;
        /// <summary>
        /// This holds the parameter list the caller passed in, so changes the handler makes to the
        /// list can be seen by the caller.
        /// </summary>
        private List<string> lsParms;
        
        /// <summary>
        /// The name of a function the parser doesn't recognise.
        /// </summary>
        public string FunctionName
        {
            get { return sFunctionName; }
            set { sFunctionName = value; }
        }

        /// <summary>
        /// The parameters given to the unrecognised function, as strings. This can be null if the
        /// caller passed null.
        /// </summary>
        public List<string> ParmsList
        {
            get { return lsParms; }
            set { lsParms = value; }
        }
        
        /// <summary>
        /// Constructor for the EventArgs
        /// </summary>
        /// <param name="_sFuncName">Name of the function the parser
        /// encountered and doesn't understand.</param>
        /// <param name="_lsParms">Parameters passed to the function.</param>
        /// <remarks>
        /// The calling code can evaluate this function name along
        /// with any parameters and return a value as appropriate
        /// for the function.
        /// </remarks>
        public ExternalFunctionEventArgs(string _sFuncName, List<string> _lsParms)
        {
            this.sFunctionName   = _sFuncName;
            this.lsParms         = _lsParms;
        }
    }
}
