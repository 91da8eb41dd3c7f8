/*
 * Exposes a child process as a text-only file handle. Reading takes from the process's standard
 * output and writing goes to its standard input, and each is allowed only when the access flags
 * include it. Seeking, length, position, truncation and binary writes all throw FileError.
 * Disposing closes the input writer, waits up to five seconds for the process to exit, kills it if
 * it is still running, and records the exit code.
 */
using System.Diagnostics;

using YScript.Locales;

namespace YScript.IO
{
    public class ProcessPipeFileHandle : TextFileReader, IFileHandle
    {
        private readonly Process _process;
        private readonly System.IO.TextWriter _writer;
        public FileAccessMode Access { get; }
        public int ExitCode { get; private set; }
        public bool Killed { get; private set; }

        public ProcessPipeFileHandle(Process process, string command, FileAccessMode access)
            : base((((access & FileAccessMode.Read) != 0) ? process.StandardOutput : System.IO.TextReader.Null), command)
        {
            _process = process ?? throw new System.ArgumentNullException(nameof(process));
            Access = access;
            // _writer stays null without Write access; Write checks access before using it, while
            // Flush and dispose test for null.
            _writer = (((access & FileAccessMode.Write) != 0) ? process.StandardInput : null);
        }

        private void RequireAccess(FileAccessMode required)
        {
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

        public long Seek(long offset, System.IO.SeekOrigin origin)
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

        protected override void InternalDispose()
        {
            base.InternalDispose();
            // Standard input is closed before the wait, so a process that reads its input to the
            // end can see end of input and exit within the wait.
            _writer?.Dispose();
            try
            {
                // The first wait is 5 * 1000 ms, which is five seconds. If the process is still
                // running after that, it is killed, Killed is set and the second wait has no
                // limit.
                if (!_process.HasExited && !_process.WaitForExit(5 * 1000))
                {
                    _process.Kill();
                    Killed = true;
                    _process.WaitForExit();
                }

                ExitCode = _process.ExitCode;
            }
            catch (System.InvalidOperationException) { }

            _process.Dispose();
        }
    }
}
