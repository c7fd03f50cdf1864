/*
 * Holds one interpreter variable: its name, the procedure and line given at creation, an initial
 * value and a current value. A name whose first character is "@" marks an array, whose elements
 * live in a Hashtable keyed by the indices joined with commas after spaces and double quotes are
 * stripped. Every ReadArray and WriteArray overload builds its key this way, so a write and a read
 * with the same indices meet on one entry. Elements equal to the initial value are not stored, and
 * reads fall back to the initial value, so the table holds only elements that differ from it.
 */
using System;
using System.Collections;
namespace norviLio
{
    class clsVariable
    {
        internal string             is_Sub;
        internal int                ii_Line;
        internal string             is_Name;
        /// <summary>
        /// For arrays this is both the value returned for an index never written and the value
        /// whose write deletes an entry instead of storing it.
        /// </summary>
        internal string             is_InitValue;
        /// <summary>
        /// Scalar value, which starts equal to the initial value; GetDebugValue returns it
        /// unchanged for non-array names.
        /// </summary>
        internal string             is_Value;
        /// <summary>
        /// Stays null unless the name starts with "@", so ReadArray and WriteArray may only be
        /// called on array variables.
        /// </summary>
        internal Hashtable          iht_Array;
        
        /// <summary>
        /// ps_Var must be at least one character long, since the "@" test calls Substring(0,1),
        /// which throws on an empty string.
        /// </summary>
        internal clsVariable(string ps_Var, string ps_InitValue, string ps_Proc, int pi_Line)
        {
            is_Name         = ps_Var;
            is_InitValue    = ps_InitValue;
            is_Value        = ps_InitValue;
            this.is_Sub     = ps_Proc;
            this.ii_Line    = pi_Line;
            if (ps_Var.Substring(0,1) == "@")
            {
                iht_Array   = new Hashtable();
            }
        }


        /// <summary>
        /// Non-array names return the scalar value. Arrays list each stored element as
        /// (key)="value"; so elements "1,2" holding x and "3" holding "y" give (1,2)="x";(3)="y";
        /// in Hashtable order, which is not defined. An array with no stored elements yields an
        /// empty string.
        /// </summary>
        internal string GetDebugValue()
        {
            if (is_Name.Substring(0, 1) != "@")
            {
                return is_Value;
            }
            string ls_Rtn = "";
            foreach (object lkey in iht_Array.Keys)
            {
                string ls_Val = iht_Array[lkey].ToString();
                // A value of two or more characters already wrapped in double quotes is copied as
                // is; anything else, including a lone quote character, gets quotes added.
                if (ls_Val.Length>1 && ls_Val.Substring(0,1)=="\"" && ls_Val.Substring(ls_Val.Length-1,1)=="\"")
                {
                    ls_Rtn = ls_Rtn + "(" + lkey.ToString() + ")=" + ls_Val + ";";
                }
                else
                {
                    ls_Rtn = ls_Rtn + "(" + lkey.ToString() + ")=\""+ls_Val+"\";";
                }
            }
            return ls_Rtn;
        }

        /// <summary>
        /// Strips spaces and double quotes from the index, so "\"a b\"" and "ab" reach the same
        /// element, and a missing key yields the initial value. The result always comes back
        /// quoted: a value of two or more characters that starts and ends with a quote is returned
        /// unchanged, otherwise quotes are added, so 5 becomes "5".
        /// </summary>
        internal string ReadArray(string ps1)
        {
            string  ls_Rtn = "";
            string  ls_Key = ps1.Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                // The cast holds because WriteArray only stores string values.
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }

        /// <summary>
        /// The indices are joined with a comma before normalising, so ("1", " 2") looks up "1,2"; a
        /// single index "1,2" therefore addresses the same entry. Lookup and quoting match the
        /// one-index overload.
        /// </summary>
        internal string ReadArray(string ps1, string ps2)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }

