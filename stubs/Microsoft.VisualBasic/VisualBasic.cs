// Stand-in for the parts of Visual Basic's runtime library (Microsoft.VisualBasic.dll) that teltaTia calls.
// Debian's Mono ships no runtime copy of it; these members behave as Visual Basic's do for those calls.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.VisualBasic
{
    /// <summary>
    /// Asc here gives the UTF-16 code of the first character, as AscW does; Visual Basic's Asc
    /// converts characters above 127 through the current ANSI code page, so those codes can differ.
    /// </summary>
    public enum CompareMethod { Binary = 0, Text = 1 }

    public enum VariantType { Empty = 0 }

    public static class Strings
    {
        public static int Len(string Expression) => Expression?.Length ?? 0;

        // Len of a structure is its size in bytes
        public static int Len(object Expression) =>
            Expression == null ? 0 : Expression is string s ? s.Length : Marshal.SizeOf(Expression);

        public static string Mid(string str, int Start, int Length)
        {
            if (Start < 1 || Length < 0) throw new ArgumentException("Start must be 1 or more and Length 0 or more");
            if (str == null || Start > str.Length) return "";
            return str.Substring(Start - 1, Math.Min(Length, str.Length - Start + 1));
        }

        public static int Asc(string String)
        {
            if (string.IsNullOrEmpty(String)) throw new ArgumentException("String is empty");
            return String[0];
        }

        public static char Chr(int CharCode) => (char)CharCode;

        public static string LCase(string Value) => Value?.ToLower();

        public static string Trim(string str) => str == null ? "" : str.Trim(' ');

        // 1-based position of String2 in String1; 0 when not found or String1 is empty
        public static int InStr(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
        {
            if (string.IsNullOrEmpty(String1)) return 0;
            if (string.IsNullOrEmpty(String2)) return 1;
            return String1.IndexOf(String2, Compare == CompareMethod.Binary ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase) + 1;
        }

        /// <summary>
        /// Style goes straight to IFormattable.ToString, so Visual Basic's named formats such as
        /// "Fixed", "Percent" or "Currency" are not recognised here and are handled as custom
        /// format strings instead.
        /// </summary>
        public static string Format(object Expression, string Style = "")
        {
            if (Expression is IFormattable f) return f.ToString(Style, CultureInfo.CurrentCulture);
            return Expression?.ToString() ?? "";
        }

        public static string Replace(string Expression, string Find, string Replacement, int Start = 1, int Count = -1, CompareMethod Compare = CompareMethod.Binary)
        {
            if (string.IsNullOrEmpty(Expression) || Start > Expression.Length) return null;
            string rest = Expression.Substring(Start - 1);
            if (string.IsNullOrEmpty(Find) || Count == 0) return rest;
            var comparison = Compare == CompareMethod.Binary ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase;
            int at = 0, done = 0;
            while ((Count < 0 || done < Count) && (at = rest.IndexOf(Find, at, comparison)) >= 0)
            {
                rest = rest.Substring(0, at) + Replacement + rest.Substring(at + Find.Length);
                at += (Replacement ?? "").Length;
                done++;
            }
            return rest;
        }
    }

    public static class Conversion
    {
        public static double Int(double Number) => Math.Floor(Number);

        public static long Int(long Number) => Number;

        // The number at the start of the text: blanks are skipped, the decimal point is always '.',
        // and reading stops at the first character that cannot continue the number
        public static double Val(string InputStr)
        {
            if (InputStr == null) return 0;
            var digits = new System.Text.StringBuilder();
            bool point = false, exponent = false;
            foreach (char c in InputStr)
            {
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') continue;
                char last = digits.Length > 0 ? digits[digits.Length - 1] : '\0';
                if (char.IsDigit(c)) digits.Append(c);
                else if ((c == '-' || c == '+') && (digits.Length == 0 || last == 'E')) digits.Append(c);
                else if (c == '.' && !point && !exponent) { point = true; digits.Append(c); }
                else if ((c == 'e' || c == 'E' || c == 'd' || c == 'D') && !exponent && digits.Length > 0) { exponent = true; digits.Append('E'); }
                else break;
            }
            string number = digits.ToString().TrimEnd('E', '+', '-');
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class Operators
    {
        public static int CompareString(string Left, string Right, bool TextCompare)
        {
            int result = TextCompare
                ? string.Compare(Left ?? "", Right ?? "", StringComparison.CurrentCultureIgnoreCase)
                : string.CompareOrdinal(Left ?? "", Right ?? "");
            return Math.Sign(result);
        }
    }

    public static class Conversions
    {
        public static int ToInteger(object Value) => checked((int)Math.Round(ToDouble(Value), MidpointRounding.ToEven));

        public static double ToDouble(object Value)
        {
            if (Value == null) return 0;
            if (Value is string s) return Conversion.Val(s);
            if (Value is bool b) return b ? -1 : 0;
            return Convert.ToDouble(Value, CultureInfo.CurrentCulture);
        }

        public static string ToString(char Value) => Value.ToString();

        public static string ToString(object Value) => Value?.ToString();
    }

    public static class ProjectData
    {
        [ThreadStatic] static Exception lastError;

        public static void SetProjectError(Exception ex) => lastError = ex;

        public static void ClearProjectError() => lastError = null;
    }

    public static class Utils
    {
        // ReDim Preserve: the new array keeps what fits of the old one
        public static Array CopyArray(Array arySrc, Array aryDest)
        {
            if (arySrc != null) Array.Copy(arySrc, aryDest, Math.Min(arySrc.Length, aryDest.Length));
            return aryDest;
        }
    }

    public static class StringType
    {
        // The Mid statement: overwrite characters of sDest from StartPosition on, never making it longer
        public static void MidStmtStr(ref string sDest, int StartPosition, int MaxInsertLength, string sInsert)
        {
            // Visual Basic throws ArgumentException when StartPosition lies past the end of sDest;
            // here count comes out 0 or less and the string is left unchanged.
            int count = Math.Min(Math.Min(MaxInsertLength, sInsert?.Length ?? 0), sDest.Length - StartPosition + 1);
            if (count <= 0) return;
            sDest = sDest.Substring(0, StartPosition - 1) + sInsert.Substring(0, count) + sDest.Substring(StartPosition - 1 + count);
        }
    }
}
