/*
 * Implements the script-facing string functions, registered as a global module named "string".
 * Each function reads its arguments from the script stack through ScriptAuxiliary checks, pushes
 * its results and returns how many it pushed. Positions are 1-based and may be negative; PosRelat
 * resolves them, and each function then clamps them its own way. Plain functions work on UTF-16
 * code units, while the u-prefixed ones treat a surrogate pair as one character. The pattern
 * functions build a LuaPattern over the subject and turn a LuaPatternException into a script
 * error. Byte data is kept as strings with one char, 0–255, per byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    [Module("string", IsGlobal = true)]
    public class StringLibrary : BaseScriptModule
    {
        /// <summary>
        /// Registry key of the metatable that lets strings use method-call syntax; the key is
        /// passed to both NewMetatable and SetMetatable in OpenModule.
        /// </summary>
        private const string StringMetaTableName = "string*";

        public override void OpenModule(IScript script)
        {
            base.OpenModule(script);
            // Minimal metatable so method-call syntax works on strings.
            if (ScriptAuxiliary.NewMetatable(script, StringMetaTableName))
            {
                // The metatable was just created, so it sits on top; the value below it is copied
                // up and stored as its __index, which is what method calls on strings look up.
                script.PushStack(-2);
                script.SetField(-2, "__index");
                // Messages name strings by their type, not by this registry name.
                script.PushNil().SetField(-2, "__name");
            }
            // Removes the metatable pushed by NewMetatable, whether it was new or already there.
            script.Pop(1);
            // The metatable is attached through a throwaway empty string, which the next line
            // pops.
            ScriptAuxiliary.SetMetatable(script.PushString(string.Empty), StringMetaTableName);
            script.Pop(1);
        }

        // Resolves Lua string-index conventions (1-based, negative from end)
        // into a 1-based absolute position; positions before the start become 0.
        private static long PosRelat(long pos, int len)
        {
            // Non-negative positions pass through unclamped, so a position past the end stays past
            // it. With len 5: 7 stays 7, -2 gives 4, -5 gives 1 and -6 gives 0.
            if (pos >= 0) return pos;
            if (pos < -len) return 0;
            return len + pos + 1;
        }

        [Function("len")]
        public int Len(IScript script)
        {
            // Length counts UTF-16 code units, so a character outside the BMP counts as 2; ulen
            // counts code points.
            script.PushInt(ScriptAuxiliary.CheckString(script, 1).Length);
            return 1;
        }

        [Function("sub")]
        public int Sub(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            int len = s.Length;
            long i = PosRelat(ScriptAuxiliary.CheckInteger(script, 2), len);
            // The end defaults to -1, which resolves to len, so sub(s, i) runs to the end of the
            // string.
            long j = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, -1), len);
            // Clamping runs after PosRelat: i is raised to 1 and j lowered to len. For "hello",
            // sub(2, -2) gives i=2, j=4 and Substring(1, 3), which is "ell". If i ends up past j,
            // as with any i beyond len, the result is empty.
            if (i < 1) i = 1;
            if (j > len) j = len;
            script.PushString(i <= j
                ? s.Substring((int)i - 1, (int)(j - i + 1))
                : string.Empty);
            return 1;
        }

        [Function("upper")]
        public int Upper(IScript script)
        {
            // The casing follows script.Culture, so the same script can give different results
            // under different cultures.
            script.PushString(ScriptAuxiliary.CheckString(script, 1).ToUpper(script.Culture));
            return 1;
        }

        [Function("lower")]
        public int Lower(IScript script)
        {
            script.PushString(ScriptAuxiliary.CheckString(script, 1).ToLower(script.Culture));
            return 1;
        }

        [Function("rep")]
        public int Rep(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            long n = ScriptAuxiliary.CheckInteger(script, 2);
            string sep = ScriptAuxiliary.OptionalString(script, 3, string.Empty);
            // Copies of nothing give nothing, however many there are.
            if (n <= 0 || s.Length + sep.Length == 0)
            {
                script.PushString(string.Empty);
                return 1;
            }
            // Length is computed in long, and checked by dividing so a large n cannot overflow
            // either; e.g. "ab" repeated 3 times with "," gives 2*3 + 1*2 = 8.
            long total = s.Length * n + sep.Length * (n - 1);
            ScriptAuxiliary.ArgCheck(script, (long)s.Length + sep.Length <= int.MaxValue / n, 2, SRStringLib.Err_ResultingStringTooLarge);
            // The capacity is the exact result length from the line above, so the builder is sized
            // once.
            StringBuilder sb = new StringBuilder((int)total);
            for (long k = 0; k < n; k++)
            {
                // The separator goes only between copies, never before the first or after the
                // last.
                if (k > 0) sb.Append(sep);
                sb.Append(s);
            }
            script.PushString(sb.ToString());
            return 1;
        }

        [Function("reverse")]
        public int Reverse(IScript script)
        {
            // The reversal is per UTF-16 code unit, like the other non-u functions.
            char[] chars = ScriptAuxiliary.CheckString(script, 1).ToCharArray();
            Array.Reverse(chars);
            script.PushString(new string(chars));
            return 1;
        }

        [Function("byte")]
        public int Byte(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            int len = s.Length;
            // Both bounds default so that byte(s) returns the first unit and byte(s, i) returns
            // only unit i, because j defaults to the resolved i.
            long i = PosRelat(ScriptAuxiliary.OptionalInteger(script, 2, 1), len);
            long j = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, i), len);
            if (i < 1) i = 1;
            if (j > len) j = len;
            // An empty range returns no values at all, not nil.
            if (i > j) return 0;
            int n = (int)(j - i + 1);
            // Makes sure the stack has room for n results before pushing them one by one. For
            // "abc", byte(-2) gives i=j=2 and pushes 98.
            ScriptAuxiliary.CheckStack(script, n, SRStringLib.Err_TooManyResults);
            for (int k = 0; k < n; k++)
            {
                script.PushInt(s[(int)i - 1 + k]);
            }
            return n;
        }

        [Function("char")]
        public int Char(IScript script)
        {
            int argc = script.Top();
            StringBuilder sb = new StringBuilder(argc);
            for (int i = 1; i <= argc; i++)
            {
                long code = ScriptAuxiliary.CheckInteger(script, i);
                ScriptAuxiliary.ArgCheck(script, code >= 0 && code <= 0x10FFFF, i, SRStringLib.Err_ValueOutOfRange);
                // Values up to 0xFFFF go in as a single code unit, including the surrogate range
                // that char.ConvertFromUtf32 would reject. Larger values become a surrogate pair;
                // for example 0x1F600 adds two chars.
                if (code <= 0xFFFF)
                {
                    sb.Append((char)code);
                }
                else
                {
                    sb.Append(char.ConvertFromUtf32((int)code));
                }
            }
            script.PushString(sb.ToString());
            return 1;
        }

        /// <summary>
        /// Decodes the character that starts at 0-based idx and returns its code point and how many
        /// code units it spans. A proper high–low pair spans 2. A lone surrogate, meaning a low one
        /// or a high one with no low after it, raises a script error, so callers never get a
        /// half-pair value.
        /// </summary>
        private static (int Codepoint, int Width) DecodeAt(IScript script, string s, int idx)
        {
            char c = s[idx];
            if (char.IsHighSurrogate(c) && idx + 1 < s.Length && char.IsLowSurrogate(s[idx + 1]))
            {
                return (char.ConvertToUtf32(c, s[idx + 1]), 2);
            }
            if (char.IsSurrogate(c))
            {
                ScriptAuxiliary.Error(script, SRStringLib.Err_InvalidUnicodePosition);
            }
            return (c, 1);
        }

        [Function("ucodepoint")]
        public int UCodepoint(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            int len = s.Length;
            long i = PosRelat(ScriptAuxiliary.OptionalInteger(script, 2, 1), len);
            // j defaults to the resolved i, so a single position gives one code point. Only i is
            // range-checked; j is just capped at len.
            long j = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, i), len);
            ScriptAuxiliary.ArgCheck(script, i >= 1 && i <= len, 2, SRStringLib.Err_InitialPositionOutOfString);
            if (j > len) j = len;
            List<int> codes = new List<int>();
            int idx = (int)i - 1;
            // idx is 0-based and j is 1-based, so idx < j includes the unit at position j, and a
            // pair starting there is decoded whole. For "a😀" (len 3) with i=1, j=3, the codes are
            // 97 at idx 0 and 0x1F600 at idx 1, and the loop stops at idx 3.
            while (idx < j)
            {
                var (cp, width) = DecodeAt(script, s, idx);
                codes.Add(cp);
                idx += width;
            }
            // Every code point is decoded before anything is pushed, so a decode error leaves no
            // partial results on the stack, and the stack is checked once for the full count.
            ScriptAuxiliary.CheckStack(script, codes.Count, SRStringLib.Err_TooManyResults);
            foreach (int cp in codes)
            {
                script.PushInt(cp);
            }
            return codes.Count;
        }

        [Function("ulen")]
        public int ULen(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            int len = s.Length;
            long i = PosRelat(ScriptAuxiliary.OptionalInteger(script, 2, 1), len);
            long j = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, -1), len);
            if (i < 1) i = 1;
            if (j > len) j = len;
            int count = 0;
            int idx = (int)i - 1;
            while (idx < j)
            {
                char c = s[idx];
                // A low surrogate here, or a high one not followed by a low one, is an invalid
                // sequence. The function then returns nil and the 1-based position of the bad
                // unit, not a count.
                if (char.IsLowSurrogate(c) ||
                    (char.IsHighSurrogate(c) && (idx + 1 >= s.Length || !char.IsLowSurrogate(s[idx + 1]))))
                {
                    script.PushNil();
                    script.PushInt(idx + 1);
                    return 2;
                }
                // A high surrogate that reaches this line is known to have its low half next, so
                // both are skipped and counted as one. For "a😀" the count is 2.
                idx += char.IsHighSurrogate(c) ? 2 : 1;
                count++;
            }
            script.PushInt(count);
            return 1;
        }

        [Function("uoffset")]
        public int UOffset(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            int len = s.Length;

            // A continuation is a low surrogate. Positions outside 1..len are never continuations,
            // which stops the scans below at either end.
            bool IsCont(long p) => p >= 1 && p <= len && char.IsLowSurrogate(s[(int)p - 1]);

            long n = ScriptAuxiliary.CheckInteger(script, 2);
            // Counting forward starts at the first unit by default, and counting backward starts
            // just past the end.
            long defaultStart = n >= 0 ? 1 : len + 1;
            long i = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, defaultStart), len);
            ScriptAuxiliary.ArgCheck(script, i >= 1 && i <= len + 1, 3, SRStringLib.Err_InitialPositionOutOfString);

            if (n == 0)
            {
                while (i > 1 && IsCont(i)) i--;
            }
            else
            {
                // For a nonzero n, i must not point into the middle of a pair.
                ScriptAuxiliary.ArgCheck(script, !IsCont(i), 3, SRStringLib.Err_InvalidUnicodePosition);
                if (n < 0)
                {
                    // Each backward step moves one unit and then past any low surrogates, so a
                    // pair counts as one character. With "a😀b" (len 4), n=-1 starts at 5 and stops
                    // at 4.
                    while (n < 0 && i > 1) { i--; while (i > 1 && IsCont(i)) i--; n++; }
                }
                else
                {
                    // The character at i counts as the first one, so one fewer step is needed.
                    // With "a😀b", n=3 steps from 1 to 2 and then from 3 to 4, so it returns 4, the
                    // position of "b".
                    n--;
                    while (n > 0 && i <= len) { i++; while (IsCont(i)) i++; n--; }
                }
            }

            // If the string ran out before all n steps were taken, there is no such character and
            // nil is returned.
            if (n != 0) script.PushNil();
            else script.PushInt(i);
            return 1;
        }

        /// <summary>
        /// Iterator for ucodes. Argument 1 is the subject and argument 2 is the 1-based position of
        /// the previous character, where 0 means not started. It skips the previous character by
        /// its decoded width and returns the next position and code point, or nothing at the end.
        /// For "a😀": 0 gives (1, 97), 1 gives (2, 0x1F600), and 2 steps to 3, which equals len and
        /// ends the loop.
        /// </summary>
        private static int UCodesIterator(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            long prev = ScriptAuxiliary.CheckInteger(script, 2);
            int len = s.Length;

            int p;
            if (prev <= 0)
            {
                p = 0;
            }
            else
            {
                // A control value that falls inside a pair fails in DecodeAt, because a low
                // surrogate on its own is rejected there.
                ScriptAuxiliary.ArgCheck(script, prev >= 1 && prev <= len, 2, SRStringLib.Err_InvalidUnicodePosition);
                int width = DecodeAt(script, s, (int)prev - 1).Width;
                p = (int)prev - 1 + width;
            }

            if (p >= len) return 0;
            int code = DecodeAt(script, s, p).Codepoint;
            script.PushInt(p + 1);
            script.PushInt(code);
            return 2;
        }

        [Function("ucodes")]
        public int UCodes(IScript script)
        {
            ScriptAuxiliary.CheckString(script, 1);
            // Returns the iterator, a copy of the subject string and the starting control value 0,
            // so a generic for loop feeds the last position back as argument 2.
            script.PushFunction(UCodesIterator);
            script.PushStack(1);
            script.PushInt(0);
            return 3;
        }

        [Function("toencoding")]
        public int ToEncoding(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            System.Text.Encoding enc = IOLibrary.ResolveRequiredEncoding(script, 2);

            // The bytes come from the encoding named by argument 2. Each byte is stored as one
            // char in the range 0–255, which is the byte-string form fromencoding takes back.
            byte[] bytes = enc.GetBytes(s);
            char[] chars = new char[bytes.Length];
            for (int k = 0; k < bytes.Length; k++)
            {
                chars[k] = (char)bytes[k];
            }
            script.PushString(new string(chars));
            return 1;
        }

        [Function("fromencoding")]
        public int FromEncoding(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            // Argument 1 is checked to be a byte string before each char is cast to byte; the cast
            // keeps only the low 8 bits.
            LuaPack.ValidateByteString(script, 1, s);
            System.Text.Encoding enc = IOLibrary.ResolveRequiredEncoding(script, 2);

            byte[] bytes = new byte[s.Length];
            for (int k = 0; k < s.Length; k++)
            {
                bytes[k] = (byte)s[k];
            }

            try
            {
                // The encoding is cloned so the fallback is set on a writable copy; encodings
                // returned by Encoding.GetEncoding are read-only and throw on that setter.
                System.Text.Encoding strict = (System.Text.Encoding)enc.Clone();
                // With the exception fallback, invalid byte sequences throw instead of decoding to
                // replacement characters. The catch below turns that into an argument error that
                // names the encoding.
                strict.DecoderFallback = System.Text.DecoderFallback.ExceptionFallback;
                script.PushString(strict.GetString(bytes));
            }
            catch (System.Text.DecoderFallbackException)
            {
                return ScriptAuxiliary.ArgError(script, 1, string.Format(
                    SRStringLib.Err_EncodingDecodeFailed, enc.WebName));
            }
            return 1;
        }

        [Function("format")]
        public int Format(IScript script)
        {
            string fmt = ScriptAuxiliary.CheckString(script, 1);
            // Format arguments start at stack index 2, right after the format string.
            script.PushString(StringFormat.Format(script, fmt, 2));
            return 1;
        }

        [Function("netformat")]
        public int NetFormat(IScript script)
        {
            string fmt = ScriptAuxiliary.CheckString(script, 1);
            // All arguments after the format string become .NET format arguments, so {0} refers to
            // the second script argument.
            int argc = script.Top() - 1;
            object[] args = new object[argc];
            for (int i = 0; i < argc; i++)
            {
                args[i] = ToNetFormatArg(script, i + 2);
            }

            try
            {
                // Composite .NET formatting runs under the script's culture. A malformed
                // placeholder, or an index beyond the given arguments, throws FormatException,
                // which is reported against argument 1.
                script.PushString(string.Format(script.Culture, fmt, args));
            }
            catch (FormatException)
            {
                ScriptAuxiliary.ArgError(script, 1, SRStringLib.Err_InvalidNetFormatString);
            }
            return 1;
        }

        private static object ToNetFormatArg(IScript script, int index)
        {
            // Nil, booleans and numbers are passed as .NET values so numeric format specifiers can
            // apply to them. Every other type is passed as its string form.
            switch (script.Type(index))
            {
                case ScriptValueType.Nil:
                    return null;
                case ScriptValueType.True:
                    return true;
                case ScriptValueType.False:
                    return false;
                case ScriptValueType.Integer:
                    return script.ToInteger(index).Value;
                case ScriptValueType.Float:
                    return script.ToNumber(index).Value;
                default:
                    return ScriptAuxiliary.ToString(script, index, false);
            }
        }

        [Function("find")]
        public int Find(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string p = ScriptAuxiliary.CheckString(script, 2);
            int ls = s.Length;
            long init = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), ls);
            if (init < 1) init = 1;
            else if (init > ls + 1)
            {
                script.PushNil();
                return 1;
            }

            // A truthy argument 4, or a pattern with no special characters, uses an ordinal
            // substring search instead of the pattern engine. For example, "ll" in "hello" is
            // found at index 2, giving 3 and 4.
            if (script.ToBoolean(4) || LuaPattern.HasNoSpecials(p))
            {
                int idx = s.IndexOf(p, (int)init - 1, StringComparison.Ordinal);
                if (idx < 0)
                {
                    script.PushNil();
                    return 1;
                }
                script.PushInt(idx + 1);
                script.PushInt(idx + p.Length);
                return 2;
            }

            try
            {
                LuaPattern lp = new LuaPattern(s, p);
                // FindFrom takes a 0-based start and returns a 0-based start with an exclusive
                // end. Adding 1 to the start gives 1-based inclusive bounds, and the end is
                // already the 1-based position of the last char.
                var match = lp.FindFrom((int)init - 1);
                if (match == null)
                {
                    script.PushNil();
                    return 1;
                }
                script.PushInt(match.Value.Item1 + 1);
                script.PushInt(match.Value.Item2);
                // Explicit captures follow the two positions. Passing false means a pattern with
                // no captures adds nothing, not the whole match.
                return 2 + PushCaptures(script, lp, match.Value.Item1, match.Value.Item2, false);
            }
            catch (LuaPatternException ex)
            {
                return ScriptAuxiliary.Error(script, ex.Message);
            }
        }

        /// <summary>
        /// Pushes the captures of the match spanning 0-based [s, e) and returns how many it pushed;
        /// the caller adds that count to its own return value.
        /// </summary>
        private static int PushCaptures(IScript script, LuaPattern lp, int s, int e, bool wholeIfEmpty)
        {
            int n = 0;
            foreach (object cap in lp.GetCaptures(s, e, wholeIfEmpty))
            {
                PushCaptureValue(script, cap);
                n++;
            }
            return n;
        }

        private static void PushCaptureValue(IScript script, object value)
        {
            // A long capture is pushed as an integer (a position); any other capture is pushed as
            // a string.
            if (value is long p) script.PushInt(p);
            else script.PushString((string)value);
        }

        [Function("match")]
        public int Match(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string p = ScriptAuxiliary.CheckString(script, 2);
            int ls = s.Length;
            long init = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), ls);
            if (init < 1) init = 1;
            else if (init > ls + 1)
            {
                script.PushNil();
                return 1;
            }

            try
            {
                LuaPattern lp = new LuaPattern(s, p);
                var match = lp.FindFrom((int)init - 1);
                if (match == null)
                {
                    script.PushNil();
                    return 1;
                }
                // Unlike find, only captures are returned, and passing true makes a capture-free
                // pattern return the whole match.
                return PushCaptures(script, lp, match.Value.Item1, match.Value.Item2, true);
            }
            catch (LuaPatternException ex)
            {
                return ScriptAuxiliary.Error(script, ex.Message);
            }
        }

        private static int GMatchIterator(IScript script)
        {
            // The closure carries its state in three upvalues: the subject, the pattern and the
            // GMatchBox that holds progress between calls. The pattern object is rebuilt on each
            // call.
            string s = script.ToString(script.UpValIndex(1));
            string p = script.ToString(script.UpValIndex(2));
            script.PushStack(script.UpValIndex(3));
            GMatchBox box = (GMatchBox)script.ToUserData(-1);
            script.Pop(1);

            // Pos past the length marks the iteration as finished, so later calls keep returning
            // nil.
            if (box.Pos > s.Length)
            {
                script.PushNil();
                return 1;
            }

            try
            {
                LuaPattern lp = new LuaPattern(s, p);
                var match = lp.FindFrom(box.Pos);
                // An empty match right at the end of the previous match is skipped, as gsub does.
                if (match != null && match.Value.Item2 == box.LastMatch)
                    match = box.Pos < s.Length ? lp.FindFrom(box.Pos + 1) : null;
                if (match == null)
                {
                    box.Pos = s.Length + 1;
                    script.PushNil();
                    return 1;
                }
                // After an empty match the next search starts one char later, so the iteration
                // cannot repeat the same empty match forever.
                box.Pos = match.Value.Item2 > match.Value.Item1 ? match.Value.Item2 : match.Value.Item2 + 1;
                box.LastMatch = match.Value.Item2;
                return PushCaptures(script, lp, match.Value.Item1, match.Value.Item2, true);
            }
            catch (LuaPatternException ex)
            {
                return ScriptAuxiliary.Error(script, ex.Message);
            }
        }

        /// <summary>
        /// Mutable progress shared by all calls of one gmatch closure. Pos is the 0-based position
        /// where the next search starts, and LastMatch is the exclusive end of the previous match;
        /// -1 means none, so the first match is never skipped.
        /// </summary>
        private sealed class GMatchBox
        {
            public int Pos;
            public int LastMatch = -1;
        }

        [Function("gmatch")]
        public int GMatch(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string p = ScriptAuxiliary.CheckString(script, 2);
            // A start past the end is not rejected here; it sets Pos beyond the length, so the
            // first call returns nil.
            long init = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), s.Length);
            if (init < 1) init = 1;

            script.PushString(s);
            script.PushString(p);
            script.PushUserData(new GMatchBox { Pos = (int)init - 1 }, 0);
            script.PushClosure(GMatchIterator, 3);
            return 1;
        }

        /// <summary>
        /// Consumes the value on top of the stack. Nil or false keeps the original matched text, a
        /// string or number is appended as text, and any other type raises an error.
        /// </summary>
        private static void AppendResultValue(IScript script, StringBuilder sb, string whole)
        {
            ScriptValueType vt = script.Type(-1);
            if (vt == ScriptValueType.Nil || vt == ScriptValueType.False)
            {
                sb.Append(whole);
            }
            else if (vt == ScriptValueType.String || vt == ScriptValueType.Integer || vt == ScriptValueType.Float)
            {
                sb.Append(script.ToString(-1));
            }
            else
            {
                ScriptAuxiliary.Error(script, string.Format(SRStringLib.Err_InvalidReplacementValue, ScriptAuxiliary.TypeName(script, -1)));
            }
            script.Pop(1);
        }

        private static void AppendCaptureValue(StringBuilder sb, object cap)
        {
            // Position captures are written with the invariant culture, so the digits never depend
            // on the script's culture.
            sb.Append(cap is long lng
                ? lng.ToString(CultureInfo.InvariantCulture)
                : (string)cap);
        }

        /// <summary>
        /// Expands a gsub replacement string. In it, %% is a literal percent, %0 is the whole match
        /// and %1 to %9 are captures. Captures are fetched with false, so their count reflects only
        /// explicit captures. For example, the pattern "(%w+)" with "&lt;%1&gt;" turns "hello
        /// world" into "&lt;hello&gt; &lt;world&gt;".
        /// </summary>
        private static void AppendStringTemplate(IScript script, StringBuilder sb, LuaPattern lp, string whole, int start, int end, string template)
        {
            List<object> caps = new List<object>(lp.GetCaptures(start, end, false));
            for (int i = 0; i < template.Length; i++)
            {
                char ch = template[i];
                if (ch != '%')
                {
                    sb.Append(ch);
                    continue;
                }
                i++;
                if (i >= template.Length)
                {
                    ScriptAuxiliary.Error(script, SRStringLib.Err_InvalidPercentInReplacement);
                    return;
                }
                char c = template[i];
                if (c == '%')
                {
                    sb.Append('%');
                }
                else if (c == '0')
                {
                    sb.Append(whole);
                }
                else if (c >= '1' && c <= '9')
                {
                    int idx = c - '1';
                    // With no explicit captures, %1 stands for the whole match; a higher index, or
                    // %2 with one capture, is an error.
                    if (caps.Count == 0 && idx == 0)
                    {
                        sb.Append(whole);
                    }
                    else if (idx >= caps.Count)
                    {
                        ScriptAuxiliary.Error(script, string.Format(SRStringLib.Err_InvalidCaptureIndexInReplacement, c));
                    }
                    else
                    {
                        AppendCaptureValue(sb, caps[idx]);
                    }
                }
                else
                {
                    ScriptAuxiliary.Error(script, SRStringLib.Err_InvalidPercentInReplacement);
                }
            }
        }

        /// <summary>
        /// Returns the key used for a table replacement: the first capture, or the whole match if
        /// the pattern has none.
        /// </summary>
        private static object FirstCapture(LuaPattern lp, int s, int e, string whole)
        {
            foreach (object cap in lp.GetCaptures(s, e, true))
            {
                return cap;
            }
            return whole;
        }

        private static void AppendReplacement(IScript script, StringBuilder sb, LuaPattern lp, string s, int start, int end, int replArg)
        {
            string whole = s.Substring(start, end - start);
            ScriptValueType vt = script.Type(replArg);

            if (vt == ScriptValueType.String || vt == ScriptValueType.Integer || vt == ScriptValueType.Float)
            {
                AppendStringTemplate(script, sb, lp, whole, start, end, script.ToString(replArg));
                return;
            }

            if (vt == ScriptValueType.Table)
            {
                // Pushes the table and then the key; GetTable replaces the key with the looked-up
                // value, AppendResultValue pops that value and the final Pop removes the table
                // copy, which leaves the stack as it was.
                script.PushStack(replArg);
                PushCaptureValue(script, FirstCapture(lp, start, end, whole));
                script.GetTable(-2);
                AppendResultValue(script, sb, whole);
                script.Pop(1);
                return;
            }

            // The function is pushed after the captures and then moved below them, so Call gets
            // the function followed by the captures as arguments, with the whole match as the
            // argument if there are none.
            int captureCount = PushCaptures(script, lp, start, end, true);
            script.PushStack(replArg);
            script.Insert(-(captureCount + 1));
            script.Call(captureCount, 1);
            AppendResultValue(script, sb, whole);
        }

        [Function("gsub")]
        public int GSub(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string p = ScriptAuxiliary.CheckString(script, 2);
            // The replacement must be a string, a number, a function or a table; AppendReplacement
            // picks its path by that type.
            ScriptAuxiliary.CheckType(script, 3, "string/function/table",
                ScriptValueType.String, ScriptValueType.Integer, ScriptValueType.Float,
                ScriptValueType.ExternalFunction, ScriptValueType.ScriptFunction, ScriptValueType.Table);
            // An omitted or nil limit means no limit. A limit of 0 or less skips the loop, so the
            // subject comes back unchanged with a count of 0.
            long maxN = script.IsNoneOrNil(4) ? long.MaxValue : ScriptAuxiliary.CheckInteger(script, 4);

            try
            {
                LuaPattern lp = new LuaPattern(s, p);
                StringBuilder sb = new StringBuilder();
                int src = 0, lastMatch = -1;
                long n = 0;

                while (n < maxN)
                {
                    // MatchAt tries a match that starts exactly at src and returns its exclusive
                    // end; a negative value means no match there.
                    int e = lp.MatchAt(src);
                    // A match ending where the previous one ended (an empty match right after it)
                    // is not taken; then, as after no match, one source char is copied verbatim
                    // and the scan moves by one, which is what keeps the loop finite.
                    if (e >= 0 && e != lastMatch)
                    {
                        n++;
                        AppendReplacement(script, sb, lp, s, src, e, 3);
                        src = lastMatch = e;
                    }
                    else if (src < s.Length)
                    {
                        sb.Append(s[src++]);
                    }
                    else break;
                    // An anchored pattern gets only one attempt, at the start of the subject.
                    if (lp.Anchored) break;
                }

                // Whatever is left after the last step is copied as is, which also covers stopping
                // at the limit. For example, "abc" with "%w", "%0%0" and a limit of 2 gives
                // "aabbc" and 2.
                sb.Append(s, src, s.Length - src);
                script.PushString(sb.ToString());
                script.PushInt(n);
                return 2;
            }
            catch (LuaPatternException ex)
            {
                return ScriptAuxiliary.Error(script, ex.Message);
            }
        }

        [Function("dump")]
        public int Dump(IScript script)
        {
            // Only script-defined functions can be dumped; a truthy argument 2 is passed to Dump
            // as its strip flag.
            ScriptAuxiliary.CheckType(script, 1, "function", ScriptValueType.ScriptFunction);
            bool strip = script.ToBoolean(2);
            // The function is copied to the top for Dump and popped after it.
            script.PushStack(1);

            using (MemoryStream stream = new MemoryStream())
            {
                script.Dump(stream, strip);
                script.Pop(1);

                byte[] bytes = stream.ToArray();
                char[] chars = new char[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte of the dump becomes one char in the range 0–255, the same
                    // byte-string form used by toencoding.
                    chars[i] = (char)bytes[i];
                }
                script.PushString(new string(chars));
            }
            return 1;
        }

        [Function("pack")]
        public int Pack(IScript script)
        {
            string fmt = ScriptAuxiliary.CheckString(script, 1);
            // Values to pack start at stack index 2.
            script.PushString(LuaPack.Pack(script, fmt, 2));
            return 1;
        }

        [Function("packsize")]
        public int PackSize(IScript script)
        {
            string fmt = ScriptAuxiliary.CheckString(script, 1);
            script.PushInt(LuaPack.PackSize(script, fmt));
            return 1;
        }

        [Function("unpack")]
        public int Unpack(IScript script)
        {
            string fmt = ScriptAuxiliary.CheckString(script, 1);
            string data = ScriptAuxiliary.CheckString(script, 2);
            long pos = ScriptAuxiliary.OptionalInteger(script, 3, 1);
            // A negative position counts from the end, so -1 means the last char. Unlike PosRelat,
            // the result is not clamped: a position before the start leaves pos below 1 and fails
            // the check. The upper bound is left to LuaPack.Unpack.
            if (pos < 0) pos = data.Length + pos + 1;
            ScriptAuxiliary.ArgCheck(script, pos >= 1, 3, SRStringLib.Err_InitialPositionOutOfString);
            return LuaPack.Unpack(script, fmt, data, pos);
        }
    }
}
