using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using YScript.IO;
using YScript.Locales;

namespace YScript.Hosting {
	/// <summary>
	/// The default <see cref="IScriptHost"/> implementation. This host assumes a managed .NET environment and
	/// simply proxies system calls to the corresponding method in <see cref="System"/> (and related
	/// namespaces).
	/// <para>
	/// This default implementation can be used by command-line tools running natively atop .NET.
	/// On platforms with a more restrictive runtime environment (such as Unity or Grasshopper), a different
	/// <see cref="IScriptHost"/> implementation is needed. Platforms like Unity that have alternative I/O APIs
	/// can be handled by overriding this class.
	/// </para>
	/// </summary>
	/// <remarks>
	/// While this type is oriented toward interactive tools and command-line files, it is also usable for
	/// any console application. (Standard output and error are recorded in the <see cref="Output"/> and
	/// <see cref="ErrorOutput"/> buffers, which <see cref="ClearOutput(HostOutput?)"/> empties;
	/// <see cref="ScriptConsoleHost"/> overrides <see cref="StandardOutput"/> and <see cref="StandardError"/>
	/// to write to the console instead.)
	/// </remarks>
	public class DefaultHost : IScriptHost {
		#region Output buffers
		/// <summary>
		/// The buffer into which standard output is recorded.
		/// </summary>
		public StringBuilder Output { get; } = new StringBuilder();
		/// <summary>
		/// The buffer into which standard error output is recorded.
		/// </summary>
		public StringBuilder ErrorOutput { get; } = new StringBuilder();
		#endregion

		#region Properties pertaining to IScriptHost
		/// <inheritdoc/>
		public virtual string SharePath => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		/// <inheritdoc/>
		public virtual string UserPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		/// <inheritdoc/>
		public virtual string ExecutablePath => AppContext.BaseDirectory;
		/// <inheritdoc/>
		public virtual IFileHandle StandardInput =>
			_stdin ?? (_stdin = new TextIOFileHandle("stdin", FileAccessMode.Read, Console.In, null));
		/// <inheritdoc/>
		public virtual IFileHandle StandardOutput =>
			_stdout ?? (_stdout = new TextIOFileHandle("stdout", FileAccessMode.Write, null, new StringWriter(Output)));
		/// <inheritdoc/>
		public virtual IFileHandle StandardError =>
			_stderr ?? (_stderr = new TextIOFileHandle("stderr", FileAccessMode.Write, null, new StringWriter(ErrorOutput)));
		/// <inheritdoc/>
		public virtual DateTimeOffset Now => DateTimeOffset.Now;
		/// <inheritdoc/>
		public virtual TimeSpan ProcessCpuTime => Process.GetCurrentProcess().TotalProcessorTime;
		/// <inheritdoc/>
		public virtual bool HasCommandShell => false;
		/// <inheritdoc/>
		public virtual IEnumerable<HostEncodingInfo> AvailableEncodings => Encoding.GetEncodings()
			.Select(e => new HostEncodingInfo(e.CodePage, e.Name, e.DisplayName));
		/// <inheritdoc/>
		public virtual CultureInfo ProcessCulture => CultureInfo.CurrentCulture;
		/// <inheritdoc/>
		public virtual bool HasProcessCultureControl => false;
		#endregion

		#region Output methods
		/// <inheritdoc/>
		public virtual void ClearOutput(HostOutput? output = null) {
			// Null clears both buffers; a specific value clears only the matching one.
			if (output is null || output == HostOutput.Standard) {
				Output.Clear();
			}
			if (output is null || output == HostOutput.Error) {
				ErrorOutput.Clear();
			}
		}
		/// <inheritdoc/>
		public virtual void WriteString(string str, HostOutput output = HostOutput.Standard) {
			// Null or empty text writes nothing, and the output handle is not created.
			if (string.IsNullOrEmpty(str)) {
				return;
			}
			IFileHandle handle = OutputHandle(output);
			handle.Write(str);
		}
		/// <inheritdoc/>
		public virtual void WriteLineString(string? str = null, HostOutput output = HostOutput.Standard) {
			// The output handle is created on first use and then kept in its field.
			IFileHandle handle = OutputHandle(output);
			handle.Write(str ?? string.Empty);
			handle.Write(Environment.NewLine);
		}
		/// <summary>
		/// Any value other than Standard goes to the error stream.
		/// </summary>
		private IFileHandle OutputHandle(HostOutput output) => output switch {
			HostOutput.Standard => StandardOutput,
			_ => StandardError,
		};
		#endregion

