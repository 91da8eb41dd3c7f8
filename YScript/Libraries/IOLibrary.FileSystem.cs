/*
 * Provides the io functions that work on the file system through the script's host rather than
 * through an open handle: existence checks, directory creation, removal and listing, and SHA-256
 * hashing of a whole file. Each function reads a path from argument 1 and hands the work to
 * script.Host. Failures in the hashing and directory functions are caught rather than raised and
 * are passed to PushFileError. That returns nil plus a message naming the action and the path, the
 * same convention io.open follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using YScript.Hosting;
using YScript.IO;
using YScript.Locales;
using YScript.Modules;

namespace YScript.Libraries
{
    public partial class IOLibrary
    {
        #region Error helpers

        /// <summary>
        /// Produces the two-value failure result: nil, then a localized message built from the
        /// action name, the file name and the cause text with trailing periods removed. For
        /// example, a cause of "Access denied." contributes "Access denied".
        /// </summary>
        private static int PushFileError(IScript script, string actionName, string filename, Exception e)
        {
            script.PushNil();

            string message;
            if (e is FileError ferror)
            {
                message = ferror.Message;
            }
            else
            {
                // Uses the innermost exception's message rather than that of any wrapper around
                // it.
                message = e.GetBaseException().Message;
            }

            script.PushStringFormat(Locales.SR.Err_FileErrorMessageFormat, actionName, filename,
                message.TrimEnd('.'));
            return 2;
        }

        #endregion

        #region File system functions

        /// <summary>
        /// io.exists(filename).
        /// </summary>
        [Function("exists")]
        public int Exists(IScript script)
        {
            string filename = script.CheckString(1);
            script.PushBool(script.Host.FileExists(filename));
            return 1;
        }

        /// <summary>
        /// io.direxists(pathname).
        /// </summary>
        [Function("direxists")]
        public int DirExists(IScript script)
        {
            string path = script.CheckString(1);
            script.PushBool(script.Host.DirectoryExists(path));
            return 1;
        }

        /// <summary>
        /// io.sha256file(filename) computes the SHA-256 hash (lower-case hex) of a file.
        /// </summary>
        [Function("sha256file")]
        public int Sha256File(IScript script)
        {
            string filename = script.CheckString(1);

            try
            {
                // Opened in binary mode with BinaryEncoding, so each character read back stands
                // for one byte of the file.
                using (IFileHandle handle = script.Host.OpenFile(filename, FileAccessMode.Read, FileMode.Binary,
                    BinaryEncoding, false))
                using (SHA256 sha = SHA256.Create())
                {
                    // The whole file is read into one string in memory before hashing.
                    string data = handle.ReadToEnd();
                    byte[] bytes = new byte[data.Length];
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Narrowing each char to a byte reverses the binary decoding, since that
                        // encoding maps every byte to a char in the range 0 to 255.
                        bytes[i] = (byte)data[i];
                    }

                    byte[] hash = sha.ComputeHash(bytes);
                    // BitConverter gives "AB-CD-..."; removing the dashes and lowering the case
                    // yields 64 lower-case hex digits.
                    script.PushString(BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
                    return 1;
                }
            }
            catch (Exception e)
            {
                // Every failure inside the try, including one during reading or hashing, is
                // reported under the open action name.
                return PushFileError(script, SR.Err_FileOpenActionName, filename, e);
            }
        }

        /// <summary>
        /// io.mkdir(pathname).
        /// </summary>
        [Function("mkdir")]
        public int MkDir(IScript script)
        {
            string path = script.CheckString(1);
            try
            {
                script.Host.CreateDirectory(path);
                script.PushBool(true);
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_DirectoryCreateActionName, path, e);
            }
        }

        /// <summary>
        /// io.rmdir(pathname [, recursive]).
        /// </summary>
        [Function("rmdir")]
        public int RmDir(IScript script)
        {
            string path = script.CheckString(1);
            // ToBoolean makes an absent or nil argument false, so removal is non-recursive unless
            // the caller asks for it.
            bool recursive = script.ToBoolean(2);

            try
            {
                script.Host.RemoveDirectory(path, recursive);
                script.PushBool(true);
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_DirectoryRemoveActionName, path, e);
            }
        }

        /// <summary>
        /// io.listdir(pathname).
        /// </summary>
        [Function("listdir")]
        public int ListDir(IScript script)
        {
            string path = script.CheckString(1);

            try
            {
                IEnumerable<HostDirectoryEntry> entries = script.Host.EnumerateDirectory(path);
                // The result table is pushed before enumeration starts. Each entry becomes a
                // subtable appended at 1, 2, 3 and so on through RawSetI, so an empty directory
                // yields an empty table.
                script.PushNewTable();
                int count = 0;
                foreach (var entry in entries)
                {
                    script.PushNewTable();
                    script.PushString(entry.Name).SetField(-2, "name");
                    script.PushBool(entry.IsDirectory).SetField(-2, "isdirectory");
                    script.PushInt(entry.Size).SetField(-2, "size");
                    // The modification time becomes whole seconds since the Unix epoch.
                    script.PushInt(entry.LastModified.ToUnixTimeSeconds()).SetField(-2, "lastmodified");
                    script.RawSetI(-2, ++count);
                }

                // Only the outer table is returned, because RawSetI has already consumed each
                // entry table.
                return 1;
            }
            catch (Exception e)
            {
                return PushFileError(script, SR.Err_DirectoryListActionName, path, e);
            }
        }

        #endregion
    }
}
