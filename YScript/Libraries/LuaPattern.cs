/*
 * Implements Lua pattern matching over a source string and pattern held by an instance. FindFrom
 * and MatchAt reset the capture state and call Match, a recursive backtracking matcher that walks
 * the pattern by index. Match relies on ClassEnd to find item boundaries, SingleMatch to test one
 * char, MaxExpand and MinExpand to handle repetition, and the capture helpers to record starts and
 * lengths in two parallel arrays. After a successful match, GetCaptures reads those arrays, so it
 * must be used before another attempt on the same instance. Malformed patterns throw
 * LuaPatternException, and MaxMatchDepth limits recursion.
 */
using System;
using System.Collections.Generic;
using YScript.Locales;

namespace YScript.Libraries
{
    /// <summary>Error for an invalid pattern.</summary>
    internal sealed class LuaPatternException : Exception
    {
        public LuaPatternException(string message) : base(message) { }
    }

    /// <summary>
    /// Lua pattern matcher (gsub/find/match). It works on UTF-16 chars; classes and magic chars are ASCII.
    /// </summary>
    internal sealed class LuaPattern
    {
        /// <summary>
        /// At most 32 captures can be open or closed within one attempt.
        /// </summary>
        private const int MaxCaptures = 32;
        /// <summary>
        /// Length sentinel for a capture that has been opened but not yet closed.
        /// </summary>
        private const int CapUnfinished = -1;
        /// <summary>
        /// Length sentinel for a position capture "()", which records only its start.
        /// </summary>
        private const int CapPosition = -2;
        /// <summary>
        /// Limit on nested Match calls; going past it throws Err_PatternTooComplex.
        /// </summary>
        private const int MaxMatchDepth = 200;

        private readonly string _src;
        private readonly string _pat;
        /// <summary>
        /// A leading '^' anchors the match to the start position; _p0 makes matching begin after
        /// it.
        /// </summary>
        private readonly bool _anchor;
        private readonly int _p0;

        // State of one match attempt (changed by Match), so a LuaPattern is NOT thread-safe.
        private int _level;
        private int _matchDepth;
        /// <summary>
        /// For each slot, _capStart holds the start index and _capLen holds the length or a
        /// sentinel.
        /// </summary>
        private readonly int[] _capStart = new int[MaxCaptures];
        private readonly int[] _capLen = new int[MaxCaptures];

        public LuaPattern(string src, string pat)
        {
            // A null source or pattern is treated as an empty string.
            _src = src ?? string.Empty;
            _pat = pat ?? string.Empty;
            _anchor = _pat.Length > 0 && _pat[0] == '^';
            _p0 = _anchor ? 1 : 0;
        }