		#region File handling
		/// <inheritdoc/>
		public virtual IFileReader OpenStdin(FileMode mode) {
			// Standard input is a text handle only, so binary mode is refused.
			if (mode == FileMode.Binary) {
				throw new InvalidOperationException(SR.Host_CantOpenStdinAsBinary);
			}
			return StandardInput;
		}
		/// <inheritdoc/>
		public virtual IFileReader OpenReadFile(string filename, FileMode mode, Encoding? encoding = null) {
			return new StreamFileReader(
				File.OpenRead(filename),
				filename,
				mode,
				encoding,
				false);
		}
		/// <inheritdoc/>
		public virtual bool FileExists(string filename) {
			return File.Exists(filename);
		}
		/// <inheritdoc/>
		public virtual bool DirectoryExists(string path) {
			return Directory.Exists(path);
		}
		/// <inheritdoc/>
		public virtual void CreateDirectory(string path) {
			Directory.CreateDirectory(path);
		}
		/// <inheritdoc/>
		public virtual void RemoveDirectory(string path, bool recursive) {
			Directory.Delete(path, recursive);
		}
		/// <inheritdoc/>
		public virtual IEnumerable<HostDirectoryEntry> EnumerateDirectory(string path) {
			foreach (FileSystemInfo entry in new DirectoryInfo(path).EnumerateFileSystemInfos()) {
				bool isDir = entry.Attributes.HasFlag(FileAttributes.Directory);
				// Directories get size 0; every other entry is cast to FileInfo.
				long size = isDir ? 0 : ((FileInfo)entry).Length;
				// The local LastWriteTime converts implicitly to a DateTimeOffset with the local
				// offset.
				yield return new HostDirectoryEntry(entry.Name, isDir, size, entry.LastWriteTime);
			}
		}
		/// <inheritdoc/>
		public virtual IFileHandle OpenFile(string filename, FileAccessMode access, FileMode mode = FileMode.Text,
				Encoding? encoding = null, bool deleteOnClose = false) {
			// Read alone gives Read access. Read together with Write or Append gives ReadWrite,
			// and anything else gives Write.
			FileAccess accessFlag = access.HasFlag(FileAccessMode.Read) && !access.HasFlag(FileAccessMode.Write) && !access.HasFlag(FileAccessMode.Append)
				? FileAccess.Read
				: access.HasFlag(FileAccessMode.Read) ? FileAccess.ReadWrite : FileAccess.Write;
			// Append wins over the other modes; with Read it opens through OpenOrCreate, since .NET
			// refuses Append with ReadWrite, and the handle moves each write to the end. Write with
			// Read keeps existing content through Open, which requires the file to exist; with
			// Truncate, or alone, Write empties the file through Create. Read alone requires the
			// file to exist.
			System.IO.FileMode modeFlag = access.HasFlag(FileAccessMode.Append) ? access.HasFlag(FileAccessMode.Read) ? System.IO.FileMode.OpenOrCreate : System.IO.FileMode.Append
				: access.HasFlag(FileAccessMode.Write) ? access.HasFlag(FileAccessMode.Read) && !access.HasFlag(FileAccessMode.Truncate) ? System.IO.FileMode.Open : System.IO.FileMode.Create
				: System.IO.FileMode.Open;
			// With DeleteOnClose the OS removes the file once the last handle closes.
			FileOptions options = deleteOnClose ? FileOptions.DeleteOnClose : FileOptions.None;
			return new StreamFileHandle(
				new FileStream(filename, modeFlag, accessFlag, FileShare.ReadWrite | FileShare.Delete, 4096, options),
				filename,
				access,
				mode,
				encoding,
				false);
		}
		/// <inheritdoc/>
		public virtual string GetTempFileName() {
			// This creates an empty zero-byte file on disk and returns its path.
			return Path.GetTempFileName();
		}
		/// <inheritdoc/>
		public virtual Encoding GetEncodingByName(string name) {
			// Code-page encodings beyond the built-in set resolve only if a provider such as the
			// one in System.Text.Encoding.CodePages has been registered.
			return Encoding.GetEncoding(name);
		}
		/// <inheritdoc/>
		public virtual Encoding GetEncodingByCodePage(int codepage) {
			return Encoding.GetEncoding(codepage);
		}
		/// <inheritdoc/>
		public virtual void RemoveFile(string filename) {
			// Checked up front because File.Delete does not throw when the file is missing, yet
			// callers expect a missing file to be reported.
			if (!File.Exists(filename)) {
				throw new FileNotFoundException($"Could not find file '{filename}'.", filename);
			}
			File.Delete(filename);
		}
		/// <inheritdoc/>
		public virtual void RenameFile(string oldName, string newName) {
			// File.Move throws if newName already exists.
			File.Move(oldName, newName);
		}
		#endregion
		#region Process handling
		/// <inheritdoc/>
		public virtual string GetEnv(string name) {
			return Environment.GetEnvironmentVariable(name);
		}
		/// <inheritdoc/>
		public virtual int ExecuteCommand(string command) {
			// This host has no command shell, which matches HasCommandShell being false.
			throw new NotSupportedException(SR.Err_CommandExecutionNotSupported);
		}
		/// <inheritdoc/>
		public virtual IFileHandle OpenProcessPipe(string command, FileAccessMode access, Encoding? encoding = null) {
			throw new NotSupportedException(SR.Err_CommandExecutionNotSupported);
		}
		/// <inheritdoc/>
		public virtual void Exit(int exitCode) {
			// This ends the whole process and not only the script.
			Environment.Exit(exitCode);
		}
		/// <inheritdoc/>
		public virtual void SetProcessCulture(CultureInfo culture) {
			throw new NotSupportedException(SR.Err_ProcessCultureControlNotSupported);
		}
		#endregion

