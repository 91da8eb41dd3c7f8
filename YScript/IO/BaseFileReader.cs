/*
 * Base class for script file readers. Subclasses supply the file name, the mode and the typed
 * reads. This class builds whole-text and line reads out of single-character Read calls, and it
 * runs the standard dispose pattern. Dispose calls InternalDispose once; that is the hook
 * subclasses override to release their resources. RequireMode raises FileError when the current
 * mode lacks a needed flag.
 */
using System;
using System.Text;

using YScript.Locales;

namespace YScript.IO
{
    public abstract class BaseFileReader : IFileReader
    {
        private bool _disposedValue;

        public abstract string FileName { get; }
        public abstract FileMode Mode { get; }

        public abstract int Peek();
        public abstract int Read();
        public abstract byte ReadByte();
        public abstract char[] ReadChars(int count);
        public abstract double ReadDouble();
        public abstract int ReadInt32();
        public abstract long ReadInt64();
        public abstract string ReadString();
        public abstract uint ReadUInt32();
        public abstract void Reopen(FileMode mode);

        protected virtual void InternalDispose() { }

        protected virtual void Dispose(bool disposing)
        {
            // _disposedValue makes any later Dispose a no-op, so InternalDispose runs at most
            // once.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    InternalDispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Mode is a flags value, so the check passes only when every bit of the requested mode is
        /// set in Mode.
        /// </summary>
        protected virtual void RequireMode(FileMode mode, string message = null)
        {
            if (!Mode.HasFlag(mode))
            {
                throw new FileError(message ?? string.Format(SR.Err_FileReaderRequireMode, mode), FileName);
            }
        }

        /// <summary>
        /// Each character costs one Read call, and the -1 end marker ends the loop without being
        /// appended.
        /// </summary>
        public virtual string ReadToEnd()
        {
            var sb = new StringBuilder();
            int chr;
            while ((chr = Read()) != -1)
            {
                sb.Append((char)chr);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reading stops at the first '\n'. At end of input with nothing read, null comes back.
        /// </summary>
        public virtual string ReadLine()
        {
            var sb = new StringBuilder();
            int chr;
            while ((chr = Read()) >= 0 && chr != '\n')
            {
                sb.Append((char)chr);
            }
            // The '\n' is consumed but left out of the result, while a '\r' before it stays in.
            return chr < 0 && sb.Length == 0 ? null : sb.ToString();
        }
    }
}
