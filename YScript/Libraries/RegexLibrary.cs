/*
 * Exposes .NET regular expressions to scripts in two ways: as global "regex" functions that take a
 * pattern string on every call, and as regex objects made by new whose methods take a prebuilt
 * Regex as argument 1. Both ways share the same helpers. PosRelat and the clamping after it turn
 * 1-based, possibly negative script positions into 0-based .NET indices, BuildRegex turns option
 * letters and bad patterns into script argument errors, PushCaptures returns groups, and DoGSub
 * drives every replacement. Regex objects are userdata tagged with a named metatable that
 * OpenModule registers. gmatch returns a closure whose upvalues carry the subject, the regex and a
 * mutable position box between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    [Module("regex", IsGlobal = true)]
    public class RegexLibrary : BaseScriptModule
    {
        /// <summary>
        /// Registry name shared by NewMetatable, SetMetatable and CheckUserData, so a value is
        /// accepted as a regex object only if it was tagged under this exact name.
        /// </summary>
        private const string RegexMetaTableName = "Regex*";

        public override void OpenModule(IScript script)
        {
            base.OpenModule(script);
            RegisterRegexMetatable(script);
        }

        private static void RegisterRegexMetatable(IScript script)
        {
            // The metatable is filled only when NewMetatable reports true; either way it is left
            // on the stack, which is why the Pop(1) below runs unconditionally.
            if (ScriptAuxiliary.NewMetatable(script, RegexMetaTableName))
            {
                var methods = new Dictionary<string, ExternalFunction>();
                // The collected methods become the __index table, so obj:find(s) resolves to
                // RegexMethods.Find with the object itself as argument 1.
                ModuleHelpers.ExtractFunctions(methods, new RegexMethods());
                script.PushNewTable();
                ScriptAuxiliary.SetFunctions(script, methods, 0);
                // Index -2 is the metatable, sitting just below the freshly filled methods table.
                script.SetField(-2, "__index");
                script.PushFunction(ToStringRegex);
                script.SetField(-2, "__tostring");
            }

            script.Pop(1);
        }

        /// <summary>
        /// The userdata gets the shared metatable, which is what lets CheckRegex accept it later
        /// and gives it its methods and __tostring.
        /// </summary>
        private static void PushRegexUserData(IScript script, Regex re)
        {
            script.PushUserData(re);
            ScriptAuxiliary.SetMetatable(script, RegexMetaTableName);
        }

        private static Regex CheckRegex(IScript script, int arg) =>
            (Regex)ScriptAuxiliary.CheckUserData(script, arg, RegexMetaTableName);

        private static int ToStringRegex(IScript script)
        {
            // Regex.ToString returns the pattern text the object was built from, so printing a
            // regex object shows its pattern.
            script.PushString(CheckRegex(script, 1).ToString());
            return 1;
        }

        [Function("new")]
        public int New(IScript script)
        {
            string pattern = ScriptAuxiliary.CheckString(script, 1);
            // Pattern errors are reported against argument 1 and option errors against argument 2,
            // matching this function's argument order.
            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 2), 1, 2);
            PushRegexUserData(script, re);
            return 1;
        }

        /// <summary>
        /// Maps a script position to a 1-based one where negatives count from the end; for len 5,
        /// -1 gives 5, -2 gives 4, -5 gives 1 and -6 gives 0. Zero and positives, even those past
        /// the end, come back unchanged, so every caller must clamp the result itself.
        /// </summary>
        private static long PosRelat(long pos, int len)
        {
            if (pos >= 0) return pos;
            if (pos < -len) return 0;
            return len + pos + 1;
        }

        /// <summary>
        /// Each letter ORs in one flag; repeated letters are harmless, and null or empty yields
        /// None. For example, "im" gives IgnoreCase | Multiline. Any other letter raises an
        /// argument error at argIndex.
        /// </summary>
        private static RegexOptions ParseOptions(IScript script, string? opts, int argIndex)
        {
            RegexOptions opt = RegexOptions.None;
            if (string.IsNullOrEmpty(opts)) return opt;

            foreach (char c in opts)
            {
                switch (c)
                {
                    case 'i':
                        opt |= RegexOptions.IgnoreCase;
                        break;
                    case 'm':
                        opt |= RegexOptions.Multiline;
                        break;
                    case 's':
                        opt |= RegexOptions.Singleline;
                        break;
                    case 'x':
                        opt |= RegexOptions.IgnorePatternWhitespace;
                        break;
                    case 'c':
                        opt |= RegexOptions.Compiled;
                        break;
                    default:
                        ScriptAuxiliary.ArgError(
                            script,
                            argIndex,
                            string.Format(SR.Err_InvalidOption, c));
                        break;
                }
            }

            return opt;
        }

        private static Regex BuildRegex(
            IScript script,
            string pattern,
            string? opts,
            int patternArgIndex,
            int optsArgIndex)
        {
            // Options are parsed before the Regex is constructed, so a bad option letter is
            // reported even when the pattern is also invalid.
            RegexOptions opt = ParseOptions(script, opts, optsArgIndex);
            try
            {
                return new Regex(pattern, opt);
            }
            catch (ArgumentException e)
            {
                // An invalid pattern makes the Regex constructor throw ArgumentException, and the
                // .NET message is forwarded as a script argument error on the pattern's position.
                ScriptAuxiliary.ArgError(script, patternArgIndex, e.Message);
                return null!;
            }
        }

        /// <summary>
        /// Pushes groups 1..n in order and returns how many were pushed; Groups.Count includes
        /// group 0, the whole match, hence the minus one. A group that did not take part in the
        /// match pushes an empty string. For "(a)(b)?" on "a", it pushes "a" and "" and returns 2.
        /// </summary>
        private static int PushCaptures(IScript script, Match m, bool wholeIfEmpty)
        {
            if (m.Groups.Count > 1)
            {
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    script.PushString(m.Groups[i].Value);
                }

                return m.Groups.Count - 1;
            }

            // With no capture groups, match and gmatch want the whole match as their result, while
            // find passes false because it already returned positions.
            if (wholeIfEmpty)
            {
                script.PushString(m.Value);
                return 1;
            }

            return 0;
        }

        [Function("find")]
        public int Find(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string pattern = ScriptAuxiliary.CheckString(script, 2);
            int len = s.Length;
            // Defaults to 1. For s = "hello", a start of -2 becomes 4, so the search begins at
            // 0-based index 3.
            long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), len);
            // Starts at or below zero are clamped to the first character. len+1 is still allowed
            // so that a pattern able to match empty can match at the very end, but anything beyond
            // it yields nil without searching.
            if (start < 1)
            {
                start = 1;
            }
            else if (start > len + 1)
            {
                script.PushNil();
                return 1;
            }

            // Plain mode does an ordinal substring search with no regex at all, so argument 5
            // (options) is ignored in that case.
            bool plain = script.ToBoolean(4);
            if (plain)
            {
                int idx = s.IndexOf(pattern, (int)start - 1, StringComparison.Ordinal);
                if (idx < 0)
                {
                    script.PushNil();
                    return 1;
                }

                script.PushInt(idx + 1);
                // The end position is inclusive and 1-based: "ll" in "hello" gives idx 2, so 3 and
                // 4. An empty pattern returns start and start-1.
                script.PushInt(idx + pattern.Length);
                return 2;
            }

            // Options come from argument 5 because argument 4 is the plain flag.
            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 5), 2, 5);
            Match m = re.Match(s, (int)start - 1);
            if (!m.Success)
            {
                script.PushNil();
                return 1;
            }

            // Converts the 0-based m.Index to 1-based. Index + Length is the inclusive 1-based
            // end; a match of length 2 at index 2 gives 3..4.
            script.PushInt(m.Index + 1);
            script.PushInt(m.Index + m.Length);
            return 2 + PushCaptures(script, m, false);
        }

        [Function("test")]
        public int Test(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string pattern = ScriptAuxiliary.CheckString(script, 2);
            int len = s.Length;
            long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), len);
            // Same clamping as find, except that a start past len+1 answers false rather than nil,
            // so the result is always a boolean.
            if (start < 1)
            {
                start = 1;
            }
            else if (start > len + 1)
            {
                script.PushBool(false);
                return 1;
            }

            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 4), 2, 4);
            script.PushBool(re.IsMatch(s, (int)start - 1));
            return 1;
        }

        [Function("split")]
        public int Split(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string pattern = ScriptAuxiliary.CheckString(script, 2);
            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 3), 2, 3);
            // If the pattern contains capturing groups, Regex.Split also places the captured text
            // into the result between the pieces. There is no start argument here.
            string[] parts = re.Split(s);

            // The pieces are stored as a 1-based array table in their original order.
            script.PushNewTable();
            for (int i = 0; i < parts.Length; i++)
            {
                script.PushString(parts[i]);
                script.RawSetI(-2, i + 1);
            }

            return 1;
        }

        [Function("escape")]
        public int Escape(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            script.PushString(Regex.Escape(s));
            return 1;
        }

        [Function("match")]
        public int Match(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string pattern = ScriptAuxiliary.CheckString(script, 2);
            int len = s.Length;
            long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), len);
            if (start < 1)
            {
                start = 1;
            }
            else if (start > len + 1)
            {
                script.PushNil();
                return 1;
            }

            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 4), 2, 4);
            Match m = re.Match(s, (int)start - 1);
            if (!m.Success)
            {
                script.PushNil();
                return 1;
            }

            // Returns only captures, or the whole match when there are none; unlike find, no
            // positions are returned.
            return PushCaptures(script, m, true);
        }

        /// <summary>
        /// A reference-type box held as userdata, so every call of the same iterator closure sees
        /// and advances the same 0-based search position.
        /// </summary>
        private sealed class GMatchBox
        {
            public int Pos;
        }

        /// <summary>
        /// Reads upvalue 1 (subject), upvalue 2 (regex) and upvalue 3 (position box), in the order
        /// GMatch pushes them. The box is copied to the stack only to be read, then popped to keep
        /// the stack balanced.
        /// </summary>
        private static int GMatchIterator(IScript script)
        {
            string s = script.ToString(script.UpValIndex(1));
            Regex re = script.ToUserData<Regex>(script.UpValIndex(2));
            script.PushStack(script.UpValIndex(3));
            var box = (GMatchBox)script.ToUserData(-1);
            script.Pop(1);

            // Pos equal to s.Length is still searched, so an empty match at the very end can be
            // produced; only beyond that is the iteration over.
            if (box.Pos > s.Length)
            {
                script.PushNil();
                return 1;
            }

            Match m = re.Match(s, box.Pos);
            if (!m.Success)
            {
                // After a failed search the position is moved past the end, so later calls return
                // nil without running the regex again.
                box.Pos = s.Length + 1;
                script.PushNil();
                return 1;
            }

            // An empty match advances by one so the same spot is not matched forever. With "a*" on
            // "ba": empty at 0 sets Pos 1, "a" at 1 sets Pos 2, empty at 2 sets Pos 3, and the
            // next call returns nil. The yields are therefore "", "a" and "".
            box.Pos = m.Length > 0 ? (m.Index + m.Length) : (m.Index + 1);
            return PushCaptures(script, m, true);
        }

        [Function("gmatch")]
        public int GMatch(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string pattern = ScriptAuxiliary.CheckString(script, 2);
            // Starts past the end are not rejected here. For a 3-character string and start 10,
            // Pos becomes 9 and the first iterator call returns nil.
            long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), s.Length);
            if (start < 1) start = 1;

            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 4), 2, 4);

            script.PushString(s);
            script.PushUserData(re);
            script.PushUserData(new GMatchBox { Pos = (int)start - 1 });

            // The three values pushed just above become the closure's upvalues, and their order
            // must match what GMatchIterator reads.
            script.PushClosure(GMatchIterator, 3);
            return 1;
        }

        /// <summary>
        /// Interprets the value on top of the stack as a replacement. Nil or false keeps the
        /// original match text, and a string or number is converted to text. Any other type raises
        /// an error naming that type. When it returns, the value has been popped.
        /// </summary>
        private static string ResultOrOriginal(IScript script, string original)
        {
            ScriptValueType t = script.Type(-1);
            string result;
            if (t == ScriptValueType.Nil || t == ScriptValueType.False)
            {
                result = original;
            }
            else if (t == ScriptValueType.String || t == ScriptValueType.Integer || t == ScriptValueType.Float)
            {
                result = script.ToString(-1);
            }
            else
            {
                ScriptAuxiliary.Error(
                    script,
                    string.Format(SRRegexLib.Err_InvalidReplacementValue, ScriptAuxiliary.TypeName(script, -1)));
                result = null!;
            }

            script.Pop(1);
            return result;
        }

        private static string TableReplacement(IScript script, int replArg, Match m)
        {
            // The lookup key is the first capture when the pattern has groups; otherwise it is the
            // whole match text.
            string key = m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
            script.PushStack(replArg);
            script.PushString(key);
            script.GetTable(-2);
            string r = ResultOrOriginal(script, m.Value);
            // ResultOrOriginal already popped the looked-up value, so this pop removes the copy of
            // the replacement table pushed above.
            script.Pop(1);
            return r;
        }

        /// <summary>
        /// Pushes the function, then every capture (or the whole match when there are none), and
        /// calls it for one result. ResultOrOriginal then consumes that result, leaving the stack
        /// as it was.
        /// </summary>
        private static string FunctionReplacement(IScript script, int replArg, Match m)
        {
            script.PushStack(replArg);
            int argc;
            if (m.Groups.Count > 1)
            {
                argc = m.Groups.Count - 1;
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    script.PushString(m.Groups[i].Value);
                }
            }
            else
            {
                argc = 1;
                script.PushString(m.Value);
            }

            script.Call(argc, 1);
            return ResultOrOriginal(script, m.Value);
        }

        [Function("gsub")]
        public int GSub(IScript script)
        {
            string s = ScriptAuxiliary.CheckString(script, 1);
            string pattern = ScriptAuxiliary.CheckString(script, 2);
            ScriptAuxiliary.CheckType(
                script,
                3,
                "string/function/table",
                ScriptValueType.String,
                ScriptValueType.Integer,
                ScriptValueType.Float,
                ScriptValueType.ExternalFunction,
                ScriptValueType.ScriptFunction,
                ScriptValueType.Table);
            // An absent or nil argument 4 means no limit; any negative integer supplied by the
            // script is treated the same way.
            long maxN = script.IsNoneOrNil(4) ? -1 : ScriptAuxiliary.CheckInteger(script, 4);
            // Options are argument 5, after the replacement and the limit.
            Regex re = BuildRegex(script, pattern, ScriptAuxiliary.OptionalString(script, 5), 2, 5);
            (string output, int count) = DoGSub(script, re, s, 3, maxN);
            script.PushString(output);
            script.PushInt(count);
            return 2;
        }

        /// <summary>
        /// Picks one evaluator by the replacement's type and lets Regex.Replace call it once per
        /// match. count is a captured local that each evaluator increments, so it reports matches
        /// visited, including those whose replacement kept the original text.
        /// </summary>
        private static (string output, int count) DoGSub(IScript script, Regex re, string s, int replArg, long maxN)
        {
            int count = 0;
            ScriptValueType rt = script.Type(replArg);
            MatchEvaluator evaluator;

            if (rt == ScriptValueType.Table)
            {
                evaluator = m =>
                {
                    count++;
                    return TableReplacement(script, replArg, m);
                };
            }
            else if (rt == ScriptValueType.String || rt == ScriptValueType.Integer || rt == ScriptValueType.Float)
            {
                // String and number replacements are used as .NET substitution templates through
                // Match.Result, so $1, ${name} and $$ are expanded.
                string template = script.ToString(replArg);
                evaluator = m =>
                {
                    count++;
                    return m.Result(template);
                };
            }
            else
            {
                evaluator = m =>
                {
                    count++;
                    return FunctionReplacement(script, replArg, m);
                };
            }

            // With a non-negative limit, .NET replaces at most that many matches from the left; a
            // limit of 0 returns the input unchanged with count 0.
            string output = maxN < 0
                ? re.Replace(s, evaluator)
                : re.Replace(s, evaluator, (int)maxN);

            return (output, count);
        }

        /// <summary>
        /// The object methods mirror the global functions, with the regex as argument 1 and the
        /// subject as argument 2. Options are fixed when the object is built, so none of these
        /// methods takes an options argument.
        /// </summary>
        private sealed class RegexMethods
        {
            [Function("find")]
            public static int Find(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                int len = s.Length;
                // Same position handling as the global find: negatives count from the end, values
                // below 1 clamp to 1, and past len+1 yields nil.
                long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), len);
                if (start < 1)
                {
                    start = 1;
                }
                else if (start > len + 1)
                {
                    script.PushNil();
                    return 1;
                }

                Match m = re.Match(s, (int)start - 1);
                if (!m.Success)
                {
                    script.PushNil();
                    return 1;
                }

                script.PushInt(m.Index + 1);
                script.PushInt(m.Index + m.Length);
                return 2 + PushCaptures(script, m, false);
            }

            [Function("match")]
            public static int Match(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                // Same start handling as the global match; it returns captures, or the whole match
                // when there are none.
                string s = ScriptAuxiliary.CheckString(script, 2);
                int len = s.Length;
                long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), len);
                if (start < 1)
                {
                    start = 1;
                }
                else if (start > len + 1)
                {
                    script.PushNil();
                    return 1;
                }

                Match m = re.Match(s, (int)start - 1);
                if (!m.Success)
                {
                    script.PushNil();
                    return 1;
                }

                return PushCaptures(script, m, true);
            }

            [Function("test")]
            public static int Test(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                int len = s.Length;
                // An out-of-range start gives false, keeping the result boolean.
                long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), len);
                if (start < 1)
                {
                    start = 1;
                }
                else if (start > len + 1)
                {
                    script.PushBool(false);
                    return 1;
                }

                script.PushBool(re.IsMatch(s, (int)start - 1));
                return 1;
            }

            [Function("split")]
            public static int Split(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                // Splits the whole subject; there is no start argument, and captured groups appear
                // among the pieces.
                string[] parts = re.Split(s);
                script.PushNewTable();
                for (int i = 0; i < parts.Length; i++)
                {
                    script.PushString(parts[i]);
                    script.RawSetI(-2, i + 1);
                }

                return 1;
            }

            [Function("gmatch")]
            public static int GMatch(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                long start = PosRelat(ScriptAuxiliary.OptionalInteger(script, 3, 1), s.Length);
                // As in the global gmatch, a start beyond the end is left for the iterator to end
                // on its first call.
                if (start < 1) start = 1;

                script.PushString(s);
                script.PushUserData(re);
                script.PushUserData(new GMatchBox { Pos = (int)start - 1 });
                script.PushClosure(GMatchIterator, 3);
                return 1;
            }

            [Function("gsub")]
            public static int GSub(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                ScriptAuxiliary.CheckType(
                    script,
                    3,
                    "string/function/table",
                    ScriptValueType.String,
                    ScriptValueType.Integer,
                    ScriptValueType.Float,
                    ScriptValueType.ExternalFunction,
                    ScriptValueType.ScriptFunction,
                    ScriptValueType.Table);
                // Nil or any negative limit means every match is replaced.
                long maxN = script.IsNoneOrNil(4) ? -1 : ScriptAuxiliary.CheckInteger(script, 4);
                (string output, int count) = DoGSub(script, re, s, 3, maxN);
                script.PushString(output);
                script.PushInt(count);
                return 2;
            }

            [Function("IsMatch")]
            public static int IsMatch(IScript script) => Test(script);

            [Function("Match")]
            public static int NetMatch(IScript script) => Find(script);

            [Function("Matches")]
            public static int Matches(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                script.PushNewTable();
                int idx = 0;
                foreach (Match m in re.Matches(s))
                {
                    script.PushNewTable();
                    script.PushInt(m.Index + 1);
                    script.RawSetI(-2, 1);
                    script.PushInt(m.Index + m.Length);
                    script.RawSetI(-2, 2);
                    int k = 3;
                    if (m.Groups.Count > 1)
                    {
                        for (int gi = 1; gi < m.Groups.Count; gi++)
                        {
                            script.PushString(m.Groups[gi].Value);
                            script.RawSetI(-2, k++);
                        }
                    }

                    // The finished record is stored into the outer table at the next 1-based
                    // index.
                    script.RawSetI(-2, ++idx);
                }

                return 1;
            }

            [Function("Replace")]
            public static int Replace(IScript script)
            {
                Regex re = CheckRegex(script, 1);
                string s = ScriptAuxiliary.CheckString(script, 2);
                ScriptAuxiliary.CheckType(
                    script,
                    3,
                    "string/function/table",
                    ScriptValueType.String,
                    ScriptValueType.Integer,
                    ScriptValueType.Float,
                    ScriptValueType.ExternalFunction,
                    ScriptValueType.ScriptFunction,
                    ScriptValueType.Table);
                long maxN = script.IsNoneOrNil(4) ? -1 : ScriptAuxiliary.CheckInteger(script, 4);
                (string output, int _) = DoGSub(script, re, s, 3, maxN);
                script.PushString(output);
                return 1;
            }

            [Function("Split")]
            public static int NetSplit(IScript script) => Split(script);

            [Function("ToString")]
            public static int ToStringMethod(IScript script) => ToStringRegex(script);
        }
    }
}
