/*
 * Implements the Lua 5.4 string.pack, string.packsize and string.unpack formats. NextOption walks
 * the format one option at a time and applies '<', '>', '=' and '!' to a Header owned by the
 * caller. Each entry point starts from NewHeader, which gives native byte order and a maximum
 * alignment of 1. Before each option, each entry point pads to the alignment that AlignFor gives.
 * Pack gathers bytes in a List<byte> and returns them as a string holding one char per byte;
 * Unpack reads such a string, pushes each value onto the script stack and then pushes the 1-based
 * next position. Errors are reported through ScriptAuxiliary.Error, ArgError and ArgCheck.
 */
using System;
using System.Collections.Generic;
using System.Text;
using YScript.Locales;

namespace YScript.Libraries
{
    /// <summary>
    /// string.pack/unpack/packsize with the binary string options of Lua 5.4.
    /// </summary>
    internal static class LuaPack
    {
        /// <summary>
        /// Settings that carry over from one option to the next within one format string. '&lt;',
        /// '&gt;' and '=' change LittleEndian; '!' changes MaxAlign.
        /// </summary>
        private struct Header
        {
            public bool LittleEndian;
            /// <summary>
            /// Upper bound on the alignment of any option. It starts at 1, so no padding is
            /// inserted until a '!' raises it.
            /// </summary>
            public int MaxAlign;
        }

        /// <summary>
        /// Kind of a format option. Its byte count travels separately as the size out-parameter of
        /// NextOption.
        /// </summary>
        private enum KOption
        {
            Int,        // b h i l j (signed)
            UInt,       // B H I L J T (unsigned)
            Float,      // f
            Double,     // d n
            Char,       // c
            String,     // s
            ZeroString, // z
            Padding,    // x
            PaddingAlign, // X
            /// <summary>
            /// Initial value of opt in NextOption. Options that change a setting loop on instead of
            /// returning, so a successful read never yields Nop for them.
            /// </summary>
            Nop,        // changes a setting (endianness/align)
        }

        /// <summary>
        /// Largest byte count ReadSize accepts for i, I, s and '!'.
        /// </summary>
        private const int MaxIntSize = 16;
        /// <summary>
        /// Width in bytes of a script integer (long). Integer sizes above it are sign-extended by
        /// PackInt and checked by UnpackInt. It is also the size of j and J and the default size
        /// for s.
        /// </summary>
        private const int NativeIntegerSize = 8;
        /// <summary>
        /// Alignment that '!' sets when no number follows it.
        /// </summary>
        private const int DefaultMaxAlign = 8;

        private static Header NewHeader()
        {
            return new Header { LittleEndian = BitConverter.IsLittleEndian, MaxAlign = 1 };
        }

        /// <summary>
        /// Parses decimal digits starting at i and advances i past them. When no digit is present,
        /// it returns defaultValue and consumes nothing. It stops adding digits once a reaches
        /// int.MaxValue / 10, so a * 10 cannot overflow; any digits after that point are left
        /// unread. Example: for "i12" with i at 1, it reads 1 and then 2, returns 12 and leaves i
        /// at 3.
        /// </summary>
        private static int ReadNum(string fmt, ref int i, int defaultValue)
        {
            if (i >= fmt.Length || !char.IsDigit(fmt[i]))
                return defaultValue;

            int a = 0;
            do
            {
                a = a * 10 + (fmt[i] - '0');
                i++;
            }
            while (i < fmt.Length && char.IsDigit(fmt[i]) && a < (int.MaxValue / 10));
            return a;
        }

        private static int ReadSize(IScript script, string fmt, ref int i, int defaultValue)
        {
            // The size must lie in 1..MaxIntSize. For example, "i0" and "i17" raise
            // Err_InvalidPackSize, while "i" alone gives defaultValue.
            int sz = ReadNum(fmt, ref i, defaultValue);
            if (sz <= 0 || sz > MaxIntSize)
                ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_InvalidPackSize, sz);
            return sz;
        }

