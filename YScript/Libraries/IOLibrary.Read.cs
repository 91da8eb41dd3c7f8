/*
 * Implements the reading and writing shared by io.read, io.write, f:read, f:write and the line
 * iterators. DoRead walks the format arguments in order, sends numeric ones to PushReadCount and
 * string ones to PushReadResult, and sums how many values each pushed. The readers use the
 * handle's Read, Peek, ReadLine and ReadToEnd calls, so each later format continues where the
 * earlier one stopped. WriteArgs converts strings and numbers to text and writes them in argument
 * order.
 */
using System;
using System.Text;
using YScript.IO;

namespace YScript.Libraries
{
    public partial class IOLibrary
    {
        #region Read helpers

        /// <summary>
        /// Builds a line one character at a time, up to and including '\n'; the last line of a file
        /// may lack it. Returns null only when end of file comes before any character, so "a\n"
        /// yields "a\n" and the next call yields null.
        /// </summary>
        private static string ReadLineKeepEol(IFileHandle handle)
        {
            var sb = new StringBuilder();
            int ch;
            bool any = false;
            while ((ch = handle.Read()) >= 0)
            {
                any = true;
                sb.Append((char)ch);
                if (ch == '\n')
                {
                    break;
                }
            }

            // any tells end of file apart from a line that has content.
            return any ? sb.ToString() : null;
        }

        /// <summary>
        /// Reads the longest numeral prefix, for example "  -0x1F" gives "-0x1F". A fraction and
        /// exponent are read only for decimal numbers, so "1e5" and "1.5e5" are read whole.
        /// Returns null if no digit was read.
        /// </summary>
        private static string ReadNumberToken(IFileHandle handle)
        {
            var sb = new StringBuilder();

            // Leading whitespace.
            while (handle.Peek() >= 0 && char.IsWhiteSpace((char)handle.Peek()))
            {
                // Whitespace is skipped and not kept in the token; each Peek is checked for a
                // negative end-of-file value before the cast.
                handle.Read();
            }

            // Optional sign.
            if (handle.Peek() == '+' || handle.Peek() == '-')
            {
                sb.Append((char)handle.Read());
            }

            bool hasDigit = false;
            bool hex = false;
            // A leading 0 counts as a digit by itself, so "0x" followed by no hex digits still
            // returns "0x", which then fails to parse.
            if (handle.Peek() == '0')
            {
                sb.Append((char)handle.Read());
                hasDigit = true;
                if (handle.Peek() == 'x' || handle.Peek() == 'X')
                {
                    sb.Append((char)handle.Read());
                    hex = true;
                }
            }

            // Hex numerals take only hex digits and stop there; for example, "0x1Fg" leaves "g"
            // unread.
            while (handle.Peek() >= 0 &&
                   (hex ? Uri.IsHexDigit((char)handle.Peek()) : char.IsDigit((char)handle.Peek())))
            {
                sb.Append((char)handle.Read());
                hasDigit = true;
            }

            // A fraction is read only for decimals, and digits after '.' count, so ".5" returns
            // ".5".
            if (!hex && handle.Peek() == '.')
            {
                sb.Append((char)handle.Read());
                while (handle.Peek() >= 0 && char.IsDigit((char)handle.Peek()))
                {
                    sb.Append((char)handle.Read());
                    hasDigit = true;
                }
            }

            // Exponent digits do not set hasDigit, so input "e5" is consumed but returns null.
            if (!hex && (handle.Peek() == 'e' || handle.Peek() == 'E'))
            {
                sb.Append((char)handle.Read());
                if (handle.Peek() == '+' || handle.Peek() == '-')
                {
                    sb.Append((char)handle.Read());
                }

                while (handle.Peek() >= 0 && char.IsDigit((char)handle.Peek()))
                {
                    sb.Append((char)handle.Read());
                }
            }

            // Characters consumed so far stay consumed even when null is returned.
            return hasDigit ? sb.ToString() : null;
        }

