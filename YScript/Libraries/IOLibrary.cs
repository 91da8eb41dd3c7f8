/*
 * Defines the io module. It covers file handles wrapped as userdata boxes that share one
 * metatable, the default input and output selections, and encoding lookup. It also provides the
 * open, popen, tmpfile, encodings, close, read, write and flush functions. OpenModule registers
 * the metatable first, then wraps the host's standard streams and stores stdin and stdout as the
 * defaults, so later calls find a handle in the registry state. Handles reach scripts through
 * PushHandle and come back through CheckBox or CheckOpenHandle. Closing goes through DoClose and
 * CloseBox, which dispose a handle at most once whether the script, __close or __gc asks for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using YScript.Hosting;
using YScript.IO;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    /// <summary>
    /// Implements the file I/O, process pipe, directory manipulation, and hashing libraries.
    /// </summary>
    [Module("io", IsGlobal = true)]
    public partial class IOLibrary : BaseScriptModule
    {
        /// <summary>
        /// Registry metatable name used to identify file handle userdata.
        /// </summary>
        internal const string FileHandleMetaName = "FILE*";

        private const string StateRegistryKey = "YScript.IO.State";
        private const string BinaryEncodingName = "binary";

        /// <summary>
        /// Userdata payload for a file handle. Closed is set once the handle is disposed, so later
        /// calls see a closed box instead of using a disposed object.
        /// </summary>
        private sealed class FileBox
        {
            public IFileHandle Handle;
            public bool Closed;
        }

        /// <summary>
        /// The ASCII-compatible charset used to preserve every byte when reading or writing file handles.
        /// </summary>
        internal static readonly Encoding BinaryEncoding = Encoding.GetEncoding(28591);

        /// <summary>
        /// Registers the code-page encoding provider so that code-page encodings beyond the
        /// built-in set can be looked up; an InvalidOperationException from registering is
        /// swallowed.
        /// </summary>
        static IOLibrary()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <inheritdoc />
        public override void OpenModule(IScript script)
        {
            // The module table is expected on top after this: each handle below is pushed above it
            // and stored with SetField(-2, ...).
            base.OpenModule(script);

            // Must run before PushHandle, which attaches this metatable to every new box.
            RegisterFileMetatable(script);

            // Create the standard file handles (entry -> pushed handle).
            PushHandle(script, script.Host.StandardInput);
            // Each standard stream gets its own box, stored in the module table as stdin, stdout
            // and stderr.
            script.SetField(-2, "stdin");

            PushHandle(script, script.Host.StandardOutput);
            script.SetField(-2, "stdout");

            PushHandle(script, script.Host.StandardError);
            script.SetField(-2, "stderr");

            // Initialize the default input/output handle selections.
            script.GetField(-1, "stdin");
            // The stdin handle read back from the module table becomes the default input, and
            // popping it leaves the module table on top again.
            SetDefaultHandle(script, "input", -1);
            script.Pop(1);

            // Likewise, stdout becomes the default output; stderr is never stored as a default
            // here.
            script.GetField(-1, "stdout");
            SetDefaultHandle(script, "output", -1);
            script.Pop(1);
        }

        #region File handle support

        private void RegisterFileMetatable(IScript script)
        {
            // The metatable is filled in only when first created, but it is pushed either way, so
            // the Pop at the end always applies.
            if (script.NewMetatable(FileHandleMetaName))
            {
                var methods = new Dictionary<string, ExternalFunction>();
                // Collects the [Function] methods of FileMethods into the name-to-function map
                // that becomes the __index table, so f:read resolves there.
                ModuleHelpers.ExtractFunctions(methods, new FileMethods());
                script.PushNewTable();
                script.SetFunctions(methods, 0);
                script.SetField(-2, "__index");
                // __close and __gc both go through DoClose, which only pushes true for a box that
                // is already closed.
                script.PushFunction(CloseHandleMeta);
                script.SetField(-2, "__close");
                script.PushFunction(CloseHandleMeta);
                script.SetField(-2, "__gc");
                script.PushFunction(ToStringHandle);
                script.SetField(-2, "__tostring");
            }

            script.Pop(1);
        }

        private static void PushHandle(IScript script, IFileHandle handle)
        {
            // Every call creates a new box, so two pushes of the same handle give separate boxes
            // with separate Closed flags.
            script.PushUserData(new FileBox { Handle = handle }, 0);
            script.SetMetatable(FileHandleMetaName);
        }

        private static FileBox CheckBox(IScript script, int arg)
        {
            return (FileBox)script.CheckUserData(arg, FileHandleMetaName);
        }

        private static IFileHandle CheckOpenHandle(IScript script, int arg)
        {
            var box = CheckBox(script, arg);
            if (box.Closed)
            {
                // A closed handle is reported as an argument error at position arg.
                script.ArgError(arg, SR.Err_FileHandleClosed);
            }

            return box.Handle;
        }

        /// <summary>
        /// Closes the box and pushes the close result. Process pipes give three values: nil,
        /// "signal" and the code if the process was killed; otherwise, for example, exit code 2
        /// gives false, "exit", 2. Every other handle type, and any box already closed, gives true.
        /// </summary>
        private static int DoClose(IScript script, FileBox box)
        {
            if (!box.Closed)
            {
                // Only process pipes report an exit status.
                var pipe = box.Handle as ProcessPipeFileHandle;
                if (pipe != null)
                {
                    // The pipe is disposed first, and only then are its Killed flag and ExitCode
                    // read.
                    CloseBox(box);
                    if (pipe.Killed)
                    {
                        script.PushNil();
                        script.PushString("signal");
                        script.PushInt(pipe.ExitCode);
                        return 3;
                    }

                    script.PushBool(pipe.ExitCode == 0);
                    script.PushString("exit");
                    script.PushInt(pipe.ExitCode);
                    return 3;
                }
            }

            CloseBox(box);
            script.PushBool(true);
            return 1;
        }

        /// <summary>
        /// Only the first call disposes the handle; the Closed flag turns every later call into a
        /// no-op.
        /// </summary>
        private static void CloseBox(FileBox box)
        {
            if (!box.Closed)
            {
                box.Handle.Dispose();
                box.Closed = true;
            }
        }

        private static int CloseHandleMeta(IScript script)
        {
            return DoClose(script, CheckBox(script, 1));
        }

        private static int ToStringHandle(IScript script)
        {
            var box = CheckBox(script, 1);
            if (box.Closed)
            {
                script.PushString("file (closed)");
            }
            else
            {
                // An open handle shows its file name, for example "file (data.txt)".
                script.PushStringFormat("file ({0})", box.Handle.FileName);
            }

            return 1;
        }

        #endregion

        #region Default input/output handles

        private static void PushDefaultHandle(IScript script, string which)
        {
            // Fetches the state table stored under StateRegistryKey, then removes it so that only
            // the requested handle is left on top.
            script.GetSubTable(script.RegistryIndex, StateRegistryKey);
            script.GetField(-1, which);
            script.Remove(-2);
        }

        private static void SetDefaultHandle(IScript script, string which, int index)
        {
            // Converted to an absolute index first because pushing the state table shifts relative
            // ones; -1 would otherwise refer to the table itself.
            index = script.AbsIndex(index);
            script.GetSubTable(script.RegistryIndex, StateRegistryKey);
            script.PushStack(index);
            script.SetField(-2, which);
            script.Pop(1);
        }

        private static FileBox GetDefaultBox(IScript script, string which)
        {
            PushDefaultHandle(script, which);
            // The default slot must hold a file box, and any other value raises a userdata type
            // error.
            var box = (FileBox)script.CheckUserData(-1, FileHandleMetaName);
            script.Pop(1);
            return box;
        }

        private static IFileHandle GetDefaultHandle(IScript script, string which)
        {
            var box = GetDefaultBox(script, which);
            if (box.Closed)
            {
                // A closed default handle raises a general error rather than an argument error.
                script.Error(SR.Err_FileHandleClosed);
            }

            return box.Handle;
        }

        #endregion

        #region Encoding resolution

        /// <summary>
        /// None or nil means no explicit encoding, and the null returned here is passed to the host
        /// unchanged.
        /// </summary>
        private static Encoding ResolveEncoding(IScript script, int arg)
        {
            if (script.IsNoneOrNil(arg))
            {
                return null;
            }

            return ResolveRequiredEncoding(script, arg);
        }

        internal static Encoding ResolveRequiredEncoding(IScript script, int arg)
        {
            try
            {
                // A number is taken as a code page and a string as an encoding name, with "binary"
                // in any letter case mapping to BinaryEncoding.
                if (script.IsNumber(arg))
                {
                    return script.Host.GetEncodingByCodePage((int)script.CheckInteger(arg));
                }

                string name = script.CheckString(arg);
                if (string.Equals(name, BinaryEncodingName, StringComparison.OrdinalIgnoreCase))
                {
                    return BinaryEncoding;
                }

                return script.Host.GetEncodingByName(name);
            }
            catch (Exception e)
            when (e is ArgumentException || e is NotSupportedException)
            {
                // An unknown code page or name, raised as ArgumentException or
                // NotSupportedException, becomes an argument error quoting the given value.
                script.ArgError(arg, string.Format(SR.Err_InvalidEncoding, script.ToString(arg)));
                return null;
            }
        }

        #endregion

        #region Open and close

        /// <summary>
        /// Parses an open mode string ("r", "w", "a", "r+", "w+", "a+", optionally followed by "b").
        /// </summary>
        private static (FileAccessMode, FileMode) ParseOpenMode(IScript script, int arg, string modeStr)
        {
            // Only a trailing 'b' selects binary mode; for example, "r+b" leaves base "r+", which
            // gives read and write access.
            bool binary = modeStr.EndsWith("b", StringComparison.Ordinal);
            string baseMode = binary ? modeStr.Substring(0, modeStr.Length - 1) : modeStr;
            FileAccessMode access;
            switch (baseMode)
            {
                case "r":
                    access = FileAccessMode.Read;
                    break;
                case "w":
                    access = FileAccessMode.Write;
                    break;
                case "a":
                    access = FileAccessMode.Append;
                    break;
                case "r+":
                    access = FileAccessMode.Read | FileAccessMode.Write;
                    break;
                case "w+":
                    // w+ adds Truncate to read-write access, which r+ does not.
                    access = FileAccessMode.Read | FileAccessMode.Write | FileAccessMode.Truncate;
                    break;
                case "a+":
                    access = FileAccessMode.Read | FileAccessMode.Append;
                    break;
                default:
                    // An unknown mode raises an argument error, and the Read assignment satisfies
                    // definite assignment because the compiler cannot know ArgError does not
                    // return.
                    script.ArgError(arg, string.Format(SR.Err_InvalidOption, modeStr));
                    access = FileAccessMode.Read;
                    break;
            }

            return (access, binary ? FileMode.Binary : FileMode.Text);
        }

        /// <summary>
        /// io.open(filename [, mode [, encoding]]).
        /// </summary>
        [Function("open")]
        public int Open(IScript script)
        {
            string filename = script.CheckString(1);
            // The mode defaults to "r", which means read-only text.
            string modeStr = script.OptionalString(2, "r");
            var (access, mode) = ParseOpenMode(script, 2, modeStr);
            // Binary mode always uses BinaryEncoding and ignores argument 3.
            Encoding encoding = mode == FileMode.Binary ? BinaryEncoding : ResolveEncoding(script, 3);
            try
            {
                IFileHandle handle = script.Host.OpenFile(filename, access, mode, encoding, false);
                PushHandle(script, handle);
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_FileOpenActionName, filename, e);
            }
        }

        /// <summary>
        /// io.popen(prog [, mode [, encoding]]).
        /// </summary>
        [Function("popen")]
        public int Popen(IScript script)
        {
            string command = script.CheckString(1);

            // The mode defaults to "r", and the index of the chosen name selects read for 0 and
            // write otherwise.
            int option = script.CheckOption(2, "r", "r", "w");
            FileAccessMode access = option == 0 ? FileAccessMode.Read : FileAccessMode.Write;
            // Arguments are checked before the shell test, so a bad mode or encoding raises an
            // error even where no command shell exists.
            Encoding encoding = ResolveEncoding(script, 3);

            // Without a command shell, the failure is returned as nil and a message instead of
            // being raised.
            if (!script.Host.HasCommandShell)
            {
                script.PushNil();
                script.PushString(SR.Err_CommandExecutionNotSupported);
                return 2;
            }

            try
            {
                IFileHandle handle = script.Host.OpenProcessPipe(command, access, encoding);
                PushHandle(script, handle);
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_FileOpenActionName, command, e);
            }
        }

        /// <summary>
        /// io.tmpfile().
        /// </summary>
        [Function("tmpfile")]
        public int TmpFile(IScript script)
        {
            // The temporary name is taken from the host before opening, so an open failure reports
            // that name.
            string filename = script.Host.GetTempFileName();
            try
            {
                IFileHandle handle = script.Host.OpenFile(filename, FileAccessMode.Read | FileAccessMode.Write,
                    FileMode.Binary, BinaryEncoding, true);
                PushHandle(script, handle);
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_FileOpenActionName, filename, e);
            }
        }

        /// <summary>
        /// io.encodings().
        /// </summary>
        [Function("encodings")]
        public int Encodings(IScript script)
        {
            // The binary encoding is appended to the host's list, and the combined list is sorted
            // by code page before it becomes a 1-based array of tables.
            IEnumerable<HostEncodingInfo> encodings = script.Host.AvailableEncodings
                .Append(new HostEncodingInfo(BinaryEncoding.CodePage, BinaryEncodingName,
                    "Binary (raw bytes, ISO-8859-1)"))
                .OrderBy(e => e.CodePage);

            script.PushNewTable();
            int listIndex = 0;
            foreach (var enc in encodings)
            {
                script.PushNewTable();
                script.PushInt(enc.CodePage).SetField(-2, "codepage");
                script.PushString(enc.Name).SetField(-2, "name");
                script.PushString(enc.DisplayName).SetField(-2, "displayname");
                script.RawSetI(-2, ++listIndex);
            }

            return 1;
        }

        [Function("close")]
        public int Close(IScript script)
        {
            // With no argument, the default output is closed; the box is fetched without the open
            // check, so closing one that is already closed just returns true.
            FileBox box = script.IsNoneOrNil(1) ? GetDefaultBox(script, "output") : CheckBox(script, 1);
            return DoClose(script, box);
        }

        #endregion

        #region Read and write

        /// <summary>
        /// io.read([format [, format ...]]) reading the default input handle.
        /// </summary>
        [Function("read")]
        public int Read(IScript script)
        {
            IFileHandle handle = GetDefaultHandle(script, "input");
            // io.read formats start at argument 1 because there is no handle argument.
            return DoRead(script, handle, 1);
        }

        /// <summary>
        /// io.write(value [, value ...]) writing to the default output handle.
        /// </summary>
        [Function("write")]
        public int Write(IScript script)
        {
            IFileHandle handle = GetDefaultHandle(script, "output");
            WriteArgs(script, handle, 1);
            // Returns the default output handle, as f:write returns its own handle.
            PushDefaultHandle(script, "output");
            return 1;
        }

        [Function("flush")]
        public int Flush(IScript script)
        {
            // Raises an error if the default output is closed; otherwise it flushes that handle
            // and returns it.
            IFileHandle handle = GetDefaultHandle(script, "output");
            handle.Flush();
            PushDefaultHandle(script, "output");
            return 1;
        }

        #endregion
    }
}