        public string Source => _src;
        public int CaptureCount => _level;

        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        private static bool IsLower(char c) { return c >= 'a' && c <= 'z'; }
        private static bool IsUpper(char c) { return c >= 'A' && c <= 'Z'; }
        private static bool IsAlpha(char c) { return IsLower(c) || IsUpper(c); }
        private static bool IsAlnum(char c) { return IsAlpha(c) || IsDigit(c); }
        /// <summary>
        /// Whitespace means space and the chars \t through \r (9 to 13).
        /// </summary>
        private static bool IsSpace(char c) { return c == ' ' || (c >= '\t' && c <= '\r'); }
        /// <summary>
        /// All class tests are ASCII-only, so a char of 128 or above fails %c, %p, %g and the
        /// letter classes.
        /// </summary>
        private static bool IsControl(char c) { return c < ' ' || c == 127; }
        private static bool IsPrint(char c) { return c >= ' ' && c < 127; }
        private static bool IsGraph(char c) { return IsPrint(c) && c != ' '; }
        private static bool IsPunct(char c) { return IsGraph(c) && !IsAlnum(c); }
        private static bool IsHexDigit(char c) { return IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'); }

        /// <summary>Matches a Lua character class: a lower-case letter is the class, an upper-case one its negation; any other char matches itself.</summary>
        private static bool MatchClass(char c, char cl)
        {
            bool res;
            switch (char.ToLowerInvariant(cl))
            {
                case 'a': res = IsAlpha(c); break;
                case 'c': res = IsControl(c); break;
                case 'd': res = IsDigit(c); break;
                case 'g': res = IsGraph(c); break;
                case 'l': res = IsLower(c); break;
                case 'p': res = IsPunct(c); break;
                case 's': res = IsSpace(c); break;
                case 'u': res = IsUpper(c); break;
                case 'w': res = IsAlnum(c); break;
                case 'x': res = IsHexDigit(c); break;
                default: return cl == c;
            }
            return IsUpper(cl) ? !res : res;
        }

        /// <summary>Returns the index of the pattern item after the one at p (handles %x and [class]).</summary>
        private int ClassEnd(int p)
        {
            // Example: for "[%]a]" the escape skip keeps "%]" from closing the set. Because the
            // loop is do-while, the first char after '[' or '^' is always consumed before ']' is
            // looked for, so "[]]" is a set that contains ']'.
            char ch = _pat[p++];
            if (ch == '%')
            {
                if (p >= _pat.Length)
                    throw Error(SRStringLib.Err_MalformedPatternEndsWithPercent);
                return p + 1;
            }

            if (ch == '[')
            {
                if (p < _pat.Length && _pat[p] == '^')
                    p++;
                do
                {
                    if (p >= _pat.Length)
                        throw Error(SRStringLib.Err_MalformedPatternMissingBracket);
                    ch = _pat[p++];
                    if (ch == '%' && p < _pat.Length)
                        p++;
                }
                while (p >= _pat.Length || _pat[p] != ']');
                return p + 1;
            }
            return p;
        }

        /// <summary>Matches a bracket class [...]. p points at '[', ec is the position of ']'.</summary>
        private bool MatchBracketClass(char c, int p, int ec)
        {
            // sig is the result given when an item matches; '^' flips it so the set is negated.
            bool sig = true;
            p++; // skip '['
            if (_pat[p] == '^')
            {
                sig = false;
                p++;
            }
            while (p < ec)
            {
                if (_pat[p] == '%')
                {
                    p++;
                    if (MatchClass(c, _pat[p]))
                        return sig;
                    p++;
                }
                else if (p + 2 < ec && _pat[p + 1] == '-')
                {
                    if (_pat[p] <= c && c <= _pat[p + 2])
                        return sig;
                    p += 3;
                }
                else
                {
                    if (_pat[p] == c)
                        return sig;
                    p++;
                }
            }
            // No item matched, so the result is the opposite of sig.
            return !sig;
        }

        /// <summary>Whether the source char at s matches the single pattern item that starts at p and ends before ep.</summary>
        private bool SingleMatch(int s, int p, int ep)
        {
            // Past the end of the source nothing matches, which lets '*' stop and '?' take its
            // empty branch.
            if (s >= _src.Length)
                return false;
            char c = _src[s];
            switch (_pat[p])
            {
                case '.': return true;
                case '%': return MatchClass(c, _pat[p + 1]);
                // ep - 1 is the position of the closing ']'.
                case '[': return MatchBracketClass(c, p, ep - 1);
                default: return _pat[p] == c;
            }
        }

        private LuaPatternException Error(string message) { return new LuaPatternException(message); }

        /// <summary>Matches %bxy (p points at x). Returns the position after the closing y, or -1.</summary>
        private int MatchBalance(int s, int p)
        {
            if (p + 1 >= _pat.Length)
                throw Error(SRStringLib.Err_MissingArgumentsToPercentB);
            // The source must start with x. The end char y is checked before x, so when x equals
            // y, as in %b"", the next quote closes the match.
            if (s >= _src.Length || _src[s] != _pat[p])
                return -1;
            char b = _pat[p];
            char e = _pat[p + 1];
            int cont = 1;
            for (int i = s + 1; i < _src.Length; i++)
            {
                char ic = _src[i];
                if (ic == e)
                {
                    if (--cont == 0)
                        return i + 1;
                }
                else if (ic == b)
                {
                    cont++;
                }
            }
            // Returned when the source ends before the count comes back to zero.
            return -1;
        }

        /// <summary>Greedy repetition: backs off step by step until the rest of the pattern matches.</summary>
        private int MaxExpand(int s, int p, int ep)
        {
            // First counts the largest number of repeats, then tries the rest of the pattern at
            // each count, from longest to zero. Example: "a*a" on "aaa" fails at i = 3, then
            // succeeds at i = 2 and returns 3.
            int i = 0;
            while (SingleMatch(s + i, p, ep))
                i++;
            while (i >= 0)
            {
                int r = Match(s + i, ep + 1);
                if (r != -1)
                    return r;
                i--;
            }
            return -1;
        }

        /// <summary>Lazy repetition: extends the match one char at a time.</summary>
        private int MinExpand(int s, int p, int ep)
        {
            // Tries the rest of the pattern before each extra char, so the shortest repetition
            // that works wins.
            while (true)
            {
                int r = Match(s, ep + 1);
                if (r != -1)
                    return r;
                if (SingleMatch(s, p, ep))
                    s++;
                else
                    return -1;
            }
        }

        private int StartCapture(int s, int p, int what)
        {
            // what is either CapUnfinished or CapPosition.
            int level = _level;
            if (level >= MaxCaptures)
                throw Error(SRStringLib.Err_TooManyCaptures);
            _capStart[level] = s;
            _capLen[level] = what;
            _level = level + 1;
            int res = Match(s, p);
            // On failure the slot is freed, so backtracking can open it again elsewhere.
            if (res == -1)
                _level--;
            return res;
        }

        private int CaptureToClose()
        {
            // Closes the innermost capture that is still open. A ')' with no open capture is an
            // error.
            for (int i = _level - 1; i >= 0; i--)
            {
                if (_capLen[i] == CapUnfinished)
                    return i;
            }
            throw Error(SRStringLib.Err_InvalidPatternCapture);
        }

        private int EndCapture(int s, int p)
        {
            int l = CaptureToClose();
            _capLen[l] = s - _capStart[l];
            int res = Match(s, p);
            // On failure the capture is marked open again, so an outer backtrack can close it at a
            // different position.
            if (res == -1)
                _capLen[l] = CapUnfinished;
            return res;
        }

        /// <summary>idx is the capture number as the pattern writes it (1-based); returns the capture's 0-based slot.</summary>
        private int CheckCapture(int idx)
        {
            idx -= 1;
            // The index must refer to a capture that already exists and is closed. "%0" becomes -1
            // and fails.
            if (idx < 0 || idx >= _level || _capLen[idx] == CapUnfinished)
                throw Error(string.Format(SRStringLib.Err_InvalidCaptureIndex, idx + 1));
            return idx;
        }

        /// <summary>Back-reference %n.</summary>
        private int MatchCapture(int s, int idx)
        {
            int l = CheckCapture(idx);
            int len = _capLen[l];
            // A position capture has length CapPosition (negative) and never matches as a
            // back-reference.
            if (len >= 0 && _src.Length - s >= len && string.CompareOrdinal(_src, _capStart[l], _src, s, len) == 0)
                return s + len;
            return -1;
        }

        /// <summary>
        /// Recursive match of the pattern from index p against the source from index s. Returns the index just after the match, or -1.
        /// </summary>
        private int Match(int s, int p)
        {
            // The counter is decremented before this throw because the throw sits outside the try,
            // so the finally block does not run for it.
            if (++_matchDepth > MaxMatchDepth)
            {
                _matchDepth--;
                throw Error(SRStringLib.Err_PatternTooComplex);
            }
            try
            {
                while (true)
                {
                    // Reaching the end of the pattern means success; the current source index is
                    // where the match ends.
                    if (p >= _pat.Length)
                        return s; // end of pattern

                    char pc = _pat[p];
                    // "()" is a position capture, so both chars are skipped.
                    if (pc == '(')
                    {
                        // start capture (possibly a position capture)
                        return p + 1 < _pat.Length && _pat[p + 1] == ')'
                            ? StartCapture(s, p + 2, CapPosition)
                            : StartCapture(s, p + 1, CapUnfinished);
                    }
                    if (pc == ')')
                        return EndCapture(s, p + 1);
                    // '$' is special only as the last pattern char; anywhere else it is matched
                    // literally.
                    if (pc == '$' && p + 1 == _pat.Length)
                        return s == _src.Length ? s : -1;
                    // Only %b, %f and %digit are handled here; any other escape such as %a falls
                    // through to the class handling below.
                    if (pc == '%' && p + 1 < _pat.Length)
                    {
                        char nx = _pat[p + 1];
                        if (nx == 'b')
                        {
                            s = MatchBalance(s, p + 2);
                            if (s == -1)
                                return -1;
                            // Skips '%', 'b' and the two delimiter chars.
                            p += 4;
                            continue;
                        }
                        if (nx == 'f')
                        {
                            p += 2;
                            if (p >= _pat.Length || _pat[p] != '[')
                                throw Error(SRStringLib.Err_MissingBracketAfterPercentF);
                            int ep = ClassEnd(p);
                            // Before the start and past the end, the char is taken as '\0'. The
                            // frontier matches where the previous char is outside the set and the
                            // current one is inside, and it consumes nothing. Example: %f[%w] at
                            // the start of "hi" matches.
                            char previous = s == 0 ? '\0' : _src[s - 1];
                            char cur = s < _src.Length ? _src[s] : '\0';
                            if (!MatchBracketClass(previous, p, ep - 1) && MatchBracketClass(cur, p, ep - 1))
                            {
                                p = ep;
                                continue;
                            }
                            return -1;
                        }
                        if (IsDigit(nx))
                        {
                            // A back-reference takes a single digit; CheckCapture validates it.
                            s = MatchCapture(s, nx - '0');
                            if (s == -1)
                                return -1;
                            p += 2;
                            continue;
                        }
                    }

                    // pattern class plus optional suffix
                    int ep2 = ClassEnd(p);
                    // m is computed once, and every suffix branch below reuses it.
                    bool m = SingleMatch(s, p, ep2);
                    if (ep2 < _pat.Length)
                    {
                        char suffix = _pat[ep2];
                        if (suffix == '?')
                        {
                            if (m)
                            {
                                // '?' first tries the rest of the pattern with one char consumed,
                                // then tries again with the item skipped.
                                int r = Match(s + 1, ep2 + 1);
                                if (r != -1)
                                    return r;
                            }
                            p = ep2 + 1;
                            continue;
                        }
                        if (suffix == '+')
                            return m ? MaxExpand(s + 1, p, ep2) : -1;
                        if (suffix == '*')
                            return MaxExpand(s, p, ep2);
                        if (suffix == '-')
                            return MinExpand(s, p, ep2);
                    }
                    // An item without a suffix must match exactly one char.
                    if (!m)
                        return -1;
                    s++;
                    p = ep2;
                }
            }
            finally
            {
                // Runs on every return and exception inside the try, which keeps the depth counter
                // balanced.
                _matchDepth--;
            }
        }

        public int MatchAt(int s)
        {
            // Capture slots from an earlier attempt are discarded here.
            _level = 0; // fresh state for each attempt
            _matchDepth = 0;
            return Match(s, _p0);
        }

        public bool Anchored => _anchor;

        /// <summary>Tries each start position from init (0-based) to the end (only once with ^). Returns (s,e) or null.</summary>
        public (int Start, int End)? FindFrom(int init)
        {
            // A negative init is clamped to 0. Start positions run up to and including
            // _src.Length, so an empty pattern can match at the end. An anchored pattern is tried
            // only once.
            int s = Math.Max(init, 0);
            do
            {
                int e = MatchAt(s);
                if (e != -1)
                    return (s, e);
                s++;
            } while (s <= _src.Length && !_anchor);
            return null;
        }

        /// <summary>Captures: with none, the whole match as one value if wholeIfEmpty is set; otherwise the captured values (a position as a 1-based long).</summary>
        public IEnumerable<object> GetCaptures(int s, int e, bool wholeIfEmpty)
        {
            if (_level == 0)
            {
                // With no captures, the whole match is yielded only when asked for; otherwise the
                // sequence is empty.
                if (wholeIfEmpty)
                    yield return _src.Substring(s, e - s);
                yield break;
            }
            for (int i = 0; i < _level; i++)
            {
                // A pattern such as "(a" can match with a capture still open; the error then
                // appears only when this lazy sequence is enumerated.
                if (_capLen[i] == CapUnfinished)
                    throw Error(SRStringLib.Err_InvalidPatternCapture);
                // A position capture yields the 1-based index as a long; other captures yield
                // substrings.
                if (_capLen[i] == CapPosition)
                    yield return (long)(_capStart[i] + 1);
                else
                    yield return _src.Substring(_capStart[i], _capLen[i]);
            }
        }

        /// <summary>True if the pattern has no special chars (so the plain IndexOf search can be used).</summary>
        public static bool HasNoSpecials(string pattern)
        {
            foreach (char c in pattern)
            {
                // The string lists the chars that can make a pattern char special.
                if ("^$*+?.()[%-".IndexOf(c) >= 0)
                    return false;
            }
            return true;
        }
    }
}