        /// <summary>
        /// Three-index form; the key is "a,b,c" after normalising, otherwise as the one-index
        /// overload.
        /// </summary>
        internal string ReadArray(string ps1, string ps2,string ps3)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2+ "," + ps3).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }

        /// <summary>
        /// Four-index form, with the same comma-joined key and fallback to the initial value.
        /// </summary>
        internal string ReadArray(string ps1, string ps2, string ps3, string ps4)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }

        /// <summary>
        /// Five-index form, with the same comma-joined key and quoting rule.
        /// </summary>
        internal string ReadArray(string ps1, string ps2, string ps3, string ps4, string ps5)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }

        /// <summary>
        /// Six-index form, with the same comma-joined key and quoting rule.
        /// </summary>
        internal string ReadArray(string ps1, string ps2, string ps3, string ps4, string ps5, string ps6)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5 + "," + ps6).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }
        
        /// <summary>
        /// Seven-index form, with the same comma-joined key and quoting rule.
        /// </summary>
        internal string ReadArray(string ps1, string ps2, string ps3, string ps4, string ps5, string ps6, string ps7)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5 + "," + ps6 + "," + ps7).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }
        
        /// <summary>
        /// Eight-index form, the largest this class offers; the key joins all eight indices with
        /// commas.
        /// </summary>
        internal string ReadArray(string ps1, string ps2, string ps3, string ps4, string ps5, string ps6, string ps7, string ps8)
        {
            string  ls_Rtn = "";
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5 + "," + ps6+ "," + ps7+ "," + ps8).Replace(" ", "").Replace("\"", "");

            if (iht_Array.ContainsKey(ls_Key))
            {
                ls_Rtn = (String)iht_Array[ls_Key];
            }
            else
            {
                ls_Rtn = is_InitValue;
            }
            if (ls_Rtn.Length > 1 && ls_Rtn.Substring(0, 1) == "\"" && ls_Rtn.Substring(ls_Rtn.Length - 1, 1) == "\"")
            {
                return ls_Rtn;
            }
            else
            {
                return "\"" + ls_Rtn + "\"";
            }
        }

        /// <summary>
        /// Uses the same normalised key as ReadArray. Any existing entry is removed first because
        /// Hashtable.Add throws on a duplicate key. The value is added only if it differs from the
        /// initial value by ordinal string comparison, so writing the initial value just deletes
        /// the entry and a later read still returns it through the fallback. A value that differs
        /// only by surrounding quotes counts as different and is stored.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1)
        {
            string  ls_Key = ps1.Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }

        /// <summary>
        /// Two-index write; the key is ps1,ps2 after stripping spaces and quotes, matching
        /// ReadArray(ps1, ps2).
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2)
        {
            string  ls_Key = (ps1 + "," + ps2).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }
        /// <summary>
        /// Three-index write, with the same remove-then-add order and initial-value check.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2, string ps3)
        {
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }
        
        /// <summary>
        /// Four-index write, with the same remove-then-add order and initial-value check.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2, string ps3, string ps4)
        {
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }
        /// <summary>
        /// Five-index write, with the same remove-then-add order and initial-value check.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2, string ps3, string ps4, string ps5)
        {
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }
        /// <summary>
        /// Six-index write, with the same remove-then-add order and initial-value check.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2, string ps3, string ps4, string ps5, string ps6)
        {
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5 + "," + ps6).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }
        /// <summary>
        /// Seven-index write, with the same remove-then-add order and initial-value check.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2, string ps3, string ps4, string ps5, string ps6, string ps7)
        {
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5 + "," + ps6 + "," + ps7).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }
        /// <summary>
        /// Eight-index write, pairing with the eight-index ReadArray through the same comma-joined
        /// key.
        /// </summary>
        internal void WriteArray(string ps_Val, string ps1, string ps2, string ps3, string ps4, string ps5, string ps6, string ps7, string ps8)
        {
            string  ls_Key = (ps1 + "," + ps2 + "," + ps3 + "," + ps4 + "," + ps5 + "," + ps6 + "," + ps7 + "," + ps8).Replace(" ", "").Replace("\"", ""); 

            if (iht_Array.ContainsKey(ls_Key))
            {
                iht_Array.Remove(ls_Key);
            }
            if (ps_Val != is_InitValue)
            {
                iht_Array.Add(ls_Key, ps_Val);
            }
        }

    }
}
