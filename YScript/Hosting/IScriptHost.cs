/*
 * Everything the runtime takes from its host process goes through this interface: paths and
 * environment, console output, files and directories, encodings, clock and CPU time, shell
 * commands, exit, and process culture. The interface fixes only the signatures and their defaults,
 * and each implementation decides how a call maps onto the real platform. File access comes back
 * as the IFileReader and IFileHandle abstractions, not as raw streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using YScript.IO;

namespace YScript.Hosting
{
    public interface IScriptHost
    {
        string SharePath { get; }
        string UserPath { get; }
        string ExecutablePath { get; }
        string GetEnv(string name);

        void WriteString(string str, HostOutput output = HostOutput.Standard);
        /// <summary>
        /// Both parameters have defaults, so the method can be called with no arguments at all.
        /// </summary>
        void WriteLineString(string str = null, HostOutput output = HostOutput.Standard);

        IFileReader OpenStdin(FileMode mode);
        /// <summary>
        /// A null encoding is the default, which leaves the choice of text encoding to the
        /// implementation.
        /// </summary>
        IFileReader OpenReadFile(string filename, FileMode mode, Encoding encoding = null);
        bool FileExists(string filename);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void RemoveDirectory(string path, bool recursive);
        IEnumerable<HostDirectoryEntry> EnumerateDirectory(string path);
        /// <summary>
        /// mode defaults to Text and encoding to null, and deleteOnClose stays off unless the
        /// caller asks for it.
        /// </summary>
        IFileHandle OpenFile(string filename, FileAccessMode access, FileMode mode = FileMode.Text, Encoding encoding = null, bool deleteOnClose = false);
        IFileHandle StandardInput { get; }
        IFileHandle StandardOutput { get; }
        IFileHandle StandardError { get; }

        string GetTempFileName();

        /// <summary>
        /// Both this and GetEncodingByCodePage may need the code pages encoding provider for
        /// non-default code pages.
        /// </summary>
        Encoding GetEncodingByName(string name);
        Encoding GetEncodingByCodePage(int codepage);

        IEnumerable<HostEncodingInfo> AvailableEncodings { get; }

        DateTimeOffset Now { get; }

        TimeSpan ProcessCpuTime { get; }

        void RemoveFile(string filename);

        void RenameFile(string oldName, string newName);

        /// <summary>
        /// Reports whether a command shell is available, separately from ExecuteCommand and
        /// OpenProcessPipe below.
        /// </summary>
        bool HasCommandShell { get; }
        int ExecuteCommand(string command);
        /// <summary>
        /// Returns an IFileHandle, so a process pipe is read or written like a file, using the
        /// given access flags.
        /// </summary>
        IFileHandle OpenProcessPipe(string command, FileAccessMode access, Encoding encoding = null);

        void Exit(int exitCode);

        CultureInfo ProcessCulture { get; }
        /// <summary>
        /// Exposed next to SetProcessCulture, so callers can test for culture control before trying
        /// to change the culture.
        /// </summary>
        bool HasProcessCultureControl { get; }
        void SetProcessCulture(CultureInfo culture);
    }
}
