/*
 * Builds the iterator behind io.lines and f:lines, plus io.input, io.output and io.type, which
 * manage and inspect the default handles. BuildLinesIterator packs a handle, a table of read
 * formats and a close flag into the three up-values of a closure over LinesIterator. Each call of
 * that closure then reads through DoRead or PushReadResult, the same helpers a read call uses, so
 * it consumes the same text. Default handles live in a registry table that PushDefaultHandle and
 * SetDefaultHandle access. As a result, io.lines without a file name iterates whatever io.input
 * last selected.
 */
using System;
using YScript.IO;
using YScript.Modules;

namespace YScript.Libraries
{
    public partial class IOLibrary
    {
        /// <summary>
        /// Iterator body shared by io.lines and f:lines. Its up-value 1 holds the file handle,
        /// up-value 2 the read formats, and up-value 3 the automatic-close option.
        /// </summary>
        private static int LinesIterator(IScript script)
        {
            script.PushStack(script.UpValIndex(1));
            // The handle up-value is checked against the file metatable, and the copy is popped at
            // once because only the box is needed.
            var box = (FileBox)script.CheckUserData(-1, FileHandleMetaName);
            script.Pop(1);

            if (box.Closed)
            {
                // A handle that is already closed, whether by an earlier end of iteration or
                // explicitly, yields nil instead of raising an error.
                script.PushNil();
                return 1;
            }

            IFileHandle handle = box.Handle;

            script.PushStack(script.UpValIndex(2));
            bool isTable = script.Type(-1) == ScriptValueType.Table;
            // The absolute index keeps the format table addressable while results are pushed above
            // it.
            int tableIndex = isTable ? script.AbsIndex(-1) : 0;
            int formatCount = isTable ? script.RawLen(tableIndex) : 0;

            int pushed;
            if (formatCount == 0)
            {
                // No formats means one line without its end-of-line, the same default f:read uses.
                pushed = PushReadResult(script, handle, "l");
            }
            else
            {
                pushed = 0;
                for (int i = 1; i <= formatCount; i++)
                {
                    // Each format is read as f:read reads it, then removed from under its result.
                    script.RawGetI(tableIndex, i);
                    // DoRead is given the current top as its first format position, so it sees
                    // exactly the one format just pushed.
                    pushed += DoRead(script, handle, script.Top());
                    script.Remove(-2);
                }
            }

            if (isTable)
            {
                // Removing the format table by its absolute index leaves only the read results at
                // the top of the stack.
                script.Remove(tableIndex);
            }
            else
            {
                script.Pop(1);
            }

            // Close the file when the iterator ends.
            if (script.ToBoolean(script.UpValIndex(3)) && pushed >= 1 &&
                script.Type(-pushed) == ScriptValueType.Nil && !box.Closed)
            {
                // Runs only when the close flag is set, at least one result was pushed and the
                // first result (at -pushed) is nil. Disposing here makes every later call return
                // nil through the Closed check above.
                CloseBox(box);
            }

            return pushed;
        }

        /// <summary>
        /// Pushes a line iterator over a file handle (which must already be on the stack).
        /// </summary>
        private static int BuildLinesIterator(IScript script, int originalTop, int firstFormatArg, bool closeOnEnd)
        {
            // Arguments from firstFormatArg through originalTop are formats; for example,
            // io.lines("f", "n", "l") has top 3 and first 2, giving 2. Max turns a first position
            // beyond the top into 0.
            int formatCount = Math.Max(0, originalTop - firstFormatArg + 1);

            // Formats are copied into a table because the iterator runs after this call's
            // arguments are gone from the stack.
            script.PushNewTable();
            for (int i = 0; i < formatCount; i++)
            {
                script.PushStack(firstFormatArg + i);
                script.RawSetI(-2, i + 1);
            }

            script.PushBool(closeOnEnd);
            // Captures the top three stack values in order as up-values 1 to 3: the handle pushed
            // by the caller, the format table and the close flag.
            script.PushClosure(LinesIterator, 3);
            return 1;
        }

        /// <summary>
        /// io.lines([filename [, format [, format ...]]]) iterating the default input handle.
        /// </summary>
        [Function("lines")]
        public int Lines(IScript script)
        {
            // Taken before the opened or default handle is pushed, so that handle is not counted
            // as a format.
            int originalTop = script.Top();

            bool closeOnEnd;
            int firstFormatArg;
            if (script.IsString(1))
            {
                string filename = script.CheckString(1);
                try
                {
                    // The file is opened for reading in text mode with no explicit encoding; any
                    // formats follow the name from argument 2.
                    IFileHandle handle = script.Host.OpenFile(filename, FileAccessMode.Read, FileMode.Text, null,
                        false);
                    PushHandle(script, handle);
                }
                catch (Exception e)
                {
                    string message = e is FileError ferror ? ferror.Message : e.GetBaseException().Message;
                    // Unlike io.open, a failure here raises a script error instead of returning
                    // nil and a message.
                    return script.Error(Locales.SR.Err_FileErrorMessageFormat, Locales.SR.Err_FileOpenActionName,
                        filename, message.TrimEnd('.'));
                }

                closeOnEnd = true;
                firstFormatArg = 2;
            }
            else
            {
                // Without a file name, the current default input is iterated and left open at the
                // end; arguments from 2 on are still taken as formats.
                PushDefaultHandle(script, "input");
                closeOnEnd = false;
                firstFormatArg = 2;
            }

            return BuildLinesIterator(script, originalTop, firstFormatArg, closeOnEnd);
        }

        /// <summary>
        /// io.input([file]).
        /// </summary>
        [Function("input")]
        public int Input(IScript script)
        {
            return InputOutput(script, "input", FileAccessMode.Read);
        }

        /// <summary>
        /// io.output([file]).
        /// </summary>
        [Function("output")]
        public int Output(IScript script)
        {
            return InputOutput(script, "output", FileAccessMode.Write);
        }


        private static int InputOutput(IScript script, string which, FileAccessMode accessForFilename)
        {
            if (script.IsNoneOrNil(1))
            {
                // Called without an argument: return the current default handle.
                PushDefaultHandle(script, which);
                return 1;
            }

            if (script.IsString(1))
            {
                string filename = script.CheckString(1);
                try
                {
                    // io.input opens the named file for reading and io.output opens it for
                    // writing, both in text mode.
                    IFileHandle handle = script.Host.OpenFile(filename, accessForFilename, FileMode.Text, null,
                        false);
                    PushHandle(script, handle);
                }
                catch (Exception e)
                {
                    string message = e is FileError ferror ? ferror.Message : e.GetBaseException().Message;
                    return script.Error(Locales.SR.Err_FileErrorMessageFormat, Locales.SR.Err_FileOpenActionName,
                        filename, message.TrimEnd('.'));
                }
            }
            else
            {
                // A handle argument must be open, and it is copied to the top so that it is both
                // stored as the default and returned.
                CheckOpenHandle(script, 1);
                script.PushStack(1);
            }

            // The new default stays on top of the stack and becomes the single result.
            SetDefaultHandle(script, which, -1);
            return 1;
        }

        [Function("type")]
        public int Type(IScript script)
        {
            // Any value that is not a file handle leaves box null, which gives a nil result
            // instead of an error.
            var box = script.TestUserData(1, FileHandleMetaName) as FileBox;
            if (box == null)
            {
                script.PushNil();
            }
            else
            {
                script.PushString(box.Closed ? "closed file" : "file");
            }

            return 1;
        }

    }
}
