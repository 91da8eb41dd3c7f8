/*
 * Wraps another reader and serves a queue of characters, given up front, before anything from that
 * reader, as if they had been pushed back onto the input. Peek, Read, ReadLine, ReadToEnd,
 * ReadChars and ReadString drain the queue first and then continue on the wrapped reader. ReadByte
 * and the numeric reads skip the queue and go straight to the wrapped reader. Name, mode and
 * Reopen are forwarded unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace YScript.IO
{
    public class PreloadedFileReader : BaseFileReader
    {
        public override string FileName => FileReader.FileName;

        public override FileMode Mode => FileReader.Mode;

        protected IFileReader FileReader { get; }

        protected bool LeaveOpen { get; }

        /// <summary>
        /// Once drained, Preloaded is set to null rather than left empty, so each method only tests
        /// for null to know whether queued characters remain.
        /// </summary>
        protected Queue<char> Preloaded { get; private set; }

        public PreloadedFileReader(IFileReader fileReader, char[] preloaded, bool leaveOpen = false)
        {
            FileReader = fileReader ?? throw new ArgumentNullException(nameof(fileReader));
            LeaveOpen = leaveOpen;
            Preloaded = new Queue<char>(preloaded ?? throw new ArgumentNullException(nameof(preloaded)));
            // An empty array is treated the same as having no preloaded characters.
            if (Preloaded.Count == 0)
            {
                Preloaded = null;
            }
        }

        protected override void InternalDispose()
        {
            if (!LeaveOpen)
            {
                FileReader.Dispose();
            }
        }

        protected char? ReadPreloaded()
        {
            if (Preloaded == null)
            {
                return null;
            }

            var c = Preloaded.Dequeue();
            if (Preloaded.Count == 0)
            {
                Preloaded = null;
            }

            return c;
        }

        public override int Peek()
        {
            if (Preloaded != null)
            {
                // Peek does not dequeue, so the next Read returns the same character.
                return Preloaded.Peek();
            }

            return FileReader.Peek();
        }

        public override int Read() => ReadPreloaded() ?? FileReader.Read();

        public override string ReadLine()
        {
            var sb = new StringBuilder();
            if (Preloaded != null)
            {
                int? last;
                // A preloaded line ends at either '\n' or '\r', unlike the base ReadLine, which
                // stops only at '\n', and the terminator is consumed. If the queue runs dry first,
                // last is null and the partial text is joined to the next line of the wrapped
                // reader.
                while ((last = ReadPreloaded()) is int chr && (chr != '\n' && chr != '\r'))
                {
                    sb.Append((char)chr);
                }

                if (last.HasValue)
                {
                    return sb.ToString();
                }
            }

            // When the wrapped ReadLine returns null, the interpolation yields just the queued
            // text, or an empty string if there was none.
            return $"{sb}{FileReader.ReadLine()}";
        }

        public override string ReadToEnd()
        {
            var queued = string.Empty;
            if (Preloaded != null)
            {
                // The whole queue is taken in order and cleared before the rest is read from the
                // wrapped reader.
                queued = new string(Preloaded.ToArray());
                Preloaded = null;
            }

            return queued + FileReader.ReadToEnd();
        }

        public override byte ReadByte() => FileReader.ReadByte();

        public override char[] ReadChars(int count)
        {
            if (Preloaded != null)
            {
                var buffer = new char[count];
                // For example, with count 5 and 2 characters queued, two come from the queue and
                // the wrapped reader is asked for 3, which are copied in from index 2.
                int read = Math.Min(count, Preloaded.Count);

                for (int i = 0; i < read; i++)
                {
                    buffer[i] = Preloaded.Dequeue();
                }

                if (Preloaded.Count == 0)
                {
                    Preloaded = null;
                }

                if (read < count)
                {
                    FileReader.ReadChars(count - read).CopyTo(buffer, read);
                }
                
                return buffer;
            }

            return FileReader.ReadChars(count);
        }

        public override string ReadString()
        {
            var queued = string.Empty;
            if (Preloaded != null)
            {
                // Every remaining queued character is put in front of the wrapped reader's string
                // result.
                queued = new string(Preloaded.ToArray());
                Preloaded = null;
            }

            return queued + FileReader.ReadString();
        }

        public override double ReadDouble() => FileReader.ReadDouble();

        public override int ReadInt32() => FileReader.ReadInt32();

        public override long ReadInt64() => FileReader.ReadInt64();

        public override uint ReadUInt32() => FileReader.ReadUInt32();

        public override void Reopen(FileMode mode)
        {
            FileReader.Reopen(mode);
        }
    }
}
