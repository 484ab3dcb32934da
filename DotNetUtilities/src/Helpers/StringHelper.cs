/*
 * Text helpers for parsing INI-style lines: they cut text after a ';', pull the name out of a
 * [section] line, and split key=value at the first '='. The ref overloads overwrite the caller's
 * variable, while the others return the new string. GetStringParts returns null for an empty
 * string rather than an array.
 */
using System;


namespace DotNetUtilities.Helpers
{
    public class StringHelper
    {
        public static void ClearAllAfterSemicolon(ref string str)
        {
            int ind = str.IndexOf(';');

            // "a=1;note" becomes "a=1". Text without ';' is left unchanged.
            if (ind >= 0)
            {
                str = str.Substring(0, ind);
            }
        }

        public static string ClearAllAfterSemicolon(string str)
        {
            int ind = str.IndexOf(';');

            if (ind >= 0)
            {
                str = str.Substring(0, ind);
            }

            return str;
        }

        public static string IsSection(string str)
        {
            int start = str.IndexOf('[');
            int end = str.IndexOf(']');

            // Uses the first '[' and the first ']': "[main]" gives "main" and "[]" gives "". "]x["
            // fails the start < end test and gives null.
            if ((start == -1) || (end == -1) || (start >= end))
            {
                return null;
            }

            string retVal = str.Substring(start + 1, end - start - 1);

            return retVal;
        }

        public static string[] IsEntry(string str)
        {
            // Splits at the first '=' only, without trimming: "k=a=b" gives ["k", "a=b"].
            int ind = str.IndexOf('=');

            if (ind == -1)
            {
                return null;
            }

            string[] retVal = new string[2];

            retVal[0] = str.Substring(0, ind);
            retVal[1] = str.Substring(ind + 1);

            return retVal;
        }

        public static string[] GetSubstrings(string str, char seperator)
        {
            int ind = str.IndexOf(seperator);

            if (ind == -1)
            {
                return null;
            }

            string[] retVal = new string[2];

            retVal[0] = str.Substring(0, ind);
            retVal[1] = str.Substring(ind + 1);

            return retVal;
        }

        public static void EliminateAllSpaces(ref string str)
        {
            str = str.Replace(" ", "");
        }

        public static string EliminateAllSpaces(string str)
        {
            return str.Replace(" ","");
        }

        public static void EliminateAllControlSequences(ref string str)
        {
            // Only tab characters are removed. Other control characters stay.
            str = str.Replace("\t", "");
        }

        public static string EliminateAllControlSequences(string str)
        {
            return str.Replace("\t", "");
        }

        public static string[] GetStringParts(string s, char sep)
        {
            // A null s is not equal to "" and so reaches Split, which throws on null.
            if (s == "")
            {
                return null;
            }

            string [] res = s.Split(sep);

            return res;
        }

        public static string[] GetStringParts(string s, char sep, StringSplitOptions splitOptions)
        {
            if (s == "")
            {
                return null;
            }

            string[] res = s.Split(new char[] { sep }, splitOptions);

            return res;
        }

        public static bool Compare(string s1, string s2)
        {
            // Comparison ignores surrounding whitespace and case. A null argument throws at Trim.
            return s1.Trim().ToLower() == s2.Trim().ToLower();
        }
    }
}
