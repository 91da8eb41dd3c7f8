using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace YScript.IO
{
    /// <summary>
    /// Forward-only ITextReader that decodes one byte at a time without read-ahead
    /// buffering. It never advances the stream further than needed, so callers
    /// sharing the stream for binary data always see a position that matches how
    /// much text has actually been consumed.
    /// Per-call cost is higher than a buffered reader; use only where positions
    /// must stay precise.
    /// </summary>
    public sealed class UnbufferedStreamTextReader : ITextReader
    {
        private readonly Stream _source;
        private readonly Decoder _decoder;
        private readonly bool _leaveOpen;
        private readonly Queue<char> _pending = new Queue<char>();
        private bool _disposed;

        public UnbufferedStreamTextReader(Stream source, Encoding encoding, bool leaveOpen)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _decoder = (encoding ?? Encoding.UTF8).GetDecoder();
            _leaveOpen = leaveOpen;
        }

        /// <summary>
        /// This decodes only until one character is available. Nothing is read ahead beyond the
        /// bytes of that character.
        /// </summary>
        private bool FillNext()
        {
            if (_pending.Count > 0)
            {
                return true;
            }

            byte[] oneByte = new byte[1];
            // Two slots are needed because one code point outside the BMP decodes to a surrogate
            // pair.
            char[] oneChar = new char[2];
            while (true)
            {
                int b = _source.ReadByte();
                if (b < 0)
                {
                    // At end of stream the decoder is never flushed, so trailing bytes of an
                    // incomplete sequence are dropped silently.
                    return false;
                }
                oneByte[0] = (byte)b;
                int chars = _decoder.GetChars(oneByte, 0, 1, oneChar, 0, flush: false);
                // A single UTF-8 byte may only contribute a partial code point, in
                // which case GetChars buffers it and returns 0; keep pulling bytes
                // until a full character comes out.
                if (chars > 0)
                {
                    for (int i = 0; i < chars; i++)
                    {
                        _pending.Enqueue(oneChar[i]);
                    }
                    return true;
                }
            }
        }

        public int Peek()
        {
            // A stream that can seek is rewound to before the peeked character, so the position
            // still matches the text consumed; the character is decoded again when read.
            long start = _source.CanSeek ? _source.Position : -1;
            if (!FillNext())
            {
                return -1;
            }
            int c = _pending.Peek();
            if (start >= 0 && _source.Position != start)
            {
                _source.Position = start;
                _pending.Clear();
            }
            return c;
        }

        public int Read() => FillNext() ? _pending.Dequeue() : -1;

        public string ReadLine()
        {
            var sb = new StringBuilder();
            int chr;
            while ((chr = Read()) >= 0 && chr != '\n')
            {
                sb.Append((char)chr);
            }
            // This returns null only at end of stream with no characters read. A final line
            // without a terminator is still returned.
            if (chr < 0 && sb.Length == 0)
            {
                return null;
            }
            return sb.ToString();
        }

        public string ReadToEnd()
        {
            var sb = new StringBuilder();
            int chr;
            while ((chr = Read()) >= 0)
            {
                sb.Append((char)chr);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (!_leaveOpen)
            {
                _source.Dispose();
            }
        }
    }
}
