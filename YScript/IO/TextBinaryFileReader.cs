/*
 * Holds at most one text reader and one binary reader. Each is opened on first use through a
 * subclass factory, after RequireMode confirms that the current mode allows it. Character reads
 * dispatch on Mode: Binary goes to the binary reader and any other mode to the text reader, while
 * the typed reads always use the binary reader. CloseReaders disposes both readers and clears them
 * so the next access opens fresh ones, which is how subclasses handle seeks and mode switches.
 */
namespace YScript.IO
{
    public abstract class TextBinaryFileReader : BaseFileReader
    {
        private ITextReader _textReader;
        private IBinaryReader _binaryReader;

        protected abstract ITextReader OpenTextReader();
        protected abstract IBinaryReader OpenBinaryReader();

        protected virtual ITextReader TextReader
        {
            get
            {
                if (_textReader == null)
                {
                    // The mode is checked only when opening, so a cached reader stays in use until
                    // CloseReaders clears it; StreamFileReader calls CloseReaders before it
                    // changes mode.
                    RequireMode(FileMode.Text);
                    _textReader = OpenTextReader();
                }
                return _textReader;
            }
        }

        protected virtual IBinaryReader BinaryReader
        {
            get
            {
                if (_binaryReader == null)
                {
                    RequireMode(FileMode.Binary);
                    _binaryReader = OpenBinaryReader();
                }
                return _binaryReader;
            }
        }

        protected override void InternalDispose()
        {
            CloseReaders();
        }

        protected virtual void DisposeReaders(ITextReader text, IBinaryReader binary)
        {
            if (text != null)
            {
                text.Dispose();
            }
            if (binary != null)
            {
                binary.Dispose();
            }
        }

        protected void CloseReaders()
        {
            // DisposeReaders is virtual so a subclass can skip disposing a reader it does not own,
            // and the fields are cleared either way.
            DisposeReaders(_textReader, _binaryReader);
            _textReader = null;
            _binaryReader = null;
        }

        protected virtual bool HasReaderOpen() => _textReader != null || _binaryReader != null;

        public override int Peek() => Mode switch
        {
            FileMode.Binary => BinaryReader.Peek(),
            _ => TextReader.Peek(),
        };

        public override int Read()
        {
            return Mode switch
            {
                FileMode.Binary => BinaryReader.Read(),
                _ => TextReader.Read(),
            };
        }

        public override string ReadLine()
        {
            // In binary mode, lines and whole text come from the base loops over single Read
            // calls, which go to the binary reader.
            return Mode switch
            {
                FileMode.Binary => base.ReadLine(),
                _ => TextReader.ReadLine(),
            };
        }

        public override string ReadToEnd()
        {
            return Mode switch
            {
                FileMode.Binary => base.ReadToEnd(),
                _ => TextReader.ReadToEnd(),
            };
        }

        /// <summary>
        /// The typed reads do no mode dispatch; while no binary reader is open and Mode lacks the
        /// Binary flag, the BinaryReader property raises FileError through RequireMode.
        /// </summary>
        public override byte ReadByte() => BinaryReader.ReadByte();

        public override char[] ReadChars(int count) => BinaryReader.ReadChars(count);

        public override string ReadString() => BinaryReader.ReadString();

        public override double ReadDouble() => BinaryReader.ReadDouble();

        public override int ReadInt32() => BinaryReader.ReadInt32();

        public override long ReadInt64() => BinaryReader.ReadInt64();

        public override uint ReadUInt32() => BinaryReader.ReadUInt32();
    }
}