        /// <summary>
        /// Handles one letter format and pushes one value; arg is the argument position reported
        /// when the format is unknown.
        /// </summary>
        private static int PushReadResult(IScript script, IFileHandle handle, string format, int arg = 0)
        {
            switch (format)
            {
                case "l":
                {
                    // Read a line (discarding the end-of-line).
                    string line = handle.ReadLine();
                    if (line == null)
                    {
                        script.PushNil();
                    }
                    else
                    {
                        script.PushString(line);
                    }

                    return 1;
                }
                case "L":
                {
                    // Read a line (keeping the end-of-line where present).
                    string line = ReadLineKeepEol(handle);
                    if (line == null)
                    {
                        script.PushNil();
                    }
                    else
                    {
                        script.PushString(line);
                    }

                    return 1;
                }
                case "a":
                {
                    // Reads everything that remains, and the result is pushed without any nil
                    // check.
                    script.PushString(handle.ReadToEnd());
                    return 1;
                }
                case "n":
                {
                    string token = ReadNumberToken(handle);
                    // StringToNumber pushes the number it parses; a token that fails to parse gives
                    // nil. The characters already read stay consumed.
                    double? number = token == null ? null : script.StringToNumber(token);
                    if (!number.HasValue)
                    {
                        script.PushNil();
                    }

                    return 1;
                }
                default:
                    // An unknown format raises an argument error that names the format.
                    return script.ArgError(arg, string.Format(Locales.SR.Err_InvalidOption, format));
            }
        }

        /// <summary>
        /// Reads up to count characters and returns fewer at end of file: a count of 5 with 3 left
        /// gives those 3, and the next call gives nil. A negative count reads nothing and pushes
        /// nil.
        /// </summary>
        private static int PushReadCount(IScript script, IFileHandle handle, long count)
        {
            if (count == 0)
            {
                // A read with a count of zero returns an empty string when more data exists,
                // otherwise it returns nil to indicate the end of file.
                if (handle.Peek() < 0)
                {
                    script.PushNil();
                }
                else
                {
                    script.PushString(string.Empty);
                }

                return 1;
            }

            var sb = new StringBuilder();
            for (long i = 0; i < count; i++)
            {
                int ch = handle.Read();
                if (ch < 0)
                {
                    break;
                }

                sb.Append((char)ch);
            }

            // Nothing read means end of file, which is reported as nil.
            if (sb.Length == 0)
            {
                script.PushNil();
            }
            else
            {
                script.PushString(sb.ToString());
            }

            return 1;
        }

        private static int DoRead(IScript script, IFileHandle handle, int firstFormatArg)
        {
            // Every stack slot from firstFormatArg to the top is a format; f:read("n", 3) has
            // first 2 and top 3, giving 2.
            int formatCount = script.Top() - firstFormatArg + 1;
            if (formatCount <= 0)
            {
                return PushReadResult(script, handle, "l");
            }

            int pushed = 0;
            for (int i = 0; i < formatCount; i++)
            {
                int arg = firstFormatArg + i;
                // Numeric arguments are counts, and checking IsNumber first keeps them from being
                // read as format strings.
                if (script.IsNumber(arg))
                {
                    long count = script.CheckInteger(arg);
                    pushed += PushReadCount(script, handle, count);
                }
                else
                {
                    string format = script.CheckString(arg);
                    // The '*' prefix is optional, so "*l" and "l" are the same format.
                    if (format.StartsWith("*", StringComparison.Ordinal))
                    {
                        format = format.Substring(1);
                    }

                    pushed += PushReadResult(script, handle, format, arg);
                }
            }

            // Returns the total number of values pushed, one per format.
            return pushed;
        }

        #endregion

        #region Write helpers

        private static void WriteArgs(IScript script, IFileHandle handle, int firstArg)
        {
            // Each argument from firstArg to the top is written in order, and zero arguments write
            // nothing.
            int count = script.Top() - firstArg + 1;
            for (int i = 0; i < count; i++)
            {
                int arg = firstArg + i;
                string text;
                if (script.IsString(arg))
                {
                    text = script.CheckString(arg);
                }
                else if (script.IsNumber(arg))
                {
                    // Numbers use the script's own number-to-text conversion.
                    text = script.NumberToString(arg);
                }
                else
                {
                    // Any other type raises a type error; arguments before it have already been
                    // written.
                    script.TypeError(arg, ScriptValueType.String);
                    return;
                }

                handle.Write(text);
            }
        }

        #endregion
    }
}
