/*
 * Evaluates one script expression in place inside a shared token list, shrinking a token range
 * down to its result while tracking where the range now ends. FktParse first recurses into every
 * bracketed argument and comma-separated piece. It then folds unary signs into their operands and
 * replaces built-in functions, array reads and user or external function calls with value tokens.
 * Finally it applies the operators in fixed precedence passes: ^, then * and /, then + and -, then
 * &, then comparisons, then ?, then |. Each reduction writes its result into the leftmost slot,
 * deletes the consumed tokens through KillTokens and lowers pi_ToRC by the same count. Errors
 * travel back through the ref string ps_Error, and file slots, variables and dialogs are reached
 * through the ScriptingEngine reference that nested parsers share.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

namespace norviLio
{
    /// <summary>
    /// Keeps no expression state between calls: the token list, range bounds and error text all
    /// come in by reference. Nested evaluations create a fresh instance that shares only io_SE.
    /// </summary>
    class clsFktParse
    {
        /// <summary>
        /// Engine reference that supplies FindVar, IsNumeric, the numbered file reader and writer
        /// slots, ReadFile, the input-box result and the debugging flag. It has to be set before
        /// FktParse reaches any of these, and the bracket recursion copies it into each child
        /// parser.
        /// </summary>
        internal ScriptingEngine io_SE;

        /// <summary>
        /// Static, so all instances share one generator and every RND call in the process draws
        /// from a single sequence rather than reseeding per parser object.
        /// </summary>
        static Random mo_Random = new Random();

        /// <summary>
        /// Reduces the tokens from pi_FromTok through pi_ToTok in place in pls_Tokens; on return
        /// pi_ToRC holds the index of the last token still inside the range, which lets a caller
        /// work out how many tokens were removed. When every operator and function finds its
        /// operands, the range ends as one token, quoted for strings and bare for most numbers.
        /// pht_Subs maps upper-case names to sub definitions, po_ActiveSub supplies the line for
        /// new function locals, pi_PC is checked after user function calls, and lb_RefreshVars is
        /// set when SPLIT or READFILE fill an array.
        /// </summary>
        internal void FktParse(int pi_FromTok, int pi_ToTok, ref int pi_ToRC, ref List<string> pls_Tokens, ref string ps_Error, ref Hashtable pht_Subs,
            ref clsSubDefs po_ActiveSub, ref int pi_PC, ref bool lb_RefreshVars)
        {
            // pi_ToRC starts at the given end and drops with every reduction below. The loops
            // compare against it rather than pi_ToTok, because tokens beyond the shrinking range
            // belong to the caller and must not be touched.
            pi_ToRC = pi_ToTok;

            // Step 1: evaluate functions inside brackets

            int iScanPos, iCount, iCloseBracketPos;
            // tok2 is reused as a scratch copy of a neighbouring token in the bracket scan and in
            // the sign merge.
            string tok2;
            // Each "(" or "," opens a sub-range that ends at its matching ")" or at the next ","
            // on the same bracket level, and that sub-range is evaluated by a recursive call. As a
            // result, each function argument is normally a single token by the time functions are
            // resolved. Example: in LEFT ( "abc" , 1 + 1 ) the "(" yields the range "abc", and the
            // comma yields 1 + 1, which collapses to 2.
            for (iScanPos = pi_FromTok; iScanPos <= pi_ToRC; iScanPos++)
            {
                // A comma is treated like an opening bracket so that each argument after the first
                // is evaluated on its own, stopping at the next comma or at the call's closing
                // bracket.
                if (pls_Tokens[iScanPos] == "(" || pls_Tokens[iScanPos] == ",")
                {
                    // check for function within brackets ( )
                    iCount = 1;
                    // -1 means no end found yet. iCount counts nesting and starts at 1 for the
                    // opener itself, so the end is a ")" that brings the count below 1 or a ","
                    // while the count is exactly 1.
                    iCloseBracketPos = -1;
                    for (int jj = iScanPos + 1; jj <= pi_ToRC; jj++)
                    {
                        // The scan stays within pi_ToRC, so an opener without an end inside the
                        // current range gets no recursive evaluation.
                        tok2 = pls_Tokens[jj];
                        switch (tok2)
                        {
                            case "(":
                                iCount += 1;
                                // Skips the end check below, since an opening bracket can never
                                // end the sub-range.
                                continue;
                            case ")":
                                iCount -= 1;
                                // The count drops below 1 only at the bracket closing the opener's
                                // level, so the ")" of nested calls is passed over. For a comma
                                // opener, this is the bracket that closes the enclosing call and
                                // ends the last argument.
                                if (iCount < 1)
                                {
                                    iCloseBracketPos = jj;
                                }
                                break;
                            case ",":
                                // A comma counts only on the opener's own level; commas inside
                                // nested calls such as MID ( a , F ( b , c ) ) are left to the
                                // nested recursion.
                                if (iCount == 1)
                                {
                                    iCloseBracketPos = jj;
                                }
                                break;
                        }
                        if (iCloseBracketPos >= 0)
                        {
                            break;
                        }
                    }
                    // Without an end inside the range, nothing is evaluated for this opener and
                    // the scan moves on.
                    if (iCloseBracketPos >= 0)
                    {
                        // The child parser gets the same engine, token list, error string and sub
                        // table; iNew receives its final end index.
                        clsFktParse lo_Fkt = new clsFktParse();
                        lo_Fkt.io_SE = this.io_SE;
                        int iNew = 0;
                        lo_Fkt.FktParse(iScanPos + 1, (iCloseBracketPos - 1), ref iNew, ref pls_Tokens, ref ps_Error, ref pht_Subs, ref po_ActiveSub, ref pi_PC, ref lb_RefreshVars);
                        // An error from an argument stops this call at once and leaves the partly
                        // reduced tokens as they are.
                        if (ps_Error != "")
                        {
                            return;
                        }
                        // The child shrank its range from iCloseBracketPos - 1 down to iNew, so
                        // the outer end moves left by the same amount. Example: a sub-range 4 to 6
                        // holding 1 + 1 reduces to the single token 2 at index 4, so pi_ToRC drops
                        // by 2.
                        pi_ToRC -= (iCloseBracketPos - 1 - iNew);
                    }
                }
            }

            // Step 2 concatenate + or - to digits or variables

            for (int ip = pi_FromTok; ip < pi_ToRC; ip++)
            {
                // A + or - becomes a sign glued onto the following token when it is first in the
                // range or follows an operator, "(" or ",". The loop stops before the last token,
                // so ip + 1 always exists. Example: 3 * - 2 becomes 3 * -2, while in 5 - 3 the
                // minus follows a number and stays an operator.
                if (pls_Tokens[ip] == "+" || pls_Tokens[ip] == "-")
                {
                    // At the range start the sign is glued without checking the next token, so -
                    // ABS ( x ) becomes -ABS ( x ). The function pass then reads that as a negated
                    // call.
                    if (ip == pi_FromTok)
                    {
                        pls_Tokens[ip] = pls_Tokens[ip] + pls_Tokens[ip + 1];
                        KillTokens(ip + 1, 1, ref pls_Tokens);
                        pi_ToRC--;
                        continue;
                    }
                    // Only the token just before the sign decides whether it is unary; a number,
                    // name, string or ")" there keeps it as a binary operator.
                    tok2 = pls_Tokens[ip - 1];
                    switch (tok2)
                    {
                        case "+":
                        case "-":
                        case "*":
                        case "/":
                        case "^":
                        case "&":
                        case "<":
                        case ">":
                        case "=":
                        case "<>":
                        case "<=":
                        case ">=":
                        case "?":
                        case "|":
                        case "(":
                        case ",":
                            // A sign directly before ")" or "," has no operand to attach to and is
                            // left alone.
                            if (pls_Tokens[ip + 1] != ")" && pls_Tokens[ip + 1] != ",")
                            {
                                pls_Tokens[ip] = pls_Tokens[ip] + pls_Tokens[ip + 1];
                                // The operand has been merged into the sign token, so its own slot
                                // is removed and the range end moves left by one.
                                KillTokens(ip + 1, 1, ref pls_Tokens);
                                pi_ToRC--;
                            }
                            break;
                    }
                }
            }

            // Step 3 evaluate functions (from left to right)

            for (int iOuter = pi_FromTok; iOuter < pi_ToRC - 2; iOuter++)
            {
                // Names are matched in upper case, so abs and Abs resolve like ABS. The loop bound
                // leaves room for at least "(" argument ")" after a name.
                string lsFunc = pls_Tokens[iOuter].ToUpper();
                // A merged leading sign is split off into ldNeg. Numeric functions multiply their
                // result by it, while string functions reject a negative sign with a presign
                // error. A leading "+" is simply dropped. The Length > 1 test keeps a lone "-"
                // operator from being read as a signed name.
                double ldNeg = 1.0;
                if (lsFunc.Length > 1 && lsFunc.Substring(0, 1) == "-")
                {
                    ldNeg = -1.0;
                    lsFunc = lsFunc.Substring(1);
                }
                else if (lsFunc.Length > 1 && lsFunc.Substring(0, 1) == "+")
                {
                    lsFunc = lsFunc.Substring(1);
                }

                // Scratch holders filled by the Parm helpers; each loop iteration starts them
                // fresh.
                double ld_Num = 0;    // numeric parameter1
                double ld_Num2 = 0;   // numeric parameter2
                string ls_Str = "";    // string parameter1
                string ls_Str2 = "";    // string parameter2
                string ls_Str3 = "";    // string parameter3
                // Set from GetParmCount. A case evaluates only when the count matches; otherwise
                // GetParmCount has already set ps_Error, the tokens stay, and the error return
                // after this loop ends the call.
                int iParmCount = 0;

                switch (lsFunc)
                {
                    case "+":
                    case "-":
                    case "*":
                    case "/":
                    case "^":
                    case "&":
                    case "?":
                    case "|":
                    case "(":
                    case ")":
                    case "<":
                    case ">":
                    case "=":
                    case "<>":
                    case "<=":
                    case ">=":
                        // Operators and brackets are not functions, so nothing happens and the
                        // scan moves to the next token.
                        break;

                    case "ABS":
                        // The one-argument numeric pattern repeated by the cases below:
                        // GetParmCount checks the shape NAME ( arg ), Parm1N parses the argument,
                        // the result replaces the name token, and KillTokens deletes "(", the
                        // argument and ")". Example: -ABS ( -4 ) leaves the single token -4.
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "ABS", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Results are formatted with the invariant number format so that
                                // DoubleVal, which parses with the invariant culture, reads them
                                // back the same way in later passes.
                                pls_Tokens[iOuter] = (ldNeg * Math.Abs(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in ABS function";
                            }
                            // The tokens are removed even when the calculation failed, so the
                            // range bookkeeping stays consistent while the error is returned.
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "INT":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "INT", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Math.Floor rounds toward negative infinity: INT ( -2.5 ) gives
                                // -3, whereas FIX below truncates toward zero and gives -2.
                                pls_Tokens[iOuter] = (ldNeg * Math.Floor(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in INT function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "FIX":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "FIX", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Math.Truncate drops the fraction toward zero, so FIX ( 2.9 )
                                // gives 2 and FIX ( -2.9 ) gives -2.
                                pls_Tokens[iOuter] = (ldNeg * Math.Truncate(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in FIX function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "SQR":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "SQR", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Math.Sqrt of a negative number returns NaN instead of throwing,
                                // so the token becomes NaN and the catch is not reached. LOG and
                                // LOG10 likewise give NaN or negative infinity for input outside
                                // their domain.
                                pls_Tokens[iOuter] = (ldNeg * Math.Sqrt(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in SQR function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "LOG":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "LOG", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Math.Log is the natural logarithm; base 10 is the separate LOG10
                                // case below.
                                pls_Tokens[iOuter] = (ldNeg * Math.Log(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in LOG function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "LOG10":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "LOG10", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                pls_Tokens[iOuter] = (ldNeg * Math.Log10(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in LOG10 function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "EXP":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "EXP", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                pls_Tokens[iOuter] = (ldNeg * Math.Exp(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in EXP function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "SIN":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "SIN", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // SIN, COS, TAN and ATN work in radians, following Math.
                                pls_Tokens[iOuter] = (ldNeg * Math.Sin(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in SIN function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "COS":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "COS", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                pls_Tokens[iOuter] = (ldNeg * Math.Cos(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in COS function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "TAN":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "TAN", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                pls_Tokens[iOuter] = (ldNeg * Math.Tan(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in TAN function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "ATN":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "ATN", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                pls_Tokens[iOuter] = (ldNeg * Math.Atan(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in ATN function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "RND":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "RND", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // NextDouble returns a value from 0 up to but not including 1, so
                                // RND ( n ) scales that range to n. For example, RND ( 10 ) can
                                // give 7.3 but never 10.
                                pls_Tokens[iOuter] = (ldNeg * ld_Num * mo_Random.NextDouble()).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in RND function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "SGN":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "SGN", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Math.Sign yields -1, 0 or 1, which is multiplied by ldNeg as a
                                // double before formatting.
                                pls_Tokens[iOuter] = (ldNeg * Math.Sign(ld_Num)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in SGN function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "ROUND":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "ROUND", ref ps_Error);
                        // The two-argument numeric pattern: NAME ( x , d ) occupies five tokens
                        // after the name, hence the reduction by 5. Parm2N parses both parts and
                        // leaves 0 for text that does not parse.
                        if (iParmCount == 2 && Parm2N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num, ref ld_Num2))
                        {
                            try
                            {
                                // The digit count is truncated to int. Math.Round rounds a half to
                                // the nearest even digit by default, so ROUND ( 2.5 , 0 ) gives 2
                                // and ROUND ( 3.5 , 0 ) gives 4. A digit count outside 0 to 15
                                // throws and is reported as an argument error.
                                pls_Tokens[iOuter] = (ldNeg * Math.Round(ld_Num, (int)ld_Num2)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in ROUND function";
                            }
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "VAL":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "VAL", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            try
                            {
                                bool lb_DecFound = false;
                                bool lb_Neg = false;

                                // Reads the longest leading number: an optional minus after
                                // trimming, then digits with at most one decimal point, stopping
                                // at the first other character. Example: VAL ( " -12.5abc" ) keeps
                                // 12.5 and negates it to -12.5, and "1.2.3" stops at the second
                                // point and yields 1.2.
                                ls_Str = ls_Str.Trim();
                                if (ls_Str.Length > 0 && ls_Str.Substring(0,1) == "-")
                                {
                                    lb_Neg = true;
                                    ls_Str = ls_Str.Substring(1);
                                }
                                char[] lca_Str = ls_Str.ToCharArray();
                                // iCount is reused as the scan index and ends as the length of the
                                // numeric prefix. A string with no leading digits gives an empty
                                // prefix, which DoubleVal turns into 0.
                                for (iCount = 0; iCount < ls_Str.Length; iCount++)
                                {
                                    if (lca_Str[iCount] == '.')
                                    {
                                        if (lb_DecFound)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            lb_DecFound = true;
                                        }
                                    }
                                    else if (lca_Str[iCount] < '0' || lca_Str[iCount] > '9')
                                    {
                                        break;
                                    }
                                }
                                ld_Num = DoubleVal(ls_Str.Substring(0, iCount)) * (lb_Neg ? -1 : 1);
                                pls_Tokens[iOuter] = (ldNeg * ld_Num).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in VAL function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "LEN":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "LEN", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            try
                            {
                                // The length is of the quote-stripped argument, so LEN ( "abc" )
                                // gives 3.
                                pls_Tokens[iOuter] = (ldNeg * ls_Str.Length).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in LEN function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "INSTR":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "INSTR", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            try
                            {
                                // IndexOf is zero-based and returns -1 when there is no match, so
                                // adding 1 gives a one-based position with 0 for no match; INSTR (
                                // "hello" , "l" ) gives 3. This number is written inside quotes,
                                // unlike most numeric results.
                                pls_Tokens[iOuter] = "\"" + (ldNeg * (ls_Str.IndexOf(ls_Str2) + 1)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
                            }
                            catch
                            {
                                ps_Error = "Argument error in INSTR function";
                            }
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "INSTRREV":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "INSTRREV", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            try
                            {
                                // LastIndexOf finds the final occurrence, so INSTRREV ( "hello" ,
                                // "l" ) gives 4, and no match gives 0.
                                pls_Tokens[iOuter] = "\"" + (ldNeg * (ls_Str.LastIndexOf(ls_Str2) + 1)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"";
                            }
                            catch
                            {
                                ps_Error = "Argument error in INSTRREV function";
                            }
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "ASC":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "ASC", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            try
                            {
                                char[] lca_Str = ls_Str.ToCharArray();
                                // Returns the character code of the first character as a number.
                                // An empty string makes the index throw, which is reported as an
                                // argument error.
                                pls_Tokens[iOuter] = (ldNeg * lca_Str[0]).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            }
                            catch
                            {
                                ps_Error = "Argument error in ASC function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "CHR":
                    case "CHR$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "CHR", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // The double is cast straight to char, so a fractional code is
                                // truncated: CHR ( 65.9 ) gives the same character as CHR ( 65 ).
                                pls_Tokens[iOuter] = "\"" + ((char)ld_Num).ToString() + "\"";
                            }
                            catch
                            {
                                ps_Error = "Argument error in CHR function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "SPACE":
                    case "SPACE$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "SPACE", ref ps_Error);
                        if (iParmCount == 1 && Parm1N(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ld_Num))
                        {
                            try
                            {
                                // Builds n spaces by doubling a one-space string until it is at
                                // least n long and then cutting it. Example: n = 5 grows through
                                // lengths 1, 2, 4 and 8 and is cut to 5. n = 0 gives an empty
                                // string, and a negative n makes Substring throw, reported as an
                                // argument error.
                                ls_Str = " ";
                                while (ls_Str.Length < ld_Num)
                                {
                                    ls_Str += ls_Str;
                                }
                                pls_Tokens[iOuter] = "\"" + ls_Str.Substring(0, (int)ld_Num) + "\"";
                            }
                            catch
                            {
                                ps_Error = "Argument error in SPACE function";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "STRING":
                    case "STRING$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "STRING", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            try
                            {
                                // The first argument is the repeat count, multiplied by the
                                // pattern length to get the target length; the pattern is then
                                // doubled and cut. Example: STRING ( 3 , "ab" ) targets 6
                                // characters, grows ab, abab, abababab and is cut to ababab. A
                                // non-numeric count makes double.Parse throw into the catch.
                                ld_Num = double.Parse(ls_Str, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) * ls_Str2.Length;
                                ls_Str = ls_Str2;
                                while (ls_Str.Length < ld_Num)
                                {
                                    ls_Str += ls_Str;
                                }
                                pls_Tokens[iOuter] = "\"" + ls_Str.Substring(0, (int)ld_Num) + "\"";
                            }
                            catch
                            {
                                ps_Error = "Argument error in STRING function";
                            }
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "TRIM":
                    case "TRIM$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "TRIM", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            // String results cannot be negated. The error is recorded but the
                            // tokens are still removed, and the non-empty error ends the call
                            // after the function pass.
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                            }
                            else
                            {
                                try
                                {
                                    // String results are re-wrapped in quotes so that later passes
                                    // recognise them as text.
                                    pls_Tokens[iOuter] = "\"" + ls_Str.Trim() + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in TRIM function";
                                }
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "LTRIM":
                    case "LTRIM$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "LTRIM", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                            }
                            else
                            {
                                try
                                {
                                    // TrimStart removes leading white space only, and TrimEnd in
                                    // RTRIM removes trailing white space only.
                                    pls_Tokens[iOuter] = "\"" + ls_Str.TrimStart() + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in LTRIM function";
                                }
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "RTRIM":
                    case "RTRIM$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "RTRIM", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                            }
                            else
                            {
                                try
                                {
                                    pls_Tokens[iOuter] = "\"" + ls_Str.TrimEnd() + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in RTRIM function";
                                }
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "UCASE":
                    case "UCASE$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "UCASE", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                            }
                            else
                            {
                                try
                                {
                                    // ToUpper and ToLower use the current culture's casing rules.
                                    pls_Tokens[iOuter] = "\"" + ls_Str.ToUpper() + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in UCASE function";
                                }
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "LCASE":
                    case "LCASE$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "LCASE", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                            }
                            else
                            {
                                try
                                {
                                    pls_Tokens[iOuter] = "\"" + ls_Str.ToLower() + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in LCASE function";
                                }
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "LEFT":
                    case "LEFT$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "LEFT", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                                // Here the presign error skips the token removal; the non-empty
                                // ps_Error still ends the call after the function pass.
                                continue;
                            }
                            else
                            {
                                try
                                {
                                    // The length arrives as text from Parm2S and is parsed with
                                    // DoubleVal. A length beyond the string returns the whole
                                    // string, so LEFT ( "hello" , 9 ) gives "hello" and LEFT (
                                    // "hello" , 2 ) gives "he". A negative length makes Substring
                                    // throw into the catch.
                                    ld_Num2 = DoubleVal(ls_Str2);
                                    if (ld_Num2 > ls_Str.Length)
                                    {
                                        pls_Tokens[iOuter] = "\"" + ls_Str + "\"";
                                    }
                                    else
                                    {
                                        pls_Tokens[iOuter] = "\"" + ls_Str.Substring(0, (int)ld_Num2) + "\"";
                                    }
                                }
                                catch
                                {
                                    ps_Error = "Argument error in LEFT function";
                                }
                            }
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "RIGHT":
                    case "RIGHT$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "RIGHT", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                                continue;
                            }
                            else
                            {
                                try
                                {
                                    ld_Num2 = DoubleVal(ls_Str2);
                                    if (ld_Num2 > ls_Str.Length)
                                    {
                                        pls_Tokens[iOuter] = "\"" + ls_Str + "\"";
                                    }
                                    else
                                    {
                                        // Takes the last n characters: RIGHT ( "hello" , 3 )
                                        // starts at 5 - 3 = 2 and gives "llo".
                                        pls_Tokens[iOuter] = "\"" + ls_Str.Substring(ls_Str.Length - (int)ld_Num2) + "\"";
                                    }
                                }
                                catch
                                {
                                    ps_Error = "Argument error in RIGHT function";
                                }
                            }
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "MID":
                    case "MID$":
                        // A wanted count of -1 lets GetParmCount accept any number of arguments,
                        // and the two- and three-argument forms are told apart below. The sign
                        // check comes first, so a negated MID is rejected whatever its arguments.
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, -1, "MID", ref ps_Error);
                        if (ldNeg == -1)
                        {
                            ps_Error = "Presign error: String function";
                        }
                        else if (iParmCount == 2)
                        {
                            if (Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                            {
                                try
                                {
                                    ld_Num2 = DoubleVal(ls_Str2);
                                    // The start is one-based, so MID ( "hello" , 2 ) drops one
                                    // character and gives "ello". A start of 0, or more than one
                                    // past the length, throws into the catch.
                                    pls_Tokens[iOuter] = "\"" + ls_Str.Substring((int)ld_Num2 - 1) + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in MID function";
                                }
                                pi_ToRC -= 5;
                                KillTokens(iOuter + 1, 5, ref pls_Tokens);
                            }
                        }
                        else if (iParmCount == 3)
                        {
                            if (Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                            {
                                try
                                {
                                    ld_Num2 = DoubleVal(ls_Str2);
                                    ld_Num = DoubleVal(ls_Str3);
                                    // MID ( "hello" , 2 , 3 ) gives "ell". A count running past
                                    // the end throws here, unlike LEFT and RIGHT, which return the
                                    // whole string when the length is too large.
                                    pls_Tokens[iOuter] = "\"" + ls_Str.Substring((int)ld_Num2 - 1, (int)ld_Num) + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in MID function";
                                }
                                pi_ToRC -= 7;
                                KillTokens(iOuter + 1, 7, ref pls_Tokens);
                            }
                        }
                        else
                        {
                            // This branch and the presign branch leave the tokens in place; the
                            // error ends the call after the function pass.
                            ps_Error = "Invalid parameter count in function MID";
                        }
                        continue;

                    case "REPLACE":
                    case "REPLACE$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 3, "REPLACE", ref ps_Error);
                        if (iParmCount == 3 && Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                        {
                            if (ldNeg == -1)
                            {
                                ps_Error = "Presign error: String function";
                                continue;
                            }
                            else
                            {
                                try
                                {
                                    // Replaces every occurrence of the second argument with the
                                    // third. An empty search string makes string.Replace throw,
                                    // which is reported as an argument error.
                                    pls_Tokens[iOuter] = "\"" + ls_Str.Replace(ls_Str2, ls_Str3) + "\"";
                                }
                                catch
                                {
                                    ps_Error = "Argument error in REPLACE function";
                                }
                            }
                            pi_ToRC -= 7;
                            KillTokens(iOuter + 1, 7, ref pls_Tokens);
                        }
                        continue;

                    case "INPUTBOX":
                    case "INPUTBOX$":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 3, "INPUTBOX", ref ps_Error);
                        if (iParmCount == 3 && Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                        {
                            // The arguments are prompt, window title and default text.
                            // io_SE.is_InputBox is cleared before the modal dialog and read after
                            // it closes, so a dialog that leaves it untouched yields an empty
                            // string token.
                            frmInputBox lo_InputBox = new frmInputBox();
                            lo_InputBox.lblPrompt.Text = ls_Str;
                            lo_InputBox.Text = ls_Str2;
                            lo_InputBox.txtInput.Text = ls_Str3;
                            lo_InputBox.io_SE = io_SE;
                            io_SE.is_InputBox = "";
                            lo_InputBox.ShowDialog();
                            // A form shown with ShowDialog is not disposed when it closes, so it
                            // is disposed here; the answer is then read from the engine, not from
                            // the form.
                            lo_InputBox.Dispose();
                            pls_Tokens[iOuter] = "\"" + io_SE.is_InputBox + "\"";
                            pi_ToRC -= 7;
                            KillTokens(iOuter + 1, 7, ref pls_Tokens);
                        }
                        continue;

                    case "MSGBOX":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 3, "MSGBOX", ref ps_Error);
                        if (iParmCount == 3 && Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                        {
                            // The third argument is a style code read by position. Padding it with
                            // three spaces keeps the three Substring calls in range for shorter
                            // codes, and a missing position falls to the default case. Example:
                            // "QY2" selects the question icon, Yes/No/Cancel buttons and the
                            // second button as default, while an empty code gives a plain OK box.
                            ls_Str3 = ls_Str3 + "   ";
                            MessageBoxIcon loIcon;
                            MessageBoxButtons loButtons;
                            DialogResult loRes;
                            // Only the icon letter is upper-cased; the button letter below is
                            // case-sensitive, with "y" meaning Yes/No and "Y" meaning
                            // Yes/No/Cancel.
                            switch (ls_Str3.Substring(0, 1).ToUpper())
                            {
                                case "I":
                                    loIcon = MessageBoxIcon.Information;
                                    break;
                                case "Q":
                                case "?":
                                    loIcon = MessageBoxIcon.Question;
                                    break;
                                case "W":
                                case "!":
                                    loIcon = MessageBoxIcon.Warning;
                                    break;
                                case "E":
                                case "X":
                                    loIcon = MessageBoxIcon.Error;
                                    break;
                                default:
                                    loIcon = MessageBoxIcon.None;
                                    break;
                            }
                            switch (ls_Str3.Substring(1, 1))
                            {
                                case "O":
                                    loButtons = MessageBoxButtons.OKCancel;
                                    break;
                                case "R":
                                    loButtons = MessageBoxButtons.RetryCancel;
                                    break;
                                case "y":
                                    loButtons = MessageBoxButtons.YesNo;
                                    break;
                                case "Y":
                                    loButtons = MessageBoxButtons.YesNoCancel;
                                    break;
                                case "A":
                                    loButtons = MessageBoxButtons.AbortRetryIgnore;
                                    break;
                                default:
                                    loButtons = MessageBoxButtons.OK;
                                    break;
                            }
                            // The third letter picks the default button; without "1", "2" or "3"
                            // the MessageBox overload without a default button is used.
                            switch (ls_Str3.Substring(2, 1))
                            {
                                case "1":
                                    loRes = MessageBox.Show(ls_Str, ls_Str2, loButtons, loIcon, MessageBoxDefaultButton.Button1);
                                    break;
                                case "2":
                                    loRes = MessageBox.Show(ls_Str, ls_Str2, loButtons, loIcon, MessageBoxDefaultButton.Button2);
                                    break;
                                case "3":
                                    loRes = MessageBox.Show(ls_Str, ls_Str2, loButtons, loIcon, MessageBoxDefaultButton.Button3);
                                    break;
                                default:
                                    loRes = MessageBox.Show(ls_Str, ls_Str2, loButtons, loIcon);
                                    break;
                            }
                            // The pressed button comes back as a one-letter quoted string, for
                            // example "Y" for Yes and "C" for Cancel; any other dialog result
                            // gives an empty quoted string.
                            switch (loRes)
                            {
                                case DialogResult.OK:
                                    pls_Tokens[iOuter] = "\"O\"";
                                    break;
                                case DialogResult.Cancel:
                                    pls_Tokens[iOuter] = "\"C\"";
                                    break;
                                case DialogResult.Yes:
                                    pls_Tokens[iOuter] = "\"Y\"";
                                    break;
                                case DialogResult.No:
                                    pls_Tokens[iOuter] = "\"N\"";
                                    break;
                                case DialogResult.Abort:
                                    pls_Tokens[iOuter] = "\"A\"";
                                    break;
                                case DialogResult.Retry:
                                    pls_Tokens[iOuter] = "\"R\"";
                                    break;
                                case DialogResult.Ignore:
                                    pls_Tokens[iOuter] = "\"I\"";
                                    break;
                                default:
                                    pls_Tokens[iOuter] = "\"\"";
                                    break;
                            }
                            pi_ToRC -= 7;
                            KillTokens(iOuter + 1, 7, ref pls_Tokens);
                        }
                        continue;

                    case "ISNUMERIC":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "ISNUMERIC", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            // Applies the engine's IsNumeric to the quote-stripped argument and
                            // returns 1 or 0. Unlike the other numeric functions, the result
                            // ignores a leading sign on the name.
                            if (io_SE.io_ProgramCode.IsNumeric(ls_Str))
                            {
                                pls_Tokens[iOuter] = "1";
                            }
                            else
                            {
                                pls_Tokens[iOuter] = "0";
                            }
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "SPLIT":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 3, "SPLIT", ref ps_Error);
                        if (iParmCount == 3 && Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                        {
                            // The arguments are the text, the separator and the target array name.
                            // Splitting by a string separator with StringSplitOptions.None keeps
                            // empty pieces: SPLIT ( "a,b,,c" , "," , "@X" ) stores "a", "b", ""
                            // and "c" under keys 1 to 4 and returns 4.
                            string[] lsa_Array = { ls_Str2 };
                            string[] lsa_Data = ls_Str.Split(lsa_Array, StringSplitOptions.None);
                            clsVariable lo_Array = io_SE.io_ProgramCode.FindVar(ls_Str3);
                            // The target has to exist and its name must start with @. Otherwise
                            // nothing is stored and the result is 0 without an error.
                            if (lo_Array != null && lo_Array.is_Name.Substring(0, 1) == "@")
                            {
                                for (int jx = 0; jx < lsa_Data.Length; jx++)
                                {
                                    // Each piece is stored quoted, under one-based string keys.
                                    lo_Array.WriteArray("\"" + lsa_Data[jx] + "\"", (jx + 1).ToString());
                                }
                                pls_Tokens[iOuter] = lsa_Data.Length.ToString();
                            }
                            else
                            {
                                pls_Tokens[iOuter] = "0";
                            }
                            pi_ToRC -= 7;
                            KillTokens(iOuter + 1, 7, ref pls_Tokens);
                            // Set whenever SPLIT ran, telling the caller that variable values may
                            // have changed.
                            lb_RefreshVars = true;
                        }
                        continue;

                    case "OPEN":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 3, "OPEN", ref ps_Error);
                        if (iParmCount == 3 && Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                        {
                            // The arguments are path, mode and file number. The number is
                            // one-based and indexes the engine's reader and writer slot arrays, so
                            // file 1 uses slot 0. A number of 0, text that IntVal turns into 0, or
                            // a number past the arrays throws and is reported with the exception
                            // message.
                            string ls_Result = "0";
                            int li_File = 0;
                            try
                            {
                                li_File = IntVal(ls_Str3);
                                // A slot is busy if it holds either a reader or a writer, so one
                                // number cannot serve input and output at the same time.
                                if (io_SE.io_ProgramCode.isr_Reader[li_File - 1] != null || io_SE.io_ProgramCode.isw_Writer[li_File - 1] != null)
                                {
                                    ps_Error = "File #" + li_File.ToString() + " already in use.";
                                }
                                else
                                {
                                    switch (ls_Str2.Trim().ToUpper())
                                    {
                                        case "I":
                                            io_SE.io_ProgramCode.isr_Reader[li_File - 1] = new StreamReader(ls_Str, System.Text.Encoding.Default);
                                            break;
                                        case "O":
                                            io_SE.io_ProgramCode.isw_Writer[li_File - 1] = new StreamWriter(ls_Str, false, System.Text.Encoding.Default);
                                            break;
                                        case "A":
                                            io_SE.io_ProgramCode.isw_Writer[li_File - 1] = new StreamWriter(ls_Str, true, System.Text.Encoding.Default);
                                            break;
                                        default:
                                            ps_Error = "OPEN file #" + li_File.ToString() + ": invalid file mode '" + ls_Str2 + "'";
                                            break;
                                    }
                                }
                                ls_Result = "1";
                            }
                            catch (Exception loException)
                            {
                                // Exceptions such as a missing file or a denied path are reported
                                // with the file number and the exception text, and the result
                                // token stays 0.
                                ps_Error = "OPEN file #" + li_File.ToString() + ": " + loException.Message;
                            }
                            pls_Tokens[iOuter] = ls_Result;
                            pi_ToRC -= 7;
                            KillTokens(iOuter + 1, 7, ref pls_Tokens);
                        }
                        continue;

                    case "CLOSE":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "CLOSE", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            // Closes whatever reader and writer the slot holds and clears it so
                            // that OPEN can reuse the number. Closing an empty slot is not an
                            // error and returns 1.
                            ls_Str2 = "0";
                            int li_File = 0;
                            try
                            {
                                li_File = IntVal(ls_Str);
                                if (io_SE.io_ProgramCode.isr_Reader[li_File - 1] != null)
                                {
                                    io_SE.io_ProgramCode.isr_Reader[li_File - 1].Close();
                                    io_SE.io_ProgramCode.isr_Reader[li_File - 1] = null;
                                }
                                if (io_SE.io_ProgramCode.isw_Writer[li_File - 1] != null)
                                {
                                    io_SE.io_ProgramCode.isw_Writer[li_File - 1].Close();
                                    io_SE.io_ProgramCode.isw_Writer[li_File - 1] = null;
                                }
                                ls_Str2 = "1";
                            }
                            catch (Exception loException)
                            {
                                ps_Error = "CLOSE file #" + li_File.ToString() + ": " + loException.Message;
                            }
                            pls_Tokens[iOuter] = ls_Str2;
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "EOF":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "EOF", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            ls_Str2 = "";
                            int li_File = 0;
                            try
                            {
                                li_File = IntVal(ls_Str);
                                // A slot without a reader throws here, which is reported as an EOF
                                // error and leaves an empty token.
                                if (io_SE.io_ProgramCode.isr_Reader[li_File - 1].EndOfStream)
                                {
                                    ls_Str2 = "1";
                                }
                                else
                                {
                                    ls_Str2 = "0";
                                }
                            }
                            catch (Exception loException)
                            {
                                ps_Error = "EOF file #" + li_File.ToString() + ": " + loException.Message;
                            }
                            pls_Tokens[iOuter] = ls_Str2;
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "READ":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 1, "READ", ref ps_Error);
                        if (iParmCount == 1 && Parm1S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str))
                        {
                            ls_Str2 = "";
                            int li_File = 0;
                            try
                            {
                                li_File = IntVal(ls_Str);
                                // Reads the next line. At end of stream ReadLine returns null, and
                                // concatenating null below yields an empty quoted string.
                                ls_Str2 = io_SE.io_ProgramCode.isr_Reader[li_File - 1].ReadLine();
                            }
                            catch (Exception loException)
                            {
                                ps_Error = "READ file #" + li_File.ToString() + ": " + loException.Message;
                            }
                            pls_Tokens[iOuter] = "\"" + ls_Str2 + "\"";
                            pi_ToRC -= 3;
                            KillTokens(iOuter + 1, 3, ref pls_Tokens);
                        }
                        continue;

                    case "WRITE":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "WRITE", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            string ls_Result = "0";
                            int li_File = 0;
                            try
                            {
                                li_File = IntVal(ls_Str);
                                // Writes the second argument as one line. A number with no open
                                // writer throws, and the result is 0 with an error.
                                io_SE.io_ProgramCode.isw_Writer[li_File - 1].WriteLine(ls_Str2);
                                ls_Result = "1";
                            }
                            catch (Exception loException)
                            {
                                ps_Error = "WRITE file #" + li_File.ToString() + ": " + loException.Message;
                            }
                            pls_Tokens[iOuter] = ls_Result;
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                        }
                        continue;

                    case "READFILE":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 2, "READFILE", ref ps_Error);
                        if (iParmCount == 2 && Parm2S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2))
                        {
                            ls_Str3 = "";
                            try
                            {
                                // The arguments are the path and the array name, which is looked
                                // up in upper case. Each line is stored unquoted under keys 1 to
                                // n, unlike SPLIT, which quotes its pieces.
                                string[] lsa_Data = io_SE.ReadFile(ls_Str);
                                iCount = lsa_Data.Length;
                                // The line count becomes the result before the array lookup, so a
                                // missing array still returns the count, with an error set.
                                ls_Str3 = iCount.ToString();
                                clsVariable lo_Array = io_SE.io_ProgramCode.FindVar(ls_Str2.ToUpper());
                                if (lo_Array != null)
                                {
                                    for (int jx = 0; jx < lsa_Data.Length; jx++)
                                    {
                                        lo_Array.WriteArray(lsa_Data[jx], (jx + 1).ToString());
                                    }
                                }
                                else
                                {
                                    ps_Error = "READFILE - collection variable invalid: " + ls_Str2.ToUpper();
                                }
                            }
                            catch (Exception loException)
                            {
                                // Any exception, from reading the file or from storing into the
                                // array, resets the result to 0.
                                ls_Str3 = "0";
                                ps_Error = "READFILE: " + loException.Message;
                            }
                            pls_Tokens[iOuter] = ls_Str3;
                            pi_ToRC -= 5;
                            KillTokens(iOuter + 1, 5, ref pls_Tokens);
                            lb_RefreshVars = true;
                        }
                        continue;

                    case "WRITEFILE":
                        iParmCount = GetParmCount(iOuter, ref pls_Tokens, 3, "WRITEFILE", ref ps_Error);
                        if (iParmCount == 3 && Parm3S(iOuter, pi_ToRC, ref pls_Tokens, ref ps_Error, ref ls_Str, ref ls_Str2, ref ls_Str3))
                        {
                            string ls_Result = "";
                            try
                            {
                                // The arguments are the path, the array name in upper case and how
                                // many elements to write.
                                clsVariable lo_Array = io_SE.io_ProgramCode.FindVar(ls_Str2.ToUpper());
                                if (lo_Array != null)
                                {
                                    // A count of 0 or less means "auto": probe keys 1, 2, 3...
                                    // until one is unset (WriteArray stores no initial value), so the
                                    // run of filled elements is written. Example: with keys 1-3
                                    // set, the probe stops at 4 and li_Max becomes 3.
                                    int li_Max = IntVal(ls_Str3);
                                    if (li_Max <= 0)
                                    {
                                        li_Max = 1;
                                        while (lo_Array.iht_Array.ContainsKey(li_Max.ToString()))
                                        {
                                            li_Max++;
                                        }
                                        li_Max--;
                                    }
                                    ls_Result = li_Max.ToString();
                                    // Elements 1 to li_Max are read in key order into a zero-based
                                    // array, and File.WriteAllLines creates or overwrites the file
                                    // with one line each.
                                    string[] lsa_Data = new string[li_Max];
                                    for (int jx = 1; jx <= li_Max; jx++)
                                    {
                                        lsa_Data[jx - 1] = lo_Array.ReadArray(jx.ToString());
                                    }
                                    File.WriteAllLines(ls_Str, lsa_Data);
                                }
                                else
                                {
                                    ps_Error = "WRITEFILE - collection variable invalid: " + ls_Str2.ToUpper();
                                }
                            }
                            catch (Exception loException)
                            {
                                ps_Error = "WRITEFILE: " + loException.Message;
                            }
                            // The token holds the number of lines written; it stays empty when the
                            // array is missing or an exception occurred.
                            pls_Tokens[iOuter] = ls_Result;
                            pi_ToRC -= 7;
                            KillTokens(iOuter + 1, 7, ref pls_Tokens);
                        }
                        continue;

                    default:
                        // A name starting with @ and not followed by a bracket refers to a whole
                        // collection. It is only checked for existence here, and the token itself
                        // is left unchanged.
                        if (pls_Tokens[iOuter + 1] != "(" && lsFunc != "" && lsFunc.Substring(0, 1) == "@")
                        {
                            if (io_SE.io_ProgramCode.FindVar(lsFunc) == null)
                            {
                                ps_Error = "Collection variable invalid: " + lsFunc;
                            }
                        }
                        else if (pls_Tokens[iOuter + 1] == "(")
                        {
                            // either a Sub/Func/Array
                            List<string> lsParms = new List<string>();
                            int jz;
                            // Collects the arguments at every second position after "(" until a
                            // ")" is found, and jz ends on that bracket. Example: @A ( 1 , 2 ) at
                            // iOuter 0 gathers 1 and 2 and ends with jz = 5, so the five tokens
                            // from "(" to ")" are removed afterwards.
                            for (jz = iOuter + 3; jz < pls_Tokens.Count; jz += 2)
                            {
                                lsParms.Add(pls_Tokens[jz - 1]);
                                if (pls_Tokens[jz] == ")")
                                {
                                    break;
                                }
                            }
                            // A leading @ marks an array read; any other name is a user function
                            // or an external function.
                            if (lsFunc.Substring(0, 1) == "@")
                            {
                                // array
                                clsVariable lo_Array = io_SE.io_ProgramCode.FindVar(lsFunc);
                                if (lo_Array != null)
                                {
                                    // One ReadArray overload per index count, from one up to eight
                                    // indices.
                                    switch (lsParms.Count)
                                    {
                                        case 1:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0]);
                                            break;
                                        case 2:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1]);
                                            break;
                                        case 3:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1], lsParms[2]);
                                            break;
                                        case 4:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1], lsParms[2], lsParms[3]);
                                            break;
                                        case 5:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1], lsParms[2], lsParms[3], lsParms[4]);
                                            break;
                                        case 6:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1], lsParms[2], lsParms[3], lsParms[4], lsParms[5]);
                                            break;
                                        case 7:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1], lsParms[2], lsParms[3], lsParms[4], lsParms[5], lsParms[6]);
                                            break;
                                        case 8:
                                            pls_Tokens[iOuter] = lo_Array.ReadArray(lsParms[0], lsParms[1], lsParms[2], lsParms[3], lsParms[4], lsParms[5], lsParms[6], lsParms[7]);
                                            break;
                                    }
                                }
                                else
                                {
                                    ps_Error = "Array invalid: " + lsFunc;
                                }
                                // The bracket and argument tokens are removed whether or not the
                                // array was found.
                                pi_ToRC -= (jz - iOuter);
                                KillTokens(iOuter + 1, (jz - iOuter), ref pls_Tokens);
                            }
                            else
                            {
                                // sub/func
                                clsSubDefs lo_Sub = null;
                                // Only entries of type F in pht_Subs count as functions. Another
                                // type under the same name falls through to the external-function
                                // path.
                                if (pht_Subs.ContainsKey(lsFunc))
                                {
                                    lo_Sub = (clsSubDefs)pht_Subs[lsFunc];
                                    if (lo_Sub.is_Type != "F")
                                    {
                                        lo_Sub = null;
                                    }
                                }
                                if (lo_Sub != null)
                                {
                                    // own sub/func
                                    clsRunSub lo_Function = new clsRunSub(lo_Sub.is_Name, io_SE.ib_Debugging, io_SE, true, lo_Sub);
                                    // A local named after the function is created before the run
                                    // with an empty second constructor argument, the position in
                                    // which parameter locals below receive their argument. After
                                    // Run, its is_Value is taken as the function result.
                                    clsVariable lo_Var = new clsVariable(lsFunc, "", lsFunc, po_ActiveSub.ii_Line - 1);
                                    lo_Function.io_ParentSub.ils_LVars.Add(lsFunc);
                                    lo_Function.io_ParentSub.iht_LVars.Add(lsFunc, lo_Var);
                                    // Declared parameters are paired with passed arguments by
                                    // position. A parameter without an argument gets an empty
                                    // value, and surplus arguments are ignored. Example: F ( 1 )
                                    // for a function with parameters A and B binds A to 1 and B to
                                    // empty.
                                    for (int lx = 0; lx < lo_Function.io_ParentSub.ils_Parms.Count; lx++)
                                    {
                                        string lsVal = "";
                                        if (lx <= (lsParms.Count - 1))
                                        {
                                            lsVal = lsParms[lx];
                                        }
                                        lo_Var = new clsVariable(lo_Function.io_ParentSub.ils_Parms[lx], lsVal, lo_Function.io_ParentSub.is_Name, lo_Function.io_ParentSub.ii_Line - 1);
                                        lo_Function.io_ParentSub.ils_LVars.Add(lo_Function.io_ParentSub.ils_Parms[lx]);
                                        lo_Function.io_ParentSub.iht_LVars.Add(lo_Function.io_ParentSub.ils_Parms[lx], lo_Var);
                                    }
                                    lo_Function.Run();
                                    // The result is looked up again by name after the run, so it
                                    // reflects whatever the body assigned to the function-named
                                    // local.
                                    lo_Var = (clsVariable)lo_Function.io_ParentSub.iht_LVars[lsFunc];
                                    if (lo_Var != null)
                                    {
                                        // value as function result!!!
                                        pls_Tokens[iOuter] = "\"" + lo_Var.is_Value + "\"";
                                    }
                                    else
                                    {
                                        pls_Tokens[iOuter] = "";
                                    }
                                    pi_ToRC -= (jz - iOuter);
                                    KillTokens(iOuter + 1, (jz - iOuter), ref pls_Tokens);
                                    // A negative pi_PC or an error after the call ends this
                                    // evaluation at once; the call's tokens have already been
                                    // collapsed.
                                    if (pi_PC < 0 || ps_Error != "")
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    // external function
                                    string sResult = io_SE.io_ProgramCode.ExternalFunc(lsFunc, ref lsParms, ref io_SE.is_Error);
                                    if (ps_Error == "")
                                    {
                                        pls_Tokens[iOuter] = "\"" + sResult + "\"";
                                        pi_ToRC -= (jz - iOuter);
                                        KillTokens(iOuter + 1, (jz - iOuter), ref pls_Tokens);
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            // Errors from the function pass stop here, before any operator pass runs on partly
            // resolved tokens.
            if (ps_Error != "")
            {
                return;
            }

            // after functions have been resolved, remove unneeded brackets 
            for (int i = pi_FromTok; i <= (pi_ToRC - 2) ; i++)
            {
                // Removes brackets around a single token left over from resolved sub-expressions,
                // so ( 5 ) becomes 5. The closing bracket is removed first, which keeps the
                // opening bracket's index valid for the second removal.
                if (pls_Tokens[i] == "(" && pls_Tokens[i + 2] == ")")
                {
                    KillTokens(i + 2, 1, ref pls_Tokens);
                    KillTokens(i, 1, ref pls_Tokens);
                    pi_ToRC -= 2;
                }
            }

            // Powers are resolved from right to left, so ^ groups from the right: 2 ^ 3 ^ 2 first
            // gives 3 ^ 2 = 9 and then 2 ^ 9 = 512. Removing the two tokens right of the result
            // moves nothing to its left, so the descending index needs no correction.
            for (int i = pi_ToRC - 1; i > pi_FromTok; i -= 1)
            {
                // power
                if (pls_Tokens[i] == "^")
                {
                    // CheckNumeric may rewrite operands such as .5 to 0.5 before testing them; a
                    // non-numeric operand ends the call with its error.
                    if (!CheckNumeric(i, ref pls_Tokens, ref ps_Error))
                    {
                        return;
                    }
                    try
                    {
                        double ld_Pow = Math.Pow(DoubleVal(pls_Tokens[i - 1]), DoubleVal(pls_Tokens[i + 1]));
                        pls_Tokens[i - 1] = ld_Pow.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        KillTokens(i, 2, ref pls_Tokens);
                        pi_ToRC -= 2;
                        continue;
                    }
                    catch
                    {
                        ps_Error = "Calculation error: Exponent function";
                    }
                }
            }

            // Runs left to right with i-- after each reduction, so the next operator, which slides
            // into position i, is tested again. Example: 8 / 2 * 3 first gives 4, then 4 * 3 gives
            // 12.
            for (int i = pi_FromTok + 1; i < pi_ToRC; i++)
            {
                if (pls_Tokens[i] == "*" || pls_Tokens[i] == "/")
                {
                    if (!CheckNumeric(i, ref pls_Tokens, ref ps_Error))
                    {
                        return;
                    }
                    try
                    {
                        double ld_Num1 = DoubleVal(pls_Tokens[i - 1]);
                        double ld_Num2 = DoubleVal(pls_Tokens[i + 1]);
                        double ld_Result = 0.0;
                        if (pls_Tokens[i] == "*")
                        {
                            // multiply
                            ld_Result = ld_Num1 * ld_Num2;
                        }
                        else
                        {
                            // divide
                            if (ld_Num2 == 0.0)
                            {
                                ld_Result = 0.0;
                                ps_Error = "Calculation error: Division by zero";
                            }
                            else
                            {
                                ld_Result = ld_Num1 / ld_Num2;
                            }
                        }
                        pls_Tokens[i - 1] = ld_Result.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        KillTokens(i, 2, ref pls_Tokens);
                        pi_ToRC -= 2;
                        i--;
                        continue;
                    }
                    catch
                    {
                        if (pls_Tokens[i] == "*")
                        {
                            ps_Error = "Calculation error: Multiply";
                        }
                        else
                        {
                            ps_Error = "Calculation error: Divide";
                        }
                    }
                }
            }

            // Runs after all products, which gives * and / higher precedence. Signed operands were
            // merged earlier, so 5 - -3 arrives as 5, -, -3 and gives 8.
            for (int i = pi_FromTok + 1; i < pi_ToRC; i++)
            {
                if (pls_Tokens[i] == "+" || pls_Tokens[i] == "-")
                {
                    if (!CheckNumeric(i, ref pls_Tokens, ref ps_Error))
                    {
                        return;
                    }
                    try
                    {
                        double ld_Num1 = DoubleVal(pls_Tokens[i - 1]);
                        double ld_Num2 = DoubleVal(pls_Tokens[i + 1]);
                        double ld_Result;
                        if (pls_Tokens[i] == "+")
                        {
                            // add
                            ld_Result = ld_Num1 + ld_Num2;
                        }
                        else
                        {
                            // subtract
                            ld_Result = ld_Num1 - ld_Num2;
                        }
                        pls_Tokens[i - 1] = ld_Result.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        KillTokens(i, 2, ref pls_Tokens);
                        pi_ToRC -= 2;
                        i--;
                        continue;
                    }
                    catch
                    {
                        if (pls_Tokens[i] == "+")
                        {
                            ps_Error = "Calculation error: Add";
                        }
                        else
                        {
                            ps_Error = "Calculation error: Subtract";
                        }
                    }
                }
            }

            // Concatenation runs after arithmetic, so "x" & 1 + 2 gives "x3". Quotes are stripped
            // from each side and the joined text is quoted again; a bare number joins as written,
            // so "ab" & 12 gives "ab12". Operands need not be numeric, so no CheckNumeric call is
            // made here.
            for (int i = pi_FromTok + 1; i < pi_ToRC; i++)
            {
                if (pls_Tokens[i] == "&")
                {
                    string ls_Str1 = pls_Tokens[i - 1];
                    // Only the first character is tested; when it is a quote, the first and last
                    // characters are both dropped.
                    if (ls_Str1.Length > 1 && ls_Str1.Substring(0, 1) == "\"")
                    {
                        ls_Str1 = ls_Str1.Substring(1, ls_Str1.Length - 2);
                    }
                    string ls_Str2 = pls_Tokens[i + 1];
                    if (ls_Str2.Length > 1 && ls_Str2.Substring(0, 1) == "\"")
                    {
                        ls_Str2 = ls_Str2.Substring(1, ls_Str2.Length - 2);
                    }
                    pls_Tokens[i - 1] = "\"" + ls_Str1 + ls_Str2 + "\"";
                    KillTokens(i, 2, ref pls_Tokens);
                    pi_ToRC -= 2;
                    i--;
                    continue;
                }
            }

            // Comparisons run after & and before ? and |, each leaving 1 or 0. Chained comparisons
            // fold from left to right, so 1 < 2 = 1 becomes 1 = 1 and then 1.
            for (int i = pi_FromTok + 1; i < pi_ToRC; i++)
            {
                switch (pls_Tokens[i])
                {
                    case "=":
                    case "<>":
                    case "<":
                    case ">":
                    case "<=":
                    case ">=":
                        {
                            // When both operands pass IsNumeric they are compared as numbers, so
                            // 10 > 9 is true; otherwise the texts are compared character by
                            // character, where "10" < "9" would hold.
                            if (io_SE.io_ProgramCode.IsNumeric(pls_Tokens[i - 1]) && io_SE.io_ProgramCode.IsNumeric(pls_Tokens[i + 1]))
                            {
                                try
                                {
                                    string ls_Str1 = pls_Tokens[i - 1];
                                    if (ls_Str1.Length > 1 && ls_Str1.Substring(0, 1) == "\"")
                                    {
                                        ls_Str1 = ls_Str1.Substring(1, ls_Str1.Length - 2);
                                    }
                                    string ls_Str2 = pls_Tokens[i + 1];
                                    if (ls_Str2.Length > 1 && ls_Str2.Substring(0, 1) == "\"")
                                    {
                                        ls_Str2 = ls_Str2.Substring(1, ls_Str2.Length - 2);
                                    }
                                    double ld_Num1 = DoubleVal(ls_Str1);
                                    double ld_Num2 = DoubleVal(ls_Str2);
                                    switch (pls_Tokens[i])
                                    {
                                        case "=":
                                            if (ld_Num1 == ld_Num2)
                                            {
                                                pls_Tokens[i - 1] = "1";
                                            }
                                            else
                                            {
                                                pls_Tokens[i - 1] = "0";
                                            }
                                            break;
                                        case "<>":
                                            if (ld_Num1 != ld_Num2)
                                            {
                                                pls_Tokens[i - 1] = "1";
                                            }
                                            else
                                            {
                                                pls_Tokens[i - 1] = "0";
                                            }
                                            break;
                                        case "<":
                                            if (ld_Num1 < ld_Num2)
                                            {
                                                pls_Tokens[i - 1] = "1";
                                            }
                                            else
                                            {
                                                pls_Tokens[i - 1] = "0";
                                            }
                                            break;
                                        case ">":
                                            if (ld_Num1 > ld_Num2)
                                            {
                                                pls_Tokens[i - 1] = "1";
                                            }
                                            else
                                            {
                                                pls_Tokens[i - 1] = "0";
                                            }
                                            break;
                                        case "<=":
                                            if (ld_Num1 <= ld_Num2)
                                            {
                                                pls_Tokens[i - 1] = "1";
                                            }
                                            else
                                            {
                                                pls_Tokens[i - 1] = "0";
                                            }
                                            break;
                                        case ">=":
                                            if (ld_Num1 >= ld_Num2)
                                            {
                                                pls_Tokens[i - 1] = "1";
                                            }
                                            else
                                            {
                                                pls_Tokens[i - 1] = "0";
                                            }
                                            break;
                                    }
                                }
                                catch
                                {
                                    ps_Error = "Compare error: Numeric value";
                                }
                            }
                            else
                            {
                                string ls_Str1 = pls_Tokens[i - 1];
                                if (ls_Str1.Length > 1 && ls_Str1.Substring(0, 1) == "\"")
                                {
                                    ls_Str1 = ls_Str1.Substring(1, ls_Str1.Length - 2);
                                }
                                string ls_Str2 = pls_Tokens[i + 1];
                                if (ls_Str2.Length > 1 && ls_Str2.Substring(0, 1) == "\"")
                                {
                                    ls_Str2 = ls_Str2.Substring(1, ls_Str2.Length - 2);
                                }
                                // This is an ordinal comparison by UTF-16 code, where the first
                                // differing character decides: "Zebra" < "apple" is true because Z
                                // sorts before a. When one string is a prefix of the other, the
                                // shorter one is smaller, so "ab" < "abc" gives 1.
                                char[] lca_Chars1 = ls_Str1.ToCharArray();
                                char[] lca_Chars2 = ls_Str2.ToCharArray();
                                int iLen = lca_Chars1.Length;
                                if (lca_Chars2.Length < iLen)
                                {
                                    iLen = lca_Chars2.Length;
                                }
                                int iComp = 0;
                                for (int lx = 0; lx < iLen; lx++)
                                {
                                    if (lca_Chars1[lx] < lca_Chars2[lx])
                                    {
                                        iComp = -1;
                                        break;
                                    }
                                    if (lca_Chars1[lx] > lca_Chars2[lx])
                                    {
                                        iComp = 1;
                                        break;
                                    }
                                }
                                if (iComp == 0)   // Strings have same chars
                                {
                                    if (lca_Chars1.Length != lca_Chars2.Length) // same len?
                                    {
                                        if (lca_Chars1.Length < lca_Chars2.Length)
                                        {
                                            iComp = -1;
                                        }
                                        else
                                        {
                                            iComp = 1;
                                        }
                                    }
                                }
                                switch (pls_Tokens[i])
                                {
                                    case "=":
                                        if (iComp == 0)
                                        {
                                            pls_Tokens[i - 1] = "1";
                                        }
                                        else
                                        {
                                            pls_Tokens[i - 1] = "0";
                                        }
                                        break;
                                    case "<>":
                                        if (iComp != 0)
                                        {
                                            pls_Tokens[i - 1] = "1";
                                        }
                                        else
                                        {
                                            pls_Tokens[i - 1] = "0";
                                        }
                                        break;
                                    case "<":
                                        if (iComp < 0)
                                        {
                                            pls_Tokens[i - 1] = "1";
                                        }
                                        else
                                        {
                                            pls_Tokens[i - 1] = "0";
                                        }
                                        break;
                                    case ">":
                                        if (iComp > 0)
                                        {
                                            pls_Tokens[i - 1] = "1";
                                        }
                                        else
                                        {
                                            pls_Tokens[i - 1] = "0";
                                        }
                                        break;
                                    case "<=":
                                        if (iComp <= 0)
                                        {
                                            pls_Tokens[i - 1] = "1";
                                        }
                                        else
                                        {
                                            pls_Tokens[i - 1] = "0";
                                        }
                                        break;
                                    case ">=":
                                        if (iComp >= 0)
                                        {
                                            pls_Tokens[i - 1] = "1";
                                        }
                                        else
                                        {
                                            pls_Tokens[i - 1] = "0";
                                        }
                                        break;
                                }
                            }
                            // The break below leaves the switch, not the loop; i-- makes the loop
                            // test the next operator, which now sits at i.
                            KillTokens(i, 2, ref pls_Tokens);
                            pi_ToRC -= 2;
                            i--;
                            break;
                        }
                }
            }

            for (int i = pi_FromTok + 1; i < pi_ToRC; i++)
            {
                // Logical AND. An operand counts as true when it is numeric and non-zero, or when
                // it is a non-numeric, non-empty token such as a quoted word. Example: 1 ? 0 gives
                // 0, and "abc" ? 2 gives 1.
                if (pls_Tokens[i] == "?")
                {
                    string ls_Str1 = pls_Tokens[i - 1];
                    if (ls_Str1.Length > 1 && ls_Str1.Substring(0, 1) == "\"")
                    {
                        ls_Str1 = ls_Str1.Substring(1, ls_Str1.Length - 2);
                    }
                    string ls_Str2 = pls_Tokens[i + 1];
                    if (ls_Str2.Length > 1 && ls_Str2.Substring(0, 1) == "\"")
                    {
                        ls_Str2 = ls_Str2.Substring(1, ls_Str2.Length - 2);
                    }
                    string lsB1 = "";
                    if (io_SE.io_ProgramCode.IsNumeric(ls_Str1))
                    {
                        // IsNumeric tests the quote-stripped text, while DoubleVal reads the raw
                        // token and strips the quotes itself.
                        if (DoubleVal(pls_Tokens[i - 1]) != 0)
                        {
                            lsB1 = "X";
                        }
                    }
                    else
                    {
                        lsB1 = pls_Tokens[i - 1];
                    }
                    string lsB2 = "";
                    if (io_SE.io_ProgramCode.IsNumeric(ls_Str2))
                    {
                        if (DoubleVal(pls_Tokens[i + 1]) != 0)
                        {
                            lsB2 = "X";
                        }
                    }
                    else
                    {
                        lsB2 = pls_Tokens[i + 1];
                    }
                    if (lsB1 != "" && lsB2 != "")
                    {
                        pls_Tokens[i - 1] = "1";
                    }
                    else
                    {
                        pls_Tokens[i - 1] = "0";
                    }
                    KillTokens(i, 2, ref pls_Tokens);
                    pi_ToRC -= 2;
                    i--;
                    continue;
                }
            }

            for (int i = pi_FromTok + 1; i < pi_ToRC; i++)
            {
                // Logical OR with the same truth rule as ?, evaluated last and so binding loosest:
                // 1 ? 0 | 1 becomes 0 | 1 and then 1.
                if (pls_Tokens[i] == "|")
                {
                    string ls_Str1 = pls_Tokens[i - 1];
                    if (ls_Str1.Length > 1 && ls_Str1.Substring(0, 1) == "\"")
                    {
                        ls_Str1 = ls_Str1.Substring(1, ls_Str1.Length - 2);
                    }
                    string ls_Str2 = pls_Tokens[i + 1];
                    if (ls_Str2.Length > 1 && ls_Str2.Substring(0, 1) == "\"")
                    {
                        ls_Str2 = ls_Str2.Substring(1, ls_Str2.Length - 2);
                    }
                    string lsB1 = "";
                    if (io_SE.io_ProgramCode.IsNumeric(ls_Str1))
                    {
                        if (DoubleVal(pls_Tokens[i - 1]) != 0)
                        {
                            lsB1 = "X";
                        }
                    }
                    else
                    {
                        lsB1 = pls_Tokens[i - 1];
                    }
                    string lsB2 = "";
                    if (io_SE.io_ProgramCode.IsNumeric(ls_Str2))
                    {
                        if (DoubleVal(pls_Tokens[i + 1]) != 0)
                        {
                            lsB2 = "X";
                        }
                    }
                    else
                    {
                        lsB2 = pls_Tokens[i + 1];
                    }
                    if (lsB1 != "" || lsB2 != "")
                    {
                        pls_Tokens[i - 1] = "1";
                    }
                    else
                    {
                        pls_Tokens[i - 1] = "0";
                    }
                    KillTokens(i, 2, ref pls_Tokens);
                    pi_ToRC -= 2;
                    i--;
                    continue;
                }
            }
        }

        /// <summary>
        /// Counts the arguments of the call whose name sits at pi_Pos, assuming each argument is
        /// one token. It probes pi_Pos + 3, + 5 and so on for ")" across the whole token list and
        /// derives the count from that offset. A positive pi_ValidVal that differs sets the error,
        /// but the count is still returned; no ")" at any probed position gives 0 and a
        /// missing-bracket error.
        /// </summary>
        private int GetParmCount(int pi_Pos, ref List<string> pls_Tokens, int pi_ValidVal, string ps_FuncName, ref string ps_Error)
        {
            int iScanPos;
            for (iScanPos = pi_Pos + 3; iScanPos <= pls_Tokens.Count - 1; iScanPos += 2)
            {
                if (pls_Tokens[iScanPos] == ")")
                {
                    // Each argument takes two slots, itself and its following comma or bracket.
                    // Example: ROUND ( 2.5 , 0 ) finds ")" at offset 5, giving (5 - 1) / 2 = 2.
                    int parmCount = (iScanPos - pi_Pos - 1) / 2;
                    if (pi_ValidVal > 0 && pi_ValidVal != parmCount) 
                    {
                        ps_Error = "Invalid parameter count in function " + ps_FuncName;
                    }
                    return parmCount;
                }
            }
            ps_Error = "No closing bracket found: " + ps_FuncName;
            return 0;
        }

        /// <summary>
        /// Removes pi_Len tokens starting at pi_Pos by removing at the same index repeatedly, since
        /// each removal shifts the next token into that index.
        /// </summary>
        private void KillTokens(int pi_Pos, int pi_Len, ref List<string> pls_Tokens)
        {
            int iCount;
            for (iCount = 1; iCount <= pi_Len; iCount++)
            {
                pls_Tokens.RemoveAt(pi_Pos);
            }
        }

        /// <summary>
        /// Reads the single argument at pi_Index + 2 and strips quotes. pi_To must be at least
        /// three past the name so that "(", the argument and ")" lie within the range. On success
        /// it resets ps_Error to empty.
        /// </summary>
        private bool Parm1S(int pi_Index, int pi_To, ref List<string> pls_Tokens, ref string ps_Error, ref string ps_Val1)
        {
            if ((pi_To - pi_Index) < 3)
            {
                ps_Error = "Argument error: argument count invalid";
                return false;
            }
            ps_Error = "";
            ps_Val1 = pls_Tokens[pi_Index + 2];
            if (ps_Val1.Length > 1 && ps_Val1.Substring(0, 1) == "\"")
            {
                ps_Val1 = ps_Val1.Substring(1, ps_Val1.Length - 2);
            }
            return true;
        }

        /// <summary>
        /// Two-argument form: values at pi_Index + 2 and + 4, needing five tokens after the name.
        /// It also resets ps_Error on success.
        /// </summary>
        private bool Parm2S(int pi_Index, int pi_To, ref List<string> pls_Tokens, ref string ps_Error, ref string ps_Val1, ref string ps_Val2)
        {
            if ((pi_To - pi_Index) < 5)
            {
                ps_Error = "Argument error: argument count invalid";
                return false;
            }
            ps_Error = "";
            ps_Val1 = pls_Tokens[pi_Index + 2];
            if (ps_Val1.Length > 1 && ps_Val1.Substring(0, 1) == "\"")
            {
                ps_Val1 = ps_Val1.Substring(1, ps_Val1.Length - 2);
            }
            ps_Val2 = pls_Tokens[pi_Index + 4];
            if (ps_Val2.Length > 1 && ps_Val2.Substring(0, 1) == "\"")
            {
                ps_Val2 = ps_Val2.Substring(1, ps_Val2.Length - 2);
            }
            return true;
        }

        /// <summary>
        /// Three-argument form: values at pi_Index + 2, + 4 and + 6, needing seven tokens after the
        /// name.
        /// </summary>
        private bool Parm3S(int pi_Index, int pi_To, ref List<string> pls_Tokens, ref string ps_Error, ref string ps_Val1, ref string ps_Val2, ref string ps_Val3)
        {
            if ((pi_To - pi_Index) < 7)
            {
                ps_Error = "Argument error: argument count invalid";
                return false;
            }
            ps_Error = "";
            ps_Val1 = pls_Tokens[pi_Index + 2];
            if (ps_Val1.Length > 1 && ps_Val1.Substring(0, 1) == "\"")
            {
                ps_Val1 = ps_Val1.Substring(1, ps_Val1.Length - 2);
            }
            ps_Val2 = pls_Tokens[pi_Index + 4];
            if (ps_Val2.Length > 1 && ps_Val2.Substring(0, 1) == "\"")
            {
                ps_Val2 = ps_Val2.Substring(1, ps_Val2.Length - 2);
            }
            ps_Val3 = pls_Tokens[pi_Index + 6];
            if (ps_Val3.Length > 1 && ps_Val3.Substring(0, 1) == "\"")
            {
                ps_Val3 = ps_Val3.Substring(1, ps_Val3.Length - 2);
            }
            return true;
        }

        /// <summary>
        /// Like Parm1S, but parses the argument as a double with the invariant culture and
        /// NumberStyles.Any. Text that does not parse leaves 0 and the method still returns true,
        /// so ABS ( "x" ) yields 0.
        /// </summary>
        private bool Parm1N(int pi_Index, int pi_To, ref List<string> pls_Tokens, ref string ps_Error, ref double pd_Val1)
        {
            if ((pi_To - pi_Index) < 3)
            {
                ps_Error = "Argument error: argument count invalid";
                return false;
            }
            ps_Error = "";
            string ls_Num1 = pls_Tokens[pi_Index + 2];
            if (ls_Num1.Length > 1 && ls_Num1.Substring(0, 1) == "\"")
            {
                ls_Num1 = ls_Num1.Substring(1, ls_Num1.Length - 2);
            }
            pd_Val1 = 0;
            double.TryParse(ls_Num1, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out pd_Val1);
            return true;
        }

        /// <summary>
        /// Two-argument numeric counterpart; unlike Parm1N, it leaves ps_Error untouched on
        /// success.
        /// </summary>
        private bool Parm2N(int pi_Index, int pi_To, ref List<string> pls_Tokens, ref string ps_Error, ref double pd_Val1, ref double pd_Val2)
        {
            if ((pi_To - pi_Index) < 5)
            {
                ps_Error = "Argument error: argument count invalid";
                return false;
            }
            string ls_Num1 = pls_Tokens[pi_Index + 2];
            if (ls_Num1.Length > 1 && ls_Num1.Substring(0, 1) == "\"")
            {
                ls_Num1 = ls_Num1.Substring(1, ls_Num1.Length - 2);
            }
            string ls_Num2 = pls_Tokens[pi_Index + 4];
            if (ls_Num2.Length > 1 && ls_Num2.Substring(0, 1) == "\"")
            {
                ls_Num2 = ls_Num2.Substring(1, ls_Num2.Length - 2);
            }
            pd_Val1 = 0;
            pd_Val2 = 0;
            double.TryParse(ls_Num1, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out pd_Val1);
            double.TryParse(ls_Num2, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out pd_Val2);
            return true;
        }

        /// <summary>
        /// Normalizes both operands of the operator at pi_Pos before the numeric test, rewriting
        /// them in the list: a leading "-." becomes "-0." and a leading "." becomes "0.", so -.5
        /// becomes -0.5 and .5 becomes 0.5. It then requires both to pass the engine's IsNumeric;
        /// otherwise it sets the error and returns false.
        /// </summary>
        private bool CheckNumeric(int pi_Pos, ref List<string> pls_Tokens, ref string ps_Error)
        {
            if (pls_Tokens[pi_Pos - 1].Length > 1 && pls_Tokens[pi_Pos - 1].Substring(0, 2) == "-.")
            {
                pls_Tokens[pi_Pos - 1] = "-0" + pls_Tokens[pi_Pos - 1].Substring(1);
            }

            if (pls_Tokens[pi_Pos + 1].Length > 1 && pls_Tokens[pi_Pos + 1].Substring(0, 2) == "-.")
            {
                pls_Tokens[pi_Pos + 1] = "-0" + pls_Tokens[pi_Pos + 1].Substring(1);
            }

            // Empty tokens are skipped, since Substring(0, 1) on an empty string would throw.
            if (pls_Tokens[pi_Pos - 1] != "" && pls_Tokens[pi_Pos - 1].Substring(0, 1) == ".")
            {
                pls_Tokens[pi_Pos - 1] = "0" + pls_Tokens[pi_Pos - 1];
            }

            if (pls_Tokens[pi_Pos + 1] != "" && pls_Tokens[pi_Pos + 1].Substring(0, 1) == ".")
            {
                pls_Tokens[pi_Pos + 1] = "0" + pls_Tokens[pi_Pos + 1];
            }

            if (!io_SE.io_ProgramCode.IsNumeric(pls_Tokens[pi_Pos - 1]) || !io_SE.io_ProgramCode.IsNumeric(pls_Tokens[pi_Pos + 1]))
            {
                ps_Error = "Operand for arithmetic operation is not numeric";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses an integer, stripping surrounding quotes only when both ends are quotes and at
        /// least one character lies between. Anything unparsable, including decimals such as 1.5,
        /// gives 0. int.TryParse here uses the current culture, unlike DoubleVal.
        /// </summary>
        internal int IntVal(string ps_Data)
        {
            int iNum = 0;
            if (ps_Data.Length > 2 && ps_Data.Substring(0, 1) == "\"" && ps_Data.Substring(ps_Data.Length - 1, 1) == "\"")
            {
                int.TryParse(ps_Data.Substring(1, ps_Data.Length - 2), out iNum);
            }
            else
            {
                int.TryParse(ps_Data, out iNum);
            }
            return iNum;
        }

        /// <summary>
        /// Uses the same quote rule as IntVal but parses with the invariant culture and
        /// NumberStyles.Any, so the dot is the decimal separator. A quoted 3.5 and a bare 3.5 both
        /// give 3.5, and anything unparsable, such as a word or an empty quoted string, gives 0.
        /// </summary>
        internal double DoubleVal(string ps_Data)
        {
            double ld_Num = 0.0;
            if (ps_Data.Length > 2 && ps_Data.Substring(0, 1) == "\"" && ps_Data.Substring(ps_Data.Length - 1, 1) == "\"")
            {
                double.TryParse(ps_Data.Substring(1, ps_Data.Length - 2), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out ld_Num);
            }
            else
            {
                double.TryParse(ps_Data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out ld_Num);
            }
            return ld_Num;
        }
    }
}