		private IFileHandle? _stdin;
		private IFileHandle? _stdout;
		private IFileHandle? _stderr;
	}

	/// <summary>
	/// Describes an encoding provided by <see cref="IScriptHost.AvailableEncodings"/>.
	/// </summary>
	/// <param name="codePage">The system code page number used to identify this encoding.</param>
	/// <param name="name">The short name for this encoding.</param>
	/// <param name="displayName">The human-readable display name for this encoding.</param>
	public readonly struct HostEncodingInfo {
		/// <summary>
		/// Constructs a new <see cref="HostEncodingInfo"/>.
		/// </summary>
		/// <param name="codePage">The target code page's number.</param>
		/// <param name="name">The target code page's short name.</param>
		/// <param name="displayName">The target code page's human-readable name.</param>
		public HostEncodingInfo(int codePage, string name, string displayName) => (CodePage, Name, DisplayName) = (codePage, name, displayName);
		/// <summary>
		/// The system code page number used to identify this encoding.
		/// </summary>
		public int CodePage { get; }
		/// <summary>
		/// The short name of this encoding. This may be an
		/// IANA-registered code page name (such as iso-8859-1 or
		/// shift_jis) or a .NET special name (such as unicodeFFFE),
		/// depending on the host's implementation.
		/// </summary>
		public string Name { get; }
		/// <summary>
		/// A human-readable display name for this encoding.
		/// </summary>
		public string DisplayName { get; }
	}

	/// <summary>
	/// Describes a filesystem entry returned by <see cref="IScriptHost.EnumerateDirectory(string)"/>.
	/// </summary>
	/// <param name="name">The entry name, not including the path to its parent.</param>
	/// <param name="isDirectory"><see langword="true"/> if the target entry is a directory; otherwise,
	/// <see langword="false"/>.</param>
	/// <param name="size">The size of the target entry, in bytes. This value is undefined if the target entry
	/// is a directory.</param>
	/// <param name="lastModified">The date/time when the target entry was last modified</param>
	public readonly struct HostDirectoryEntry {
		/// <summary>
		/// Constructs a new <see cref="HostDirectoryEntry"/>.
		/// </summary>
		/// <param name="name">The name of this filesystem entry, including extension but not including the
		/// path to the parent directory.</param>
		/// <param name="isDirectory"><see langword="true"/> if this entry is an actual filesystem directory;
		/// <see langword="false"/> if this entry is a file or other special filesystem entry.</param>
		/// <param name="size">The size of this filesystem entry, in bytes.</param>
		/// <param name="lastModified">The last-modified timestamp for this entry.</param>
		public HostDirectoryEntry(string name, bool isDirectory, long size, DateTimeOffset lastModified) =>
			(Name, IsDirectory, Size, LastModified) = (name, isDirectory, size, lastModified);
		/// <summary>
		/// The name of this filesystem entry, including extension.
		/// <para>This name does <strong>not</strong> include a path. The return value of
		/// <see cref="IScriptHost.EnumerateDirectory(string)"/> should be combined with a path in order to
		/// represent a full path to the entry named here.</para>
		/// </summary>
		public string Name { get; }
		/// <summary>
		/// Whether this filesystem entry represents an actual filesystem directory.
		/// </summary>
		/// <remarks>
		/// POSIX describes "hidden directories" that can be returned by filesystem searches that turn out to
		/// actually be files. (An example of such a "hidden directory" is an AppImage executable.) Such
		/// entries are exceedingly rare and typically have to be explicitly opened by software that
		/// understands them, so they are treated as non-directories by this property.
		/// </remarks>
		public bool IsDirectory { get; }
		/// <summary>
		/// The size of this filesystem entry, in bytes.
		/// <para>This value is not defined if <see cref="IsDirectory"/> is <see langword="true"/>.</para>
		/// </summary>
		public long Size { get; }
		/// <summary>
		/// The date and time at which this file was last modified.
		/// </summary>
		public DateTimeOffset LastModified { get; }
	}
}
