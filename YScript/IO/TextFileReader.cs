/*
 * A text-only reader over one reader given at construction, which it hands to the base class as
 * its text reader instead of opening a new one. Mode is always Text. A request to reopen in binary
 * throws FileError, and other modes are ignored.
 */
using System;

using SR = YScript.Locales.SR;

namespace YScript.IO
{
    public class TextFileReader : TextBinaryFileReader
    {
        private ITextReader _textReader;

        public override string FileName { get; }
        public override FileMode Mode => FileMode.Text;

        protected bool LeaveOpen { get; }

        public TextFileReader(System.IO.TextReader reader, string fileName, bool leaveOpen = false)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException(SR.Err_FileNameRequired, nameof(fileName));
            }

            // leaveOpen is passed to the wrapper, while LeaveOpen here is set to false, so this
            // reader disposes the wrapper it created.
            _textReader = new YScriptTextReader(reader ?? throw new ArgumentNullException(nameof(reader)), leaveOpen);
            LeaveOpen = false;
            FileName = fileName;
        }

        public TextFileReader(ITextReader reader, string fileName, bool leaveOpen = false)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException(SR.Err_FileNameRequired, nameof(fileName));
            }

            _textReader = reader ?? throw new ArgumentNullException(nameof(reader));
            LeaveOpen = leaveOpen;
            FileName = fileName;
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
            if (!LeaveOpen)
            {
                _textReader?.Dispose();
            }
            // Clearing the field makes any later OpenTextReader call throw
            // ObjectDisposedException.
            _textReader = null;
        }

        protected override void DisposeReaders(ITextReader text, IBinaryReader binary)
        {
            // Only the text reader is disposed, and only when LeaveOpen is false; OpenBinaryReader
            // always throws, so there is never a binary reader to release.
            if (!LeaveOpen && text != null)
            {
                text.Dispose();
            }
        }

        protected override ITextReader OpenTextReader()
        {
            return _textReader ?? throw new ObjectDisposedException(nameof(TextFileReader));
        }

        protected override IBinaryReader OpenBinaryReader()
        {
            throw new InvalidOperationException();
        }

        public override void Reopen(FileMode mode)
        {
            if (mode != FileMode.Binary)
            {
                return;
            }

            throw new FileError(SR.Err_FileOnlyTextMode, FileName);
        }
    }
}
