/*
 * Reads a Stream in either text or binary mode, opening the matching reader on first use through
 * the base class. The mode is reduced to exactly Text or Binary. Reopen switches between the two
 * by closing the readers and rewinding a stream that can seek. Disposal closes the readers and
 * then the stream, unless leaveOpen was given.
 */
using System;
using System.IO;
using System.Text;

using SR = YScript.Locales.SR;

namespace YScript.IO
{
    public class StreamFileReader : TextBinaryFileReader
    {
        public override string FileName { get; }

        protected FileMode CurrentMode;
        public override FileMode Mode => CurrentMode;

        protected Stream Source { get; }
        protected bool LeaveOpen { get; }

        public Encoding Encoding { get; }

        public StreamFileReader(Stream source, string fileName, FileMode mode, Encoding encoding = null, bool leaveOpen = false)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException(SR.Err_FileNameRequired, nameof(fileName));
            }

            Source = source ?? throw new ArgumentNullException(nameof(source));
            FileName = fileName;
            Encoding = encoding ?? Encoding.UTF8;
            LeaveOpen = leaveOpen;
            // Any mode containing the Text flag becomes Text, and any other mode becomes Binary.
            CurrentMode = mode.HasFlag(FileMode.Text) ? FileMode.Text : FileMode.Binary;
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
            if (!LeaveOpen)
            {
                Source.Dispose();
            }
        }

        protected override IBinaryReader OpenBinaryReader()
        {
            return new YScriptBinaryReader(Source, Encoding, true);
        }

        protected override ITextReader OpenTextReader()
        {
            // The StreamReader detects a byte order mark, buffers up to 1024 bytes and leaves
            // Source open when disposed, so its position can run ahead of the text consumed.
            return new YScriptTextReader(new StreamReader(Source, Encoding, true, 1024, true), leaveOpen: false);
        }

        public override void Reopen(FileMode mode)
        {
            // BinaryOrText asks for no change, so the current mode is kept.
            if (mode == FileMode.BinaryOrText)
            {
                return;
            }

            mode = mode.HasFlag(FileMode.Text) ? FileMode.Text : FileMode.Binary;
            if (CurrentMode == mode)
            {
                return;
            }

            // A stream that cannot seek can switch modes only before any reader has been opened,
            // because it cannot be rewound to the start.
            if (!Source.CanSeek && HasReaderOpen())
            {
                throw new FileError(string.Format(SR.Err_FileCantReopenToMode, mode), FileName);
            }

            CloseReaders();
            // Changing mode restarts at the beginning of a stream that can seek.
            if (Source.CanSeek)
            {
                Source.Seek(0, SeekOrigin.Begin);
            }
            CurrentMode = mode;
        }
    }
}
