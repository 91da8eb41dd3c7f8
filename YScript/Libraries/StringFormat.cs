using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using YScript.Locales;

namespace YScript.Libraries
{
    /// <summary>
    /// string.format: the printf-like '%' conversions of Lua 5.4.
    /// </summary>
    internal static class StringFormat
    {
        private const string AllFlags = "-+ #0";
        private const string OptionChars = AllFlags + "123456789.";

        /// <summary>
        /// A parsed conversion: its flags, its width (0 when absent) and its precision (-1 when
        /// absent).
        /// </summary>
        private struct Spec
        {
            public string Flags;
            public int Width;
            public int Precision;

            public bool Has(char flag) => Flags.IndexOf(flag) >= 0;
        }

        /// <summary>
        /// Applies the conversions of <paramref name="fmt"/> to the script arguments from
        /// <paramref name="arg"/> on and returns the resulting string.
        /// </summary>
        public static string Format(IScript script, string fmt, int arg)
        {
            StringBuilder sb = new StringBuilder(fmt.Length + 16);
            int i = 0;
            while (i < fmt.Length)
            {
                char c = fmt[i++];
                if (c != '%')
                {
                    sb.Append(c);
                    continue;
                }
                if (i < fmt.Length && fmt[i] == '%')
                {
                    sb.Append('%');
                    i++;
                    continue;
                }
                // The option spans flags, digits and '.' and ends at the conversion character.
                int start = i;
                while (i < fmt.Length && OptionChars.IndexOf(fmt[i]) >= 0) i++;
                if (i >= fmt.Length) ScriptAuxiliary.Error(script, SRStringLib.Err_InvalidFormatUnterminated);
                char conv = fmt[i++];
                string option = fmt.Substring(start, i - start);
                Spec spec;
                bool valid;
                switch (conv)
                {
                    case 'c':
                        valid = Parse(option, "-", false, out spec);
                        if (valid) Pad(sb, spec, string.Empty, ((char)ScriptAuxiliary.CheckInteger(script, arg++)).ToString(), false);
                        break;
                    case 'd':
                    case 'i':
                    case 'u':
                    case 'o':
                    case 'x':
                    case 'X':
                        // Sign flags go with the signed conversions only, '#' with the bases.
                        valid = Parse(option, conv == 'd' || conv == 'i' ? "-+ 0" : conv == 'u' ? "-0" : "-#0", true, out spec);
                        if (valid) FormatInteger(sb, spec, ScriptAuxiliary.CheckInteger(script, arg++), conv);
                        break;
                    case 'a':
                    case 'A':
                    case 'e':
                    case 'E':
                    case 'f':
                    case 'F':
                    case 'g':
                    case 'G':
                        valid = Parse(option, AllFlags, true, out spec);
                        if (valid) FormatFloat(sb, spec, ScriptAuxiliary.CheckNumber(script, arg++), conv,
                            script.Culture.NumberFormat.NumberDecimalSeparator);
                        break;
                    case 's':
                        valid = Parse(option, "-", true, out spec);
                        if (valid)
                        {
                            ScriptAuxiliary.CheckAny(script, arg);
                            string s = ScriptAuxiliary.ToString(script, arg++, false);
                            script.Pop(1);
                            if (spec.Precision >= 0 && s.Length > spec.Precision) s = s.Substring(0, spec.Precision);
                            Pad(sb, spec, string.Empty, s, false);
                        }
                        break;
                    case 'q':
                        // '%q' takes no modifiers at all.
                        valid = option.Length == 1;
                        if (valid) AddLiteral(script, sb, arg++);
                        break;
                    default:
                        valid = false;
                        break;
                }
                if (!valid) ScriptAuxiliary.Error(script, SRStringLib.Err_InvalidFormatOption, option, "format");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits an option (its last char being the conversion) into flags, a width of up to two
        /// digits and a precision of up to two digits. Returns false when the option has more, a
        /// flag outside <paramref name="allowed"/> or a precision the conversion does not take.
        /// </summary>
        private static bool Parse(string option, string allowed, bool precision, out Spec spec)
        {
            int k = 0;
            while (AllFlags.IndexOf(option[k]) >= 0) k++;
            spec = new Spec { Flags = option.Substring(0, k), Precision = -1 };
            spec.Width = ReadDigits(option, ref k);
            if (option[k] == '.')
            {
                k++;
                spec.Precision = ReadDigits(option, ref k);
                if (!precision) return false;
            }
            if (k != option.Length - 1) return false;
            foreach (char f in spec.Flags)
            {
                if (allowed.IndexOf(f) < 0) return false;
            }
            return true;
        }

        private static int ReadDigits(string option, ref int k)
        {
            int n = 0;
            for (int count = 0; count < 2 && char.IsDigit(option[k]); count++) n = n * 10 + (option[k++] - '0');
            return n;
        }

        /// <summary>
        /// Appends prefix (sign, "0x") and body padded to the width: spaces on the right with '-',
        /// zeros between prefix and body when <paramref name="zeros"/> holds, spaces on the left
        /// otherwise.
        /// </summary>
        private static void Pad(StringBuilder sb, Spec spec, string prefix, string body, bool zeros)
        {
            int fill = Math.Max(0, spec.Width - prefix.Length - body.Length);
            if (spec.Has('-')) sb.Append(prefix).Append(body).Append(' ', fill);
            else if (zeros) sb.Append(prefix).Append('0', fill).Append(body);
            else sb.Append(' ', fill).Append(prefix).Append(body);
        }

        /// <summary>
        /// %d %i (signed), %u (unsigned) and %o %x %X, the last four on the 64-bit two's complement.
        /// </summary>
        private static void FormatInteger(StringBuilder sb, Spec spec, long v, char conv)
        {
            bool signed = conv == 'd' || conv == 'i';
            ulong u = signed && v < 0 ? (ulong)(-(v + 1)) + 1 : (ulong)v;
            string digits;
            switch (conv)
            {
                case 'o': digits = Convert.ToString(v, 8); break;
                case 'x': digits = u.ToString("x"); break;
                case 'X': digits = u.ToString("X"); break;
                default: digits = u.ToString(CultureInfo.InvariantCulture); break;
            }
            // The precision is a minimum count of digits; a zero value with precision 0 has none.
            if (spec.Precision == 0 && u == 0) digits = string.Empty;
            digits = digits.PadLeft(Math.Max(spec.Precision, 0), '0');
            string prefix = string.Empty;
            if (signed) prefix = v < 0 ? "-" : spec.Has('+') ? "+" : spec.Has(' ') ? " " : string.Empty;
            else if (spec.Has('#') && conv == 'o' && !digits.StartsWith("0")) digits = "0" + digits;
            else if (spec.Has('#') && conv != 'o' && u != 0) prefix = conv == 'x' ? "0x" : "0X";
            Pad(sb, spec, prefix, digits, spec.Has('0') && spec.Precision < 0);
        }

        /// <summary>
        /// %a %e %f %g and their upper-case forms, with <paramref name="point"/> as decimal point.
        /// </summary>
        private static void FormatFloat(StringBuilder sb, Spec spec, double x, char conv, string point)
        {
            bool upper = char.IsUpper(conv);
            string prefix = double.IsNegative(x) ? "-" : spec.Has('+') ? "+" : spec.Has(' ') ? " " : string.Empty;
            if (!double.IsFinite(x))
            {
                string text = double.IsNaN(x) ? "nan" : "inf";
                Pad(sb, spec, prefix, upper ? text.ToUpperInvariant() : text, false);
                return;
            }
            double ax = Math.Abs(x);
            bool alt = spec.Has('#');
            int p = spec.Precision;
            string body;
            switch (char.ToLowerInvariant(conv))
            {
                case 'a':
                    prefix += upper ? "0X" : "0x";
                    body = HexFloat(ax, p, alt, point);
                    break;
                case 'f':
                    body = Fixed(ax, p < 0 ? 6 : p, alt, point);
                    break;
                case 'e':
                    body = Exponent(ax, p < 0 ? 6 : p, alt, point);
                    break;
                default:
                    {
                        // %g picks %e or %f after the exponent %e would show, then drops trailing
                        // zeros unless '#' is given.
                        int digits = p < 0 ? 6 : p == 0 ? 1 : p;
                        int exp = Decimal(ax, digits - 1, out _);
                        body = exp < -4 || exp >= digits
                            ? Exponent(ax, digits - 1, alt, point)
                            : Fixed(ax, digits - 1 - exp, alt, point);
                        int e = body.IndexOf('e');
                        string mantissa = e < 0 ? body : body.Substring(0, e);
                        if (!alt && mantissa.Contains(point))
                            body = mantissa.TrimEnd('0').TrimEnd(point.ToCharArray()) + body.Substring(mantissa.Length);
                        break;
                    }
            }
            Pad(sb, spec, prefix, upper ? body.ToUpperInvariant() : body, spec.Has('0'));
        }

        /// <summary>
        /// Returns ax * 10^k rounded to an integer, ties to even, computed exactly.
        /// </summary>
        private static BigInteger Scale(double ax, int k)
        {
            long bits = BitConverter.DoubleToInt64Bits(ax);
            int exp = (int)(bits >> 52) & 0x7FF;
            long mantissa = bits & 0xFFFFFFFFFFFFFL;
            if (exp == 0) exp = 1;
            else mantissa |= 1L << 52;
            exp -= 1075;
            BigInteger num = mantissa, den = BigInteger.One;
            if (exp > 0) num <<= exp;
            else den <<= -exp;
            if (k > 0) num *= BigInteger.Pow(10, k);
            else den *= BigInteger.Pow(10, -k);
            BigInteger q = BigInteger.DivRem(num, den, out BigInteger r);
            int half = (r * 2).CompareTo(den);
            return half > 0 || (half == 0 && !q.IsEven) ? q + 1 : q;
        }

        /// <summary>
        /// Rounds ax to 1 + <paramref name="p"/> significant digits and returns the decimal
        /// exponent of the first one; <paramref name="digits"/> gets the digits.
        /// </summary>
        private static int Decimal(double ax, int p, out string digits)
        {
            int exp = ax == 0 ? 0 : (int)Math.Floor(Math.Log10(ax));
            BigInteger q;
            while (true)
            {
                q = Scale(ax, p - exp);
                if (q >= BigInteger.Pow(10, p + 1)) exp++;
                else if (ax != 0 && q < BigInteger.Pow(10, p)) exp--;
                else break;
            }
            digits = q.ToString(CultureInfo.InvariantCulture).PadLeft(p + 1, '0');
            return exp;
        }

        private static string Fixed(double ax, int p, bool alt, string point)
        {
            string digits = Scale(ax, p).ToString(CultureInfo.InvariantCulture).PadLeft(p + 1, '0');
            int whole = digits.Length - p;
            return digits.Substring(0, whole) + (p > 0 || alt ? point : string.Empty) + digits.Substring(whole);
        }

        private static string Exponent(double ax, int p, bool alt, string point)
        {
            int exp = Decimal(ax, p, out string digits);
            return digits.Substring(0, 1) + (p > 0 || alt ? point : string.Empty) + digits.Substring(1)
                + (exp < 0 ? "e-" : "e+") + Math.Abs(exp).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hexadecimal digits and binary exponent of ax, without the "0x": all significant digits
        /// when <paramref name="p"/> is negative, else rounded (ties to even) or padded to p.
        /// Subnormals keep a leading 0 and exponent -1022.
        /// </summary>
        private static string HexFloat(double ax, int p, bool alt, string point)
        {
            long bits = BitConverter.DoubleToInt64Bits(ax);
            int exp = (int)(bits >> 52) & 0x7FF;
            long fraction = bits & 0xFFFFFFFFFFFFFL;
            long lead = exp == 0 ? 0 : 1;
            exp = ax == 0 ? 0 : exp == 0 ? -1022 : exp - 1023;
            string hex = fraction.ToString("x13");
            if (p < 0) hex = hex.TrimEnd('0');
            else if (p >= 13) hex = hex.PadRight(p, '0');
            else
            {
                int drop = 4 * (13 - p);
                long full = (lead << 52) | fraction;
                long q = full >> drop, rest = full & ((1L << drop) - 1), half = 1L << (drop - 1);
                if (rest > half || (rest == half && (q & 1) == 1)) q++;
                lead = q >> (4 * p);
                hex = p == 0 ? string.Empty : (q & ((1L << (4 * p)) - 1)).ToString("x" + p);
            }
            return lead + (hex.Length > 0 || alt ? point : string.Empty) + hex
                + (exp < 0 ? "p-" : "p+") + Math.Abs(exp).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// %q: the argument as a literal the language reads back. Strings are quoted with
        /// escapes, integers written in decimal (the minimum in hex), floats in decimal with the
        /// digits that read back the same value and always a '.' or an exponent.
        /// </summary>
        private static void AddLiteral(IScript script, StringBuilder sb, int arg)
        {
            switch (script.Type(arg))
            {
                case ScriptValueType.String:
                    {
                        string s = script.ToString(arg);
                        sb.Append('"');
                        for (int k = 0; k < s.Length; k++)
                        {
                            char c = s[k];
                            if (c == '"' || c == '\\' || c == '\n') sb.Append('\\').Append(c);
                            // Control chars become decimal escapes; before a digit, four hex digits, as a
                            // decimal escape takes up to five digits and one with a leading 0 is octal.
                            else if (c < 32 || c == 127)
                                sb.Append('\\').Append(k + 1 < s.Length && char.IsDigit(s[k + 1]) ? "x" + ((int)c).ToString("X4") : ((int)c).ToString(CultureInfo.InvariantCulture));
                            else sb.Append(c);
                        }
                        sb.Append('"');
                        break;
                    }
                case ScriptValueType.Integer:
                    {
                        long n = script.ToInteger(arg).Value;
                        sb.Append(n == long.MinValue ? "0x8000000000000000" : n.ToString(CultureInfo.InvariantCulture));
                        break;
                    }
                case ScriptValueType.Float:
                    {
                        double x = script.ToNumber(arg).Value;
                        if (double.IsNaN(x)) sb.Append("(0/0)");
                        else if (double.IsInfinity(x)) sb.Append(x > 0 ? "1e9999" : "-1e9999");
                        else
                        {
                            string r = x.ToString("R", CultureInfo.InvariantCulture);
                            sb.Append(r).Append(r.IndexOfAny(new[] { '.', 'E' }) < 0 ? ".0" : string.Empty);
                        }
                        break;
                    }
                case ScriptValueType.Nil:
                case ScriptValueType.True:
                case ScriptValueType.False:
                    sb.Append(ScriptAuxiliary.ToString(script, arg, false));
                    script.Pop(1);
                    break;
                default:
                    ScriptAuxiliary.CheckAny(script, arg);
                    ScriptAuxiliary.ArgError(script, arg, SRStringLib.Err_FormatValueHasNoLiteralForm);
                    break;
            }
        }
    }
}
