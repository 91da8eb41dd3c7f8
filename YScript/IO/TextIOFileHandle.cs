/*
 * Presents a text reader and an optional text writer as a text-only file handle, with reads and
 * writes gated by the access flags given at construction. Reads pass through the overridden
 * TextReader property, so each inherited read that uses it first checks for Read access. Writes
 * check for Write access. Seeking, length and binary writes always throw a FileError.
 */
using System.IO;

using SR = YScript.Locales.SR;

namespace YScript.IO
{
    public class TextIOFileHandle : TextFileReader, IFileHandle
    {
        private readonly TextWriter _writer;
        public FileAccessMode Access { get; }

        /// <summary>
        /// A missing reader is replaced by TextReader.Null, which reads as empty. The writer may
        /// stay null, and Flush then does nothing.
        /// </summary>
        public TextIOFileHandle(string fileName, FileAccessMode access, TextReader reader = null, TextWriter writer = null)
            : base(reader ?? System.IO.TextReader.Null, fileName, true)
        {
            Access = access;
            _writer = writer;
        }

        private void RequireAccess(FileAccessMode required)
        {
            // The check passes when Access shares any bit with required.
            if ((Access & required) == 0)
            {
                throw new FileError(string.Format(SR.Err_FileHandleRequireAccess, required), FileName);
            }
        }

        protected override ITextReader TextReader
        {
            get
            {
                RequireAccess(FileAccessMode.Read);
                return base.TextReader;
            }
        }

        public long Position => throw new FileError(SR.Err_FileNotSeekable, FileName);

        public long Length => throw new FileError(SR.Err_FileNotSeekable, FileName);

        public long Seek(long offset, SeekOrigin origin)
        {
            throw new FileError(SR.Err_FileNotSeekable, FileName);
        }

        public void Write(string value)
        {
            RequireAccess(FileAccessMode.Write);
            _writer.Write(value);
        }

        public void Write(byte[] value, int offset, int count)
        {
            throw new FileError(SR.Err_FileOnlyTextMode, FileName);
        }

        public void Flush()
        {
            _writer?.Flush();
        }

        public void SetLength(long length)
        {
            throw new FileError(SR.Err_FileNotSeekable, FileName);
        }

        /// <summary>
        /// Empty on purpose, so disposal never closes the reader or writer that were passed in.
        /// </summary>
        protected override void InternalDispose()
        {
        }
    }
}
