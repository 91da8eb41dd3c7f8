/*
 * Implements the methods scripts call on file handles. Each is a static function that takes the
 * handle as argument 1 and reads any further arguments from position 2. Most of them first pass
 * through CheckOpenHandle, so a closed handle is rejected before any I/O. They then delegate to
 * helpers shared with the io table functions: DoRead and WriteArgs for data, DoClose for closing,
 * and BuildLinesIterator for iteration. Seek and truncate report a failure as nil plus a message
 * instead of raising it, while write, flush and setvbuf return the handle itself so calls can be
 * chained.
 */
using System;
using System.IO;
using YScript.IO;
using YScript.Modules;

namespace YScript.Libraries
{
    public partial class IOLibrary
    {
        /// <summary>
        /// Methods available on file handle objects (<c>f:method()</c>).
        /// </summary>
        private sealed class FileMethods
        {
            /// <summary>
            /// f:read([format [, format ...]]).
            /// </summary>
            [Function("read")]
            public static int Read(IScript script)
            {
                IFileHandle handle = CheckOpenHandle(script, 1);
                // Formats start at argument 2 because argument 1 is the handle; with no formats,
                // DoRead reads one line.
                return DoRead(script, handle, 2);
            }

            /// <summary>
            /// f:write(value [, value ...]).
            /// </summary>
            [Function("write")]
            public static int Write(IScript script)
            {
                IFileHandle handle = CheckOpenHandle(script, 1);
                WriteArgs(script, handle, 2);
                // Returns the handle at argument 1, so f:write(a):write(b) works.
                script.PushStack(1);
                return 1;
            }

            /// <summary>
            /// f:seek([whence [, offset]]).
            /// </summary>
            [Function("seek")]
            public static int Seek(IScript script)
            {
                IFileHandle handle = CheckOpenHandle(script, 1);
                // The index returned for the chosen name picks the origin below: 0 is the start, 1
                // is the current position and any other value is the end.
                int option = script.CheckOption(2, "cur", "set", "cur", "end");
                // The offset defaults to 0, so f:seek() with no arguments leaves the position
                // unchanged and just reports it.
                long offset = script.OptionalInteger(3, 0);

                SeekOrigin origin = option == 0 ? SeekOrigin.Begin
                    : option == 1 ? SeekOrigin.Current
                    : SeekOrigin.End;
                try
                {
                    // The position returned by the handle becomes the single result; no other
                    // value is pushed on success.
                    long position = handle.Seek(offset, origin);
                    script.PushInt(position);
                    return 1;
                }
                catch (Exception e)
                {
                    script.PushNil();
                    // A FileError keeps its own message, while any other exception is unwrapped to
                    // its innermost cause.
                    script.PushString(e is FileError ferror ? ferror.Message : e.GetBaseException().Message);
                    return 2;
                }
            }

            /// <summary>
            /// f:truncate([size]).
            /// </summary>
            [Function("truncate")]
            public static int Truncate(IScript script)
            {
                IFileHandle handle = CheckOpenHandle(script, 1);
                // The size defaults to the current position, so f:truncate() cuts the file where
                // the last read, write or seek left it.
                long size = script.OptionalInteger(2, handle.Position);
                try
                {
                    handle.SetLength(size);
                    script.PushBool(true);
                    return 1;
                }
                catch (Exception e)
                {
                    script.PushNil();
                    script.PushString(e is FileError ferror ? ferror.Message : e.GetBaseException().Message);
                    return 2;
                }
            }

            /// <summary>
            /// f:close().
            /// </summary>
            [Function("close")]
            public static int Close(IScript script)
            {
                // Uses CheckBox rather than CheckOpenHandle, so closing an already closed handle
                // is accepted and DoClose just reports true without disposing it again.
                return DoClose(script, CheckBox(script, 1));
            }

            /// <summary>
            /// f:flush().
            /// </summary>
            [Function("flush")]
            public static int Flush(IScript script)
            {
                IFileHandle handle = CheckOpenHandle(script, 1);
                handle.Flush();
                script.PushStack(1);
                return 1;
            }

            /// <summary>
            /// f:lines([format [, format ...]]).
            /// </summary>
            [Function("lines")]
            public static int Lines(IScript script)
            {
                CheckOpenHandle(script, 1);
                // Top is taken before the handle copy is pushed, so the count BuildLinesIterator
                // derives covers only the caller's format arguments from 2 onward.
                int originalTop = script.Top();
                // BuildLinesIterator expects the handle on top of the stack, where it becomes
                // up-value 1; closeOnEnd is false, so the iterator never disposes this handle.
                script.PushStack(1);
                return BuildLinesIterator(script, originalTop, 2, false);
            }

            /// <summary>
            /// f:setvbuf(mode [, size]). Buffering is a no-op.
            /// </summary>
            [Function("setvbuf")]
            public static int SetVBuf(IScript script)
            {
                // Only checks that the handle is open; the mode and size arguments are never read.
                CheckOpenHandle(script, 1);
                script.PushStack(1);
                return 1;
            }
        }
    }
}