        /// <summary>
        /// Reads the next option; returns false when none is left. <paramref name="size"/> = 0 means no alignment.
        /// An option that changes a setting is applied and reading goes on with the next option.
        /// </summary>
        private static bool NextOption(IScript script, string fmt, ref int i, ref Header header, out KOption opt, out int size)
        {
            size = 0;
            opt = KOption.Nop;
            // Leading spaces and setting options are consumed in this loop, so one call may read
            // several characters before it returns an option.
            while (i < fmt.Length)
            {
                char c = fmt[i++];
                switch (c)
                {
                    case '<': header.LittleEndian = true; continue;
                    case '>': header.LittleEndian = false; continue;
                    case '=': header.LittleEndian = BitConverter.IsLittleEndian; continue;
                    // A bare "!" sets the maximum alignment to DefaultMaxAlign (8); "!4" sets it
                    // to 4.
                    case '!': header.MaxAlign = ReadSize(script, fmt, ref i, DefaultMaxAlign); continue;
                    case 'b': size = 1; opt = KOption.Int; return true;
                    case 'B': size = 1; opt = KOption.UInt; return true;
                    case 'h': size = 2; opt = KOption.Int; return true;
                    case 'H': size = 2; opt = KOption.UInt; return true;
                    // 'i' and 'I' default to 4 bytes; a number that follows overrides the default,
                    // so "i2" is a 2-byte signed integer.
                    case 'i': size = ReadSize(script, fmt, ref i, 4); opt = KOption.Int; return true;
                    case 'I': size = ReadSize(script, fmt, ref i, 4); opt = KOption.UInt; return true;
                    case 'l': size = 8; opt = KOption.Int; return true;
                    case 'L': size = 8; opt = KOption.UInt; return true;
                    case 'j': size = NativeIntegerSize; opt = KOption.Int; return true;
                    case 'J': size = NativeIntegerSize; opt = KOption.UInt; return true;
                    case 'T': size = 8; opt = KOption.UInt; return true; // size_t
                    case 'f': size = 4; opt = KOption.Float; return true;
                    case 'd': size = 8; opt = KOption.Double; return true;
                    case 'n': size = 8; opt = KOption.Double; return true;
                    // The size here is the width of the length prefix that precedes the string
                    // bytes.
                    case 's': size = ReadSize(script, fmt, ref i, NativeIntegerSize); opt = KOption.String; return true;
                    // Size stays 0, so AlignFor returns 1 and no alignment happens; PackSize
                    // rejects this option because its length varies.
                    case 'z': opt = KOption.ZeroString; return true;
                    case 'x': size = 1; opt = KOption.Padding; return true;
                    case 'c':
                        // A default of -1 tells a missing count apart from an explicit "c0", which
                        // is accepted with size 0.
                        size = ReadNum(fmt, ref i, -1);
                        if (size < 0) ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_MissingSizeForFormatC);
                        opt = KOption.Char; return true;
                    case 'X':
                        {
                            // X reads the next option recursively only to learn its size. That
                            // option is consumed and not packed. X fails at the end of the format,
                            // before c, s or z, and before any option whose size is 0. Example:
                            // "Xi8" pads to min(8, MaxAlign) and writes no integer.
                            if (i >= fmt.Length || !NextOption(script, fmt, ref i, ref header, out KOption inner, out int innerSz)
                                || inner == KOption.Char || inner == KOption.String || inner == KOption.ZeroString || innerSz == 0)
                                ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_InvalidOptionAfterX);
                            else
                            {
                                // Pack and Unpack have no case for PaddingAlign, so only the
                                // alignment step that runs before their switch acts on it.
                                // PackSize also skips adding its size.
                                size = innerSz; opt = KOption.PaddingAlign;
                            }
                            return true;
                        }
                    case ' ': continue;
                    default:
                        ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_InvalidPackFormatOption, c);
                        return true;
                }
            }
            // False is returned only once the whole format has been consumed.
            return false;
        }

        /// <summary>The actual alignment: always 1 for Char; otherwise min(size, maxAlign).</summary>
        private static int AlignFor(KOption opt, int size, int maxAlign)
        {
            // Example: under "!4", i8 aligns to min(8, 4) = 4. Under the default header, h aligns
            // to min(2, 1) = 1, so there is no padding. Options of size 0, such as z, also get 1.
            return (opt == KOption.Char || size <= 1) ? 1 : Math.Min(size, maxAlign);
        }

        private static void CheckPowerOfTwo(IScript script, int align)
        {
            // align & (align - 1) clears the lowest set bit, so the result is nonzero only when
            // more than one bit is set. "!3" is itself accepted, but a following 'i' gets
            // alignment min(4, 3) = 3 and fails here.
            if ((align & (align - 1)) != 0)
                ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_AlignmentNotPowerOfTwo);
        }

        /// <summary>
        /// Each char must fit in one byte, because AppendRawString keeps only the low 8 bits of
        /// each char.
        /// </summary>
        internal static void ValidateByteString(IScript script, int arg, string s)
        {
            foreach (char ch in s)
            {
                if (ch > 255)
                    ScriptAuxiliary.ArgError(script, arg, YScript.Locales.SRStringLib.Err_StringContainsNonByteChars);
            }
        }

        /// <summary>string.pack: packs the values from argument <paramref name="firstArg"/> on as the format says.</summary>
        public static string Pack(IScript script, string fmt, int firstArg)
        {
            // The header is fresh on every call, so settings never carry over between calls.
            Header h = NewHeader();
            List<byte> buf = new List<byte>();
            int i = 0;
            // arg moves forward only for options that consume a value; x and X take no argument.
            int arg = firstArg;
            while (NextOption(script, fmt, ref i, ref h, out KOption opt, out int size))
            {
                int align = AlignFor(opt, size, h.MaxAlign);
                if (align > 1)
                {
                    CheckPowerOfTwo(script, align);
                    // Padding is counted from the start of the buffer. Example: with buf.Count = 5
                    // and align = 4, (4 - 1) % 4 = 3 zero bytes are added; with a count of 8, none
                    // are added.
                    int pad = (align - (buf.Count % align)) % align;
                    for (int p = 0; p < pad; p++)
                        buf.Add(0);
                }
                switch (opt)
                {
                    case KOption.Int:
                    case KOption.UInt:
                        {
                            long v = ScriptAuxiliary.CheckInteger(script, arg);
                            // Ranges are checked only below the native size. Sizes 8 to 16 accept
                            // any long, and PackInt sign-extends values past 8 bytes.
                            if (size < NativeIntegerSize)
                            {
                                // lim is 2^(bits-1). Example: for size 2, lim is 32768, so signed
                                // values must lie in -32768..32767. Unsigned values must satisfy
                                // (ulong)v < 65536; a negative v becomes a huge ulong and is
                                // rejected.
                                long lim = 1L << (size * 8 - 1);
                                if (opt == KOption.Int)
                                    ScriptAuxiliary.ArgCheck(script, -lim <= v && v < lim, arg, YScript.Locales.SRStringLib.Err_IntegerOverflow);
                                else if ((ulong)v >= ((ulong)lim << 1))
                                    ScriptAuxiliary.ArgError(script, arg, YScript.Locales.SRStringLib.Err_UnsignedOverflow);
                            }
                            PackInt(buf, v, h.LittleEndian, size);
                            arg++;
                            break;
                        }
                    case KOption.Float:
                        // The number is narrowed from double to float before its 4 bytes are
                        // taken.
                        AppendBytes(buf, BitConverter.GetBytes((float)ScriptAuxiliary.CheckNumber(script, arg)), h.LittleEndian);
                        arg++;
                        break;
                    case KOption.Double:
                        AppendBytes(buf, BitConverter.GetBytes(ScriptAuxiliary.CheckNumber(script, arg)), h.LittleEndian);
                        arg++;
                        break;
                    case KOption.Char:
                        {
                            string sv = ScriptAuxiliary.CheckString(script, arg);
                            ValidateByteString(script, arg, sv);
                            // A longer string is an error; a shorter one is padded with zeros.
                            // Example: "c5" with "ab" writes a, b, 0, 0, 0.
                            ScriptAuxiliary.ArgCheck(script, sv.Length <= size, arg, YScript.Locales.SRStringLib.Err_StringLongerThanGivenSize);
                            AppendRawString(buf, sv);
                            for (int p = sv.Length; p < size; p++)
                                buf.Add(0); // padding zero bytes
                            arg++;
                            break;
                        }
                    case KOption.String:
                        {
                            string sv = ScriptAuxiliary.CheckString(script, arg);
                            ValidateByteString(script, arg, sv);
                            // The length must fit in the prefix width. "s1" allows up to 255
                            // bytes; at 8 bytes or more, any string length fits.
                            ScriptAuxiliary.ArgCheck(script, size >= NativeIntegerSize || sv.Length < (1L << (size * 8)), arg, YScript.Locales.SRStringLib.Err_StringLengthDoesNotFitInGivenSize);
                            PackInt(buf, sv.Length, h.LittleEndian, size);
                            AppendRawString(buf, sv);
                            arg++;
                            break;
                        }
                    case KOption.ZeroString:
                        {
                            string sv = ScriptAuxiliary.CheckString(script, arg);
                            ValidateByteString(script, arg, sv);
                            // An embedded zero is rejected because Unpack ends a z string at the
                            // first zero byte.
                            ScriptAuxiliary.ArgCheck(script, sv.IndexOf('\0') < 0, arg, YScript.Locales.SRStringLib.Err_StringContainsZeros);
                            AppendRawString(buf, sv);
                            buf.Add(0);
                            arg++;
                            break;
                        }
                    case KOption.Padding:
                        buf.Add(0);
                        break;
                }
            }
            // Each byte becomes one char with a value in 0..255, the same form that Unpack and
            // ValidateByteString expect.
            char[] chars = new char[buf.Count];
            for (int i2 = 0; i2 < buf.Count; i2++)
                chars[i2] = (char)buf[i2];
            return new string(chars);
        }

        /// <summary>Writes an integer of <paramref name="size"/> bytes in the given byte order (like Lua, it fills the high bytes with the sign when size &gt; the native size).</summary>
        private static void PackInt(List<byte> buf, long n, bool little, int size)
        {
            // The low bytes of the two's-complement value are written first. Little-endian puts
            // byte k at index k, and big-endian mirrors it. Example: n = 258, size 2, big-endian
            // gives b[1] = 0x02 and b[0] = 0x01, so the output is 01 02.
            byte[] b = new byte[size];
            ulong u = (ulong)n;
            int nativeSize = Math.Min(size, NativeIntegerSize);
            for (int k = 0; k < nativeSize; k++)
            {
                b[little ? k : size - 1 - k] = (byte)(u & 0xFF);
                u >>= 8;
            }
            if (size > NativeIntegerSize)
            {
                // For sizes 9 to 16, the bytes past the native 8 repeat the sign: 0xFF for a
                // negative n and 0x00 otherwise.
                byte ext = n < 0 ? (byte)0xFF : (byte)0x00;
                for (int k = NativeIntegerSize; k < size; k++)
                    b[little ? k : size - 1 - k] = ext;
            }
            buf.AddRange(b);
        }

        private static void AppendBytes(List<byte> buf, byte[] bytes, bool littleEndian)
        {
            // Brings the bytes to little-endian order, then to the requested byte order.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            // After the first step the bytes are little-endian, so a single reversal gives
            // big-endian. On a little-endian host asked for big-endian, exactly one reversal runs.
            if (!littleEndian)
                Array.Reverse(bytes);
            buf.AddRange(bytes);
        }

        /// <summary>Writes the string (a script string holds each byte in a char &lt; 256) as exactly 1 byte per char.</summary>
        private static void AppendRawString(List<byte> buf, string s)
        {
            foreach (char c in s)
                buf.Add((byte)c);
        }

        /// <summary>string.packsize.</summary>
        public static long PackSize(IScript script, string fmt)
        {
            // Follows the same option and alignment rules as Pack, but pads a running total
            // instead of a buffer, so a format gives the length that Pack would produce.
            Header h = NewHeader();
            long total = 0;
            int i = 0;
            while (NextOption(script, fmt, ref i, ref h, out KOption opt, out int size))
            {
                if (opt == KOption.String || opt == KOption.ZeroString)
                    ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_VariableSizeFormatInPackSize);
                int align = AlignFor(opt, size, h.MaxAlign);
                if (align > 1)
                {
                    CheckPowerOfTwo(script, align);
                    total += (align - (total % align)) % align;
                }
                // X adds only its alignment padding. x adds 1, and cN adds N.
                if (opt != KOption.PaddingAlign)
                    total += size;
            }
            return total;
        }

        /// <summary>string.unpack: returns the number of values pushed on the stack (the unpacked values + the next position).</summary>
        public static int Unpack(IScript script, string fmt, string data, long initPos)
        {
            // initPos is 1-based. pos0 may equal data.Length, which starts reading at the end of
            // the data.
            int pos0 = (int)initPos - 1; // 0-based
            // A bad position is reported against argument 3.
            ScriptAuxiliary.ArgCheck(script, pos0 >= 0 && pos0 <= data.Length, 3, YScript.Locales.SRStringLib.Err_InitialPositionOutOfString);

            Header h = NewHeader();
            int pos = pos0;
            int i = 0;
            // Counts the values pushed onto the stack; padding pushes none.
            int count = 0;
            while (NextOption(script, fmt, ref i, ref h, out KOption opt, out int size))
            {
                int align = AlignFor(opt, size, h.MaxAlign);
                if (align > 1)
                {
                    CheckPowerOfTwo(script, align);
                    // Alignment counts from the start of data, not from initPos, which matches how
                    // Pack aligns its buffer. The padding must lie inside the data.
                    pos += (align - (pos % align)) % align;
                    // The size argument is 0 here, so this only checks that the padded position
                    // has not run past the end of the data.
                    CheckDataSize(script, data, pos, 0);
                }
                switch (opt)
                {
                    case KOption.Int:
                    case KOption.UInt:
                        CheckDataSize(script, data, pos, size);
                        script.PushInt(UnpackInt(script, data, pos, h.LittleEndian, size, opt == KOption.Int));
                        pos += size;
                        count++;
                        break;
                    case KOption.Float:
                        CheckDataSize(script, data, pos, 4);
                        script.PushFloat(ReadFloat(data, pos, h.LittleEndian));
                        pos += 4;
                        count++;
                        break;
                    case KOption.Double:
                        CheckDataSize(script, data, pos, 8);
                        script.PushFloat(ReadDouble(data, pos, h.LittleEndian));
                        pos += 8;
                        count++;
                        break;
                    case KOption.Char:
                        CheckDataSize(script, data, pos, size);
                        script.PushString(data.Substring(pos, size));
                        pos += size;
                        count++;
                        break;
                    case KOption.String:
                        {
                            CheckDataSize(script, data, pos, size);
                            // The length prefix is read unsigned. For a prefix over 8 bytes with
                            // the top bit set, the cast gives a negative len, which the check on
                            // the next line catches.
                            long len = UnpackInt(script, data, pos, h.LittleEndian, size, false);
                            pos += size;
                            // The string bytes must fit after the prefix; a failure is reported
                            // against argument 2, the data.
                            ScriptAuxiliary.ArgCheck(script, len >= 0 && pos + len <= data.Length, 2, YScript.Locales.SRStringLib.Err_DataStringTooShort);
                            script.PushString(data.Substring(pos, (int)len));
                            pos += (int)len;
                            count++;
                            break;
                        }
                    case KOption.ZeroString:
                        {
                            // The search for the terminator starts at pos. If pos is already at
                            // the end, or no zero byte follows, IndexOf returns -1 and an error is
                            // raised.
                            int end = data.IndexOf('\0', pos);
                            if (end < 0)
                                ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_UnfinishedString);
                            script.PushString(data.Substring(pos, end - pos));
                            // Moves past the terminating zero byte, which is not part of the
                            // pushed string.
                            pos = end + 1;
                            count++;
                            break;
                        }
                    case KOption.Padding:
                        CheckDataSize(script, data, pos, 1);
                        pos++;
                        break;
                }
            }
            // The pushed value is pos + 1 because script positions are 1-based. The return value
            // counts this position along with the unpacked values.
            script.PushInt(pos + 1); // next position (1-based)
            return count + 1;
        }

        private static void CheckDataSize(IScript script, string data, int pos, int size)
        {
            // Fails when the size bytes starting at pos would go past the end of the data.
            if (pos < 0 || pos + size > data.Length)
                ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_DataStringTooShort);
        }

        /// <summary>Reads a LE/BE integer; bytes beyond the native size must all repeat the sign (if signed), or else an error says it does not fit an integer.</summary>
        private static long UnpackInt(IScript script, string data, int pos, bool little, int size, bool signed)
        {
            // Builds the value from the low nativeSize bytes, starting with the most significant,
            // so each left shift makes room for the next lower byte. Little-endian byte k is at
            // pos + k; big-endian byte k is at the mirrored index.
            ulong res = 0;
            int nativeSize = Math.Min(size, NativeIntegerSize);
            for (int k = nativeSize - 1; k >= 0; k--)
            {
                res <<= 8;
                res |= data[little ? pos + k : pos + size - 1 - k];
            }
            if (size < NativeIntegerSize)
            {
                if (signed)
                {
                    // Sign-extends a value narrower than 64 bits. Example: size 1 with byte 0xFF
                    // gives (0xFF ^ 0x80) - 0x80 = 0x7F - 0x80, which wraps to -1; byte 0x7F gives
                    // 0xFF - 0x80 = 127.
                    ulong mask = (ulong)1 << (size * 8 - 1);
                    res = (res ^ mask) - mask;
                }
            }
            else if (size > NativeIntegerSize)
            {
                // Past 8 bytes, every extra byte must equal the sign fill: 0xFF for a negative
                // signed value and 0x00 otherwise. Example: i16 holding -1 is sixteen 0xFF bytes
                // and is accepted. At exactly 8 bytes, the final cast reinterprets the bits
                // without a check.
                byte ext = (signed && (long)res < 0) ? (byte)0xFF : (byte)0x00;
                for (int k = nativeSize; k < size; k++)
                {
                    if ((byte)data[little ? pos + k : pos + size - 1 - k] != ext)
                        ScriptAuxiliary.Error(script, YScript.Locales.SRStringLib.Err_IntegerDoesNotFitIntoInteger, size);
                }
            }
            return (long)res;
        }

        private static float ReadFloat(string data, int pos, bool little)
        {
            byte[] b = new byte[4];
            for (int k = 0; k < 4; k++)
                b[k] = (byte)data[pos + k];
            // The bytes are copied in stored order and reversed only when the requested order
            // differs from the host's, as BitConverter expects.
            if (little != BitConverter.IsLittleEndian) Array.Reverse(b);
            return BitConverter.ToSingle(b, 0);
        }

        private static double ReadDouble(string data, int pos, bool little)
        {
            byte[] b = new byte[8];
            for (int k = 0; k < 8; k++)
                b[k] = (byte)data[pos + k];
            if (little != BitConverter.IsLittleEndian) Array.Reverse(b);
            return BitConverter.ToDouble(b, 0);
        }
    }
}
