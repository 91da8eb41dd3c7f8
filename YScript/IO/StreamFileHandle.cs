/*
 * Extends the stream reader into a read/write file handle over one Stream. Reads require Read
 * access, and writes and truncation require Write or Append access. Text reads use an unbuffered
 * decoder, so the stream position matches the text actually consumed and stays consistent with
 * Position, Seek and writes. Seek closes any open readers first, so the next read reopens them at
 * the new position.
 */
using System.IO;
using System.Text;

using Encoding = System.Text.Encoding;
using SR = YScript.Locales.SR;

namespace YScript.IO
{
    public class StreamFileHandle : StreamFileReader, IFileHandle
    {
        public FileAccessMode Access { get; }

        public StreamFileHandle(Stream source, string fileName, FileAccessMode access, FileMode mode, Encoding encoding = null, bool leaveOpen = false)
            : base(source, fileName, mode, encoding, leaveOpen)
        {
            Access = access;
        }

        /// <summary>
        /// Access is a flags value, and the check passes when any bit of required is set, so
        /// passing Write | Append accepts either one.
        /// </summary>
        protected virtual void RequireAccess(FileAccessMode required, string message = null)
        {
            if ((Access & required) == 0)
            {
                throw new FileError(message ?? string.Format(SR.Err_FileHandleRequireAccess, required), FileName);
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

        protected override IBinaryReader BinaryReader
        {
            get
            {
                RequireAccess(FileAccessMode.Read);
                return base.BinaryReader;
            }
        }

        protected override ITextReader OpenTextReader()
        {
            // The base StreamReader reads ahead in 1024-byte blocks; this reader advances the
            // stream only by the bytes it decodes.
            return new UnbufferedStreamTextReader(Source, Encoding, true);
        }

        public long Position => Source.Position;

        public long Length => Source.Length;

        public long Seek(long offset, SeekOrigin origin)
        {
            if (!Source.CanSeek)
            {
                throw new FileError(SR.Err_FileNotSeekable, FileName);
            }
            // Open readers may hold data decoded from the old position, so they are dropped here
            // and reopened on the next read.
            CloseReaders();
            return Source.Seek(offset, origin);
        }

        public void Write(string value)
        {
            RequireAccess(FileAccessMode.Write | FileAccessMode.Append);

            if (Access.HasFlag(FileAccessMode.Append))
            {
                // In Append mode each write first moves to the end of the stream, wherever the
                // position was.
                Source.Seek(0, SeekOrigin.End);
            }

            // A null string writes nothing, and text is encoded with the reader's Encoding, which
            // is UTF-8 unless another was given.
            var bytes = Encoding.GetBytes(value ?? string.Empty);
            Source.Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] value, int offset, int count)
        {
            // Byte writes need binary mode as well as write access.
            RequireMode(FileMode.Binary);
            RequireAccess(FileAccessMode.Write | FileAccessMode.Append);

            if (Access.HasFlag(FileAccessMode.Append))
            {
                Source.Seek(0, SeekOrigin.End);
            }

            Source.Write(value, offset, count);
        }

        public void Flush()
        {
            Source.Flush();
        }

        public void SetLength(long length)
        {
            RequireAccess(FileAccessMode.Write | FileAccessMode.Append);

            if (!Source.CanSeek)
            {
                throw new FileError(SR.Err_FileNotSeekable, FileName);
            }

            Source.SetLength(length);
        }
    }
}
