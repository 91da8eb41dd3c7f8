using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace YScript.Modules.Zip
{
    /// <summary>
    /// ZipLibrary module that wraps standard <see cref="System.IO.Compression.ZipArchive"/>
    /// functionality for R/W operations on zip archives.
    /// </summary>
    [Module("zip", IsGlobal = true)]
    public class ZipLibrary : BaseScriptModule
    {
        private const int CopyBufferSize = 8192;
        private const string ArchiveMetatableName = "YScript.Zip.Archive";

        /// <inheritdoc />
        public override void OpenModule(IScript script)
        {
            // Check dependency
            ZipSupport.RequireIO(script);

            // The io library must be present before the base registration, because every archive
            // operation opens, reads and closes files through io.
            base.OpenModule(script);
            RegisterArchiveMetatable(script);
        }

        /// <summary>
        /// Creates the shared metatable for archive handles. Its
        /// <c>__index</c> table carries the per-archive methods, and the
        /// same <c>__close</c>/<c>__gc</c>/<c>__tostring</c> functions serve
        /// every handle.
        /// </summary>
        private static void RegisterArchiveMetatable(IScript script)
        {
            // NewMetatable returns false if the name is already registered, so opening the module
            // a second time reuses the existing metatable. Either way the metatable is left on the
            // stack, and the Pop(1) below removes it.
            if (script.NewMetatable(ArchiveMetatableName))
            {
                var methods = new Dictionary<string, ExternalFunction>();
                ModuleHelpers.ExtractFunctions(methods, new ArchiveMethods());
                script.PushNewTable(); // metatable
                script.SetFunctions(methods, 0);
                // Methods reach handles through __index, so a handle is userdata and cannot be
                // given fields of its own.
                script.SetField(-2, "__index");

                script.PushFunction(CloseArchiveMeta);
                script.SetField(-2, "__close");
                // __gc uses the same function as __close. DoClose checks Closed, so a handle that
                // was already closed is not disposed a second time when it is collected.
                script.PushFunction(CloseArchiveMeta);
                script.SetField(-2, "__gc");
                script.PushFunction(ToStringArchive);
                script.SetField(-2, "__tostring");
            }

            script.Pop(1);
        }

        private static ZipSupport.ArchiveBox CheckBox(IScript script, int arg)
        {
            var box = (ZipSupport.ArchiveBox)script.CheckUserData(arg, ArchiveMetatableName);
            box.Stream._script = script; // the calling thread's stack, as SelfIndex is set there
            return box;
        }

        private static ZipSupport.ArchiveBox CheckOpenBox(IScript script, int arg)
        {
            var box = CheckBox(script, arg);
            // Only close skips this check; every other method refuses a handle that has been
            // closed.
            if (box.Closed) script.ArgError(arg, YScript.Modules.Zip.Locales.SR.Err_ArchiveHandleClosed);
            return box;
        }

        /// <summary>
        /// Pushes the handle's backing file (from uservalue 1) and closes it
        /// via its own <c>close</c> method.
        /// </summary>
        private static void CloseBackingFile(IScript script, ZipSupport.ArchiveBox box)
        {
            script.GetUserValue(box.SelfIndex, ZipSupport.FileSlot);
            ZipSupport.IOCloseTop(script);
        }

        /// <summary>
        /// Closes the archive (finalising the central directory) and then the
        /// backing file, once. Pushes <c>true</c> as this call's result; the
        /// common tail of the explicit <c>close</c> method and of
        /// <c>__close</c>/<c>__gc</c>.
        /// </summary>
        private static int DoClose(IScript script, ZipSupport.ArchiveBox box)
        {
            if (!box.Closed)
            {
                // The archive must be disposed before the file is closed. In Create and Update
                // modes, Dispose writes the central directory through the stream, and that stream
                // still needs the file to be open.
                box.Archive.Dispose();
                CloseBackingFile(script, box);
                // Closed is only set after both steps succeed. If Dispose throws, the handle stays
                // open, and a later close or __gc will try again.
                box.Closed = true;
            }
            script.PushBool(true);
            return 1;
        }

        private static int CloseArchiveMeta(IScript script)
        {
            // __close/__gc receive the handle itself as argument 1
            var box = CheckBox(script, 1);
            // The handle is argument 1 in this call, so SelfIndex is pointed there before DoClose
            // looks up the backing file.
            box.SelfIndex = 1;
            return DoClose(script, box);
        }

        private static int ToStringArchive(IScript script)
        {
            var box = CheckBox(script, 1);
            script.PushString(box.Closed ? "archive (closed)" : "archive");
            return 1;
        }

        /// <summary>
        /// Opens the backing file through <c>io.open</c> in
        /// <paramref name="ioMode"/>, wraps it in a metatable-tagged archive
        /// handle that keeps the file in its uservalue 1, and constructs a
        /// <see cref="ZipArchive"/> over it in <paramref name="archiveMode"/>.
        /// On success the handle is left on the stack at
        /// <paramref name="archiveIndex"/>.
        ///
        /// <para>On failure, returns <c>null</c>, sets
        /// <paramref name="archiveIndex"/> to <c>0</c> and
        /// <paramref name="error"/> to the message, and sets
        /// <paramref name="duringConstruction"/> to <c>true</c> iff the
        /// backing file opened but the archive could not be constructed; in
        /// that case the backing file is closed and the handle popped.
        /// </para></summary>
        private static ZipSupport.ArchiveBox OpenArchiveCore(
            IScript script,
            string path,
            ZipArchiveMode archiveMode,
            string ioMode,
            bool canRead,
            bool canWrite,
            out int archiveIndex,
            out string? error,
            out bool duringConstruction)
        {
            duringConstruction = false;

            if (!ZipSupport.TryIOOpen(script, path, ioMode, out error))
            {
                archiveIndex = 0;
                return null!;
            }

            int fileIndex = script.Top();
            var box = new ZipSupport.ArchiveBox();
            // The userdata is created with one uservalue slot, which holds the backing file so the
            // file stays alive as long as the handle does.
            script.PushUserData(box, 1);
            script.SetMetatable(ArchiveMetatableName);
            int boxIndex = script.Top();
            //Store the file handle into the uservalue of the archive
            script.PushStack(fileIndex);
            script.SetUserValue(boxIndex, ZipSupport.FileSlot);
            // Removing the file below the handle moves the handle down one slot, so its index is
            // read again from Top on the next line.
            script.Remove(fileIndex);
            //Store the archive index
            boxIndex = script.Top();
            box.SelfIndex = boxIndex;
            box.Stream = new ScriptFileStream(script, box, canRead, canWrite);

            try
            {
                // leaveOpen keeps ZipArchive from disposing the stream, because the backing file
                // is closed separately in CloseBackingFile after the archive is disposed.
                box.Archive = new ZipArchive(box.Stream, archiveMode, leaveOpen: true);

                if (archiveMode != ZipArchiveMode.Create)
                {
                    // Entries are indexed by FullName so lookups are exact. If two entries share a
                    // name, the later one overwrites the earlier one here.
                    foreach (var e in box.Archive.Entries)
                        box.Entries[e.FullName] = e;
                }
            }
            catch (Exception ex)
            {
                duringConstruction = true;
                error = ex.Message;
                // Mark closed so no later close touches the archive or file again
                box.Closed = true;
                try { CloseBackingFile(script, box); } catch { }
                script.Pop(1); // archive handle
                archiveIndex = 0;
                return null!;
            }

            archiveIndex = boxIndex;
            return box;
        }


        /// <summary>
        /// Opens an archive and returns an archive handle on success, or
        /// <c>nil</c> and an error message on failure. Release the handle
        /// with <c>:close()</c> (also via <c>__close</c>/<c>__gc</c>).
        ///
        /// <para><b><paramref name="script"/> argument 2 (mode).</b>
        /// <c>"r"</c> opens with <c>Read</c> access; the backing file must
        /// exist. <c>"w"</c> opens with <c>Create</c> access, truncating any
        /// existing backing file. <c>"a"</c> opens an existing backing file
        /// <c>r+b</c> with <c>Update</c> access; an absent one is created with
        /// <c>Create</c> access. Any other value raises an argument error.
        /// The default is <c>"r"</c>. The backing file is closed when the
        /// archive is closed.
        /// </para></summary>
        [Function("open")]
        public int Open(IScript script)
        {
            string path = script.CheckString(1);
            string mode = script.OptionalString(2, "r");

            string ioMode;
            ZipArchiveMode archiveMode;
            bool canRead, canWrite;

            if (mode == "r")
            {
                if (!ZipSupport.IOFileExists(script, path))
                {
                    script.PushNil();
                    script.PushStringFormat(YScript.Modules.Zip.Locales.SR.Err_ArchiveNotFound, path);
                    return 2;
                }
                // A file that is missing in "r" mode is reported as nil plus a message before any
                // attempt to open it.
                ioMode = "rb"; archiveMode = ZipArchiveMode.Read; canRead = true; canWrite = false;
            }
            else if (mode == "w")
            {
                ioMode = "wb"; archiveMode = ZipArchiveMode.Create; canRead = false; canWrite = true;
            }
            else if (mode == "a")
            {
                if (ZipSupport.IOFileExists(script, path))
                { ioMode = "r+b"; archiveMode = ZipArchiveMode.Update; canRead = true; canWrite = true; }
                else
                { ioMode = "wb"; archiveMode = ZipArchiveMode.Create; canRead = false; canWrite = true; }
            }
            else
            {
                // ArgError raises a script error; the return after it only satisfies the compiler.
                script.ArgError(2, string.Format(YScript.Modules.Zip.Locales.SR.Err_InvalidMode, mode));
                return 0;
            }

            var box = OpenArchiveCore(script, path, archiveMode, ioMode, canRead, canWrite,
                out _, out string error, out bool duringConstruction);
            if (box == null)
            {
                script.PushNil();
                // duringConstruction tells apart "the file could not be opened" from "the file
                // opened but is not a valid zip", and each gets its own message.
                if (duringConstruction)
                    script.PushStringFormat(YScript.Modules.Zip.Locales.SR.Err_InvalidArchiveContent, path, error);
                else
                    script.PushStringFormat(YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, path, error);
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Reports <c>"archive"</c> for a live archive handle,
        /// <c>"closed archive"</c> once closed, and <c>nil</c> for any other
        /// value.
        /// </summary>
        [Function("type")]
        public int Type(IScript script)
        {
            var box = script.TestUserData(1, ArchiveMetatableName) as ZipSupport.ArchiveBox;
            if (box == null)
                script.PushNil();
            else
                script.PushString(box.Closed ? "closed archive" : "archive");
            return 1;
        }

        /// <summary>
        /// Copies the contents of a script file handle into
        /// <paramref name="dest"/>, chunk by chunk. Each chunk is a binary
        /// string with one character per byte.
        /// </summary>
        private static void CopyScriptFileToStream(IScript script, int fileIndex, Stream dest)
        {
            // `read(n)` returning nil or no results means end-of-file.
            // A zero-length read result is also treated as end-of-file so a
            // misbehaving handle cannot spin the loop.
            while (true)
            {
                script.PushStack(fileIndex);
                int copyIndex = script.Top();
                script.PushInt(CopyBufferSize);
                Exception err = script.PCallMethod(copyIndex, "read", 1, out int readCount);
                if (err != null)
                {
                    string msg = script.ToString(-1);
                    script.Pop(1);
                    throw new IOException(msg);
                }
                if (readCount == 0 || script.IsNil(-readCount))
                {
                    if (readCount > 0) script.Pop(readCount);
                    break;
                }

                string data = script.ToString(-readCount);
                script.Pop(readCount);
                // An empty chunk ends the loop even when data was expected, so a handle that keeps
                // returning "" cannot loop forever.
                if (data.Length == 0) break;

                byte[] bytes = ZipSupport.BinaryStringToBytes(data);
                dest.Write(bytes, 0, bytes.Length);

                // A short chunk means `read` returned fewer than requested,
                // which happens only at end of file.
                if (data.Length < CopyBufferSize) break;
            }
        }

        private static void CopyStreamToScriptFile(IScript script, Stream src, int fileIndex)
        {
            var buf = new byte[CopyBufferSize];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                script.PushStack(fileIndex);
                int copyIndex = script.Top();
                script.PushString(ZipSupport.BytesToBinaryString(buf, 0, n));
                Exception err = script.PCallMethod(copyIndex, "write", 1, out int returnCount);
                if (err != null)
                {
                    string msg = script.ToString(-1);
                    script.Pop(1);
                    throw new IOException(msg);
                }
                if (returnCount > 0) script.Pop(returnCount);
            }
        }

        [Function("extractall")]
        public int ExtractAllShortcut(IScript script)
        {
            string zipPath = script.CheckString(1);
            string destDir = script.CheckString(2);
            bool overwrite = script.ToBoolean(3);

            if (!ZipSupport.IOFileExists(script, zipPath))
                return script.Error(YScript.Modules.Zip.Locales.SR.Err_ArchiveNotFound, zipPath);

            var box = OpenArchiveCore(script, zipPath, ZipArchiveMode.Read, "rb", true, false, out _, out string openErr, out bool duringConstruction);
            if (box == null)
                return script.Error(duringConstruction ? YScript.Modules.Zip.Locales.SR.Err_InvalidArchiveContent : YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, zipPath, openErr);

            try
            {
                ExtractAllEntries(script, box, destDir, overwrite);
            }
            finally
            {
                DoClose(script, box);
                // DoClose pushes true and the archive handle is still on the stack, but only one
                // Pop(1) follows; the function returns 0 results either way.
                script.Pop(1);
            }
            return 0;
        }

        /// <summary>
        /// Compresses a directory into an archive. Each entry's path is its
        /// path *relative* to the source directory with <c>/</c> as the
        /// separator; the <c>includebase</c> option prefixes it with the
        /// directory's own name.
        /// </summary>
        [Function("compressdir")]
        public int CompressDir(IScript script)
        {
            string srcDir = script.CheckString(1);
            string zipPath = script.CheckString(2);

            bool overwrite = false, includeBase = false;
            if (!script.IsNoneOrNil(3))
            {
                script.GetField(3, "overwrite");
                overwrite = script.ToBoolean(-1);
                script.Pop(1);
                script.GetField(3, "includebase");
                includeBase = script.ToBoolean(-1);
                script.Pop(1);
            }

            if (!ZipSupport.IODirExists(script, srcDir))
                return script.Error(YScript.Modules.Zip.Locales.SR.Err_DirectoryNotFound, srcDir);
            // Unless overwrite is set, an existing archive file is refused before "wb" would
            // truncate it.
            if (!overwrite && ZipSupport.IOFileExists(script, zipPath))
                return script.Error(YScript.Modules.Zip.Locales.SR.Err_ArchiveAlreadyExists, zipPath);

            var box = OpenArchiveCore(script, zipPath, ZipArchiveMode.Create, "wb", false, true, out _, out string openErr, out _);
            if (box == null)
                return script.Error(YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, zipPath, openErr);

            try
            {
                // For example, with srcDir "data/photos/" and includebase, every entry name starts
                // with "photos/".
                string prefix = includeBase ? ZipSupport.ToEntrySeparator(GetDirName(srcDir)) + "/" : string.Empty;
                CompressDirectory(script, box, srcDir, prefix);
            }
            finally
            {
                DoClose(script, box);
                script.Pop(1);
            }
            return 0;
        }

        private static string GetDirName(string path)
        {
            // Trailing separators are trimmed first so that "a/b/" gives "b" and not an empty
            // string.
            path = path.TrimEnd('/', '\\');
            int sep = path.LastIndexOfAny(new[] { '/', '\\' });
            return sep < 0 ? path : path.Substring(sep + 1);
        }

        private static void CompressDirectory(IScript script, ZipSupport.ArchiveBox box, string srcDir, string entryPrefix)
        {
            var items = ZipSupport.IOListDir(script, srcDir);
            // With no prefix, an empty top-level directory adds nothing and produces an empty
            // archive.
            if (items.Count == 0 && entryPrefix.Length > 0)
            {
                // An empty directory has no contained entry to imply it, so it
                // gets an explicit folder entry.
                var e = box.Archive.CreateEntry(entryPrefix, CompressionLevel.Optimal);
                box.Entries[entryPrefix] = e;
                return;
            }
            foreach (var (name, isDir) in items)
            {
                string full = CombinePath(srcDir, name);
                string entryName = entryPrefix + name;
                if (isDir)
                    CompressDirectory(script, box, full, entryName + "/");
                else
                    AddFileToArchive(script, box, entryName, full);
            }
        }

        private static string CombinePath(string dir, string name)
            => dir.TrimEnd('/', '\\') + "/" + name;

        private static void AddFileToArchive(IScript script, ZipSupport.ArchiveBox box, string entryName, string sourcePath)
        {
            // script.Error raises and never returns, so no entry is created or opened after a
            // duplicate name is found.
            if (box.Entries.ContainsKey(entryName))
                script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryAlreadyExists, entryName);

            if (!ZipSupport.TryIOOpen(script, sourcePath, "rb", out string openError))
                script.Error(YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, sourcePath, openError);
            int fileIndex = script.Top();

            try
            {
                var entry = box.Archive.CreateEntry(entryName, CompressionLevel.Optimal);
                box.Entries[entryName] = entry;
                using var stream = entry.Open();
                CopyScriptFileToStream(script, fileIndex, stream);
            }
            finally
            {
                script.PushStack(fileIndex);
                ZipSupport.IOCloseTop(script);
                // After the file handle is closed, its stack slot is removed so each file leaves
                // the stack as it found it.
                script.Remove(fileIndex);
            }
        }

        private static void ExtractAllEntries(IScript script, ZipSupport.ArchiveBox box, string destDir, bool overwrite)
        {
            foreach (var entry in box.Entries.Values)
            {
                string destPath = CombinePath(destDir, entry.FullName);
                // Each entry name is checked before anything is written, so a name such as "../x"
                // or "C:/x" stops the extraction with an error; entries processed earlier stay
                // extracted.
                if (!IsRelativeEntryPath(entry.FullName))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, destPath,
                        "entry path leaves the destination directory");
                if (ZipSupport.IsDirectoryEntry(entry))
                {
                    // The trailing '/' is trimmed before the directory is created, because a
                    // directory entry's name ends with '/'.
                    ZipSupport.IOMkDir(script, destPath.TrimEnd('/'));
                }
                else
                {
                    string parent = ParentPath(destPath);
                    if (!string.IsNullOrEmpty(parent)) ZipSupport.IOMkDir(script, parent);
                    ExtractEntryToFile(script, entry, destPath, overwrite);
                }
            }
        }

        /// <summary>
        /// Whether an entry name is a relative path that cannot step out of
        /// the directory it is extracted into.
        /// </summary>
        private static bool IsRelativeEntryPath(string entryName)
        {
            if (entryName.StartsWith("/") || entryName.StartsWith("\\")) return false;
            // A drive-letter prefix such as "C:" makes the path absolute on Windows, so it is
            // rejected like a leading slash.
            if (entryName.Length >= 2 && entryName[1] == ':' && char.IsLetter(entryName[0])) return false;
            foreach (var part in entryName.Split('/', '\\'))
                if (part == "..") return false;
            return true;
        }

        private static string ParentPath(string path)
        {
            int sep = path.TrimEnd('/').LastIndexOf('/');
            // sep <= 0 also covers a separator at position 0, so "/x" has no parent to create.
            return sep <= 0 ? string.Empty : path.Substring(0, sep);
        }

        private static void ExtractEntryToFile(IScript script, ZipArchiveEntry entry, string destPath, bool overwrite)
        {
            if (!overwrite && ZipSupport.IOFileExists(script, destPath))
                script.Error(YScript.Modules.Zip.Locales.SR.Err_FileAlreadyExists, destPath);

            if (!ZipSupport.TryIOOpen(script, destPath, "wb", out string openError))
                script.Error(YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, destPath, openError);
            int fileIndex = script.Top();

            try
            {
                using var stream = entry.Open();
                CopyStreamToScriptFile(script, stream, fileIndex);
            }
            finally
            {
                script.PushStack(fileIndex);
                ZipSupport.IOCloseTop(script);
                script.Remove(fileIndex);
            }
        }

        // Archive methods, reached through the metatable's __index table
        private sealed class ArchiveMethods
        {
            [Function("entries")]
            public static int Entries(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1; // key for backing-file lookups
                script.PushNewTable();
                int i = 0;
                foreach (var entry in box.Entries.Values)
                {
                    script.PushNewTable();
                    script.PushString(entry.FullName).SetField(-2, "name");
                    // An entry written, or opened at all in Update mode, no longer knows its
                    // lengths, so size and compressedsize are left out for it.
                    try
                    {
                        script.PushInt(entry.Length).SetField(-2, "size");
                        script.PushInt(entry.CompressedLength).SetField(-2, "compressedsize");
                    }
                    catch (InvalidOperationException) { }
                    // LastWriteTime is given as Unix seconds, which works with the script's
                    // os.time values.
                    script.PushInt(entry.LastWriteTime.ToUnixTimeSeconds()).SetField(-2, "lastmodified");
                    script.PushBool(ZipSupport.IsDirectoryEntry(entry)).SetField(-2, "isdirectory");
                    // The result is a sequence numbered from 1, in the order of the Entries
                    // dictionary.
                    script.RawSetI(-2, ++i);
                }
                return 1;
            }

            [Function("exists")]
            public static int Exists(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                script.PushBool(box.Entries.ContainsKey(name));
                return 1;
            }

            [Function("read")]
            public static int Read(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                if (!box.Entries.TryGetValue(name, out var entry))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryNotFound, name);
                if (ZipSupport.IsDirectoryEntry(entry))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryIsDirectory, name);

                // The whole entry is read into memory before being returned as one string, so the
                // size of the result grows with the entry.
                using (var ms = new MemoryStream())
                {
                    using (var stream = entry.Open())
                        stream.CopyTo(ms);
                    byte[] content = ms.ToArray();

                    // Latin-1: one byte, one character.
                    script.PushString(ZipSupport.BytesToBinaryString(content, 0, content.Length));
                }
                return 1;
            }

            [Function("add")]
            public static int Add(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                string content = script.CheckString(3); // binary string: code point == byte
                if (box.Entries.ContainsKey(name)) script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryAlreadyExists, name);
                var entry = box.Archive.CreateEntry(name, CompressionLevel.Optimal);
                box.Entries[name] = entry;
                using (var stream = entry.Open())
                {
                    byte[] bytes = ZipSupport.BinaryStringToBytes(content);
                    stream.Write(bytes, 0, bytes.Length);
                }
                script.PushBool(true);
                return 1;
            }

            [Function("addfile")]
            public static int AddFile(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                string source = script.CheckString(3);
                if (box.Entries.ContainsKey(name))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryAlreadyExists, name);
                if (!ZipSupport.IOFileExists(script, source))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_FileNotFound, source);
                if (!ZipSupport.TryIOOpen(script, source, "rb", out string openError))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_FileOperationFailed, source, openError);
                int fileIndex = script.Top();

                try
                {
                    var entry = box.Archive.CreateEntry(name, CompressionLevel.Optimal);
                    box.Entries[name] = entry;
                    using var stream = entry.Open();
                    CopyScriptFileToStream(script, fileIndex, stream);
                }
                finally
                {
                    script.PushStack(fileIndex);
                    ZipSupport.IOCloseTop(script);
                    script.Remove(fileIndex);
                }

                script.PushBool(true);
                return 1;
            }

            [Function("replace")]
            public static int Replace(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                string content = script.CheckString(3);
                if (!box.Entries.TryGetValue(name, out var old))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryNotFound, name);
                // The old entry is deleted before the new one is created under the same name; the
                // dictionary then points at the new entry. This needs Update mode, and other modes
                // throw from Delete or CreateEntry.
                old.Delete();
                var entry = box.Archive.CreateEntry(name, CompressionLevel.Optimal);
                box.Entries[name] = entry;
                using (var stream = entry.Open())
                {
                    byte[] bytes = ZipSupport.BinaryStringToBytes(content);
                    stream.Write(bytes, 0, bytes.Length);
                }
                script.PushBool(true);
                return 1;
            }

            [Function("remove")]
            public static int Remove(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                if (!box.Entries.TryGetValue(name, out var entry))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryNotFound, name);
                entry.Delete();
                // The entry is removed from the map as well, so exists, entries and extractall no
                // longer see the deleted ZipArchiveEntry.
                box.Entries.Remove(name);
                script.PushBool(true);
                return 1;
            }

            [Function("extract")]
            public static int Extract(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1;
                string name = script.CheckString(2);
                string destPath = script.CheckString(3);
                bool overwrite = script.ToBoolean(4);

                if (!box.Entries.TryGetValue(name, out var entry))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryNotFound, name);
                if (ZipSupport.IsDirectoryEntry(entry))
                    script.Error(YScript.Modules.Zip.Locales.SR.Err_EntryIsDirectory, name);

                // A single extract writes to destPath exactly as given, without the relative-path
                // check that extractall applies and without creating parent directories.
                ExtractEntryToFile(script, entry, destPath, overwrite);
                script.PushBool(true);
                return 1;
            }

            [Function("extractall")]
            public static int ExtractAll(IScript script)
            {
                var box = CheckOpenBox(script, 1);
                box.SelfIndex = 1; // key for backing-file lookups

                string destDir = script.CheckString(2);
                bool overwrite = script.ToBoolean(3);

                ExtractAllEntries(script, box, destDir, overwrite);
                script.PushBool(true);
                return 1;
            }

            [Function("close")]
            public static int Close(IScript script)
            {
                // Only close uses CheckBox instead of CheckOpenBox, so closing a handle that is
                // already closed still returns true.
                var box = CheckBox(script, 1); // close is idempotent
                box.SelfIndex = 1;
                return DoClose(script, box);
            }
        }
    }
}
