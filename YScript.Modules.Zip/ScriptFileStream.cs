using System;
using System.IO;

namespace YScript.Modules.Zip
{
    /// <summary>
    /// Adapts a Script *file handle* (returned by <c>io.open</c>) to a .NET
    /// <see cref="Stream"/>, so System.IO.Compression can drive a backing
    /// file that only exists as a Script file handle.
    ///
    /// <para>The handle's methods are called by name on each operation. This
    /// class holds no reference to the handle itself: the handle lives in
    /// uservalue 1 of the archive handle and is pushed from there each time.
    /// </para>
    ///
    /// <para>Seek origins keep their Lua spelling (<c>"set"</c>,
    /// <c>"cur"</c>, <c>"end"</c>).
    /// </para>
    ///
    /// <para>Thread safety: each operation pushes onto and rebalances the
    /// owning script's value stack; concurrent use against the same script
    /// would corrupt it.
    /// </para>
    /// </summary>
    sealed class ScriptFileStream : Stream
    {
        /// <summary>
        /// Only the script is held, never the file handle; every call fetches the file afresh
        /// through _box.SelfIndex, so that index must point at the archive handle on the current
        /// stack before any stream operation. ZipLibrary.CheckBox sets this to the calling thread
        /// on every archive call, so a handle works from any coroutine, like an io file handle.
        /// </summary>
        internal IScript _script;
        private readonly ZipSupport.ArchiveBox _box;
        private readonly bool _canRead;
        private readonly bool _canWrite;

        /// <summary>
        /// canRead and canWrite come from the archive mode chosen in ZipLibrary.Open, so ZipArchive
        /// sees a write-only stream in Create mode and a read-write one in Update mode.
        /// </summary>
        public ScriptFileStream(IScript script, ZipSupport.ArchiveBox box,
            bool canRead, bool canWrite)
        {
            _script = script;
            _box = box;
            _canRead = canRead;
            _canWrite = canWrite;
        }

        public override bool CanRead => _canRead;
        public override bool CanWrite => _canWrite;
        /// <summary>
        /// Seeking is always reported as possible, because ZipArchive needs to seek in Read and
        /// Update modes to reach the central directory at the end of the file.
        /// </summary>
        public override bool CanSeek => true;

        /// <summary>Pushes the backing file onto the script stack; caller pops.</summary>
        private int PushFile()
        {
            // This relies on SelfIndex being an absolute index that is still valid; the archive
            // methods reset it to 1 on every call because the handle is argument 1 there.
            _script.GetUserValue(_box.SelfIndex, ZipSupport.FileSlot);
            return _script.Top(); // absolute index of the pushed file
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A zero-count read returns 0 without calling the file handle, so no script call is
            // made and nothing is pushed.
            if (count == 0) return 0;

            int fileIndex = PushFile();
            _script.PushInt(count);
            // On an error, PCallMethod leaves only the message on the stack, which is why a single
            // value is popped below.
            Exception err = _script.PCallMethod(fileIndex, "read", 1, out int returnCount);
            if (err != null)
            {
                string msg = _script.ToString(-1);
                _script.Pop(1);
                throw new IOException(msg);
            }

            // Reaching end of file may give no results or a nil first result; both count as 0
            // bytes, which tells the caller the stream has ended.
            if (returnCount == 0 || _script.IsNil(-returnCount))
            {
                // end-of-file
                if (returnCount > 0) _script.Pop(returnCount);
                return 0;
            }

            // The file returns a binary string with one character per byte, so each char is
            // narrowed straight to a byte. The length is capped at count in case the handle
            // returns more than was asked for.
            string s = _script.ToString(-returnCount);
            _script.Pop(returnCount);
            int copied = Math.Min(s.Length, count);
            for (int i = 0; i < copied; i++) buffer[offset + i] = (byte)s[i];
            return copied;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0) return;

            int fileIndex = PushFile();
            // The bytes go out as a binary string, one char per byte, which is the same encoding
            // that Read above narrows back to bytes.
            _script.PushString(ZipSupport.BytesToBinaryString(buffer, offset, count));
            Exception err = _script.PCallMethod(fileIndex, "write", 1, out int returnCount);
            if (err != null)
            {
                string msg = _script.ToString(-1);
                _script.Pop(1);
                throw new IOException(msg);
            }
            if (returnCount > 0) _script.Pop(returnCount);
        }

        /// <summary>
        /// Calls <c>handle:seek(whence, offset)</c> and returns the absolute
        /// position it reports. An error, no result or a <c>nil</c> first
        /// result raises an <see cref="IOException"/>.
        /// </summary>
        private long SeekCore(long offset, string whence)
        {
            int fileIndex = PushFile();
            _script.PushString(whence);
            _script.PushInt(offset);
            Exception err = _script.PCallMethod(fileIndex, "seek", 2, out int returnCount);
            // A nil first result is how a file handle reports failure without raising an error, so
            // it is treated as an error too. Its message is not used, and "seek" is thrown
            // instead.
            if (err != null || returnCount == 0 || _script.IsNil(-returnCount))
            {
                string msg = err != null ? _script.ToString(-1) : "seek";
                // An error leaves one message, while a failure without an error leaves returnCount
                // values (zero results means nothing was pushed, so nothing is popped).
                _script.Pop(err != null ? 1 : returnCount);
                throw new IOException(msg);
            }
            long position = _script.CheckInteger(-returnCount);
            _script.Pop(returnCount);
            return position;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Any origin other than Current or Begin maps to "end", matching the names the file
            // handle's seek accepts.
            string whence = origin switch
            {
                SeekOrigin.Current => "cur",
                SeekOrigin.Begin => "set",
                _ => "end",
            };
            return SeekCore(offset, whence);
        }

        public override long Length
        {
            get
            {
                // Remember the position, jump to the end, read where we
                // landed, and jump back.
                long here = SeekCore(0, "cur");
                long length = SeekCore(0, "end");
                SeekCore(here, "set");
                return length;
            }
        }

        public override long Position
        {
            get => SeekCore(0, "cur");
            set => SeekCore(value, "set");
        }

        public override void Flush()
        {
            int fileIndex = PushFile();
            Exception err = _script.PCallMethod(fileIndex, "flush", 0, out int returnCount);
            if (err != null)
            {
                string msg = _script.ToString(-1);
                _script.Pop(1);
                throw new IOException(msg);
            }
            if (returnCount > 0) _script.Pop(returnCount);
        }

        public override void SetLength(long value)
        {
            int fileIndex = PushFile();
            _script.PushInt(value);
            Exception err = _script.PCallMethod(fileIndex, "truncate", 1, out int returnCount);
            // When truncate returns nil followed by a message, the message is used; a single nil
            // or no result gives the fixed text "truncate".
            if (err != null || returnCount == 0 || _script.IsNil(-returnCount))
            {
                string msg = err != null ? _script.ToString(-1)
                    : returnCount > 1 ? _script.ToString(-returnCount + 1)
                    : "truncate";
                _script.Pop(err != null ? 1 : returnCount);
                throw new IOException(msg);
            }
            _script.Pop(returnCount);
        }
    }
}
