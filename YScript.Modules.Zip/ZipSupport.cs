/*
 * Supplies shared helpers for a zip module hosted in a script engine. It checks that the script's
 * io library is loaded, calls io functions (exists, direxists, mkdir, listdir, open, close)
 * through the script stack and converts their results, and maps bytes to strings one char per
 * byte. Most io helpers pop everything they push, except TryIOOpen, which leaves the opened file
 * on success.
 */
namespace YScript.Modules.Zip;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using YScript.Modules.Zip.Locales;

internal static class ZipSupport {
	internal const int FileSlot = 1;

	internal sealed class ArchiveBox {
		public ZipArchive? Archive;
		public ScriptFileStream? Stream;
		public bool Closed;
		public int SelfIndex;
		/// <summary>
		/// Ordinal comparison keeps names differing only in case as separate keys.
		/// </summary>
		public readonly Dictionary<string, ZipArchiveEntry> Entries = new(StringComparer.Ordinal);
	}

	// --- io helpers -------------------------------------------------------

	internal static bool IsIOLoaded(IScript script) {
		script.GetGlobal("io");
		// A missing or nil io global counts as not loaded, and the pop restores the stack either
		// way.
		bool loaded = !script.IsNoneOrNil(-1);
		script.Pop(1);
		return loaded;
	}

	internal static void RequireIO(IScript script) {
		if (!IsIOLoaded(script)) {
			ScriptAuxiliary.Error(script, SR.Err_IORequired);
		}
	}

	private static void PushIOFunction(IScript script, string name) {
		script.GetGlobal("io");
		script.GetField(-1, name);
		// Removing the io table leaves only the function on top, ready for its arguments.
		script.Remove(-2); // io
	}

	internal static bool IOFileExists(IScript script, string path) {
		PushIOFunction(script, "exists");
		script.PushString(path);
		script.Call(1, 1);
		bool r = script.ToBoolean(-1);
		script.Pop(1);
		return r;
	}

	internal static bool IODirExists(IScript script, string path) {
		PushIOFunction(script, "direxists");
		script.PushString(path);
		script.Call(1, 1);
		bool r = script.ToBoolean(-1);
		script.Pop(1);
		return r;
	}

	internal static void IOMkDir(IScript script, string path) {
		PushIOFunction(script, "mkdir");
		script.PushString(path);
		Exception? err = script.PCall(1, out int rc);
		// A thrown error or a nil first result both mean failure; a second return value serves as
		// the message, otherwise the path does.
		if (err is not null || script.IsNoneOrNil(-rc)) {
			string? msg = err is not null ? script.ToString(-1) : rc > 1 ? script.ToString(-1) : null;
			// At least one slot is popped so the error value from a failed call is removed.
			script.Pop(Math.Max(rc, 1));
			throw new IOException(msg ?? path);
		}
		script.Pop(rc);
	}

	internal static List<(string name, bool isDirectory)> IOListDir(IScript script, string path) {
		PushIOFunction(script, "listdir");
		script.PushString(path);
		Exception? err = script.PCall(1, out int rc);
		if (err is not null || script.IsNoneOrNil(-rc)) {
			string? msg = err is not null ? script.ToString(-1) : rc > 1 ? script.ToString(-1) : null;
			script.Pop(Math.Max(rc, 1));
			throw new IOException(msg ?? path);
		}
		if (rc > 1) {
			script.Pop(rc - 1); // drop extra return values
		}

		// AbsIndex pins the array's position while entries and fields are pushed above it.
		int arr = script.AbsIndex(-1);
		int n = script.RawLen(arr);
		List<(string, bool)> result = new(n);
		for (int i = 1; i <= n; i++) {
			script.RawGetI(arr, i);
			int entry = script.AbsIndex(-1);
			script.GetField(entry, "name");
			string name = script.ToString(-1);
			script.Pop(1);
			script.GetField(entry, "isdirectory");
			bool isDir = script.ToBoolean(-1);
			script.Pop(1);
			script.Pop(1); // entry
			result.Add((name, isDir));
		}
		script.Pop(1); // arr
		return result;
	}

	/// <summary>
	/// On success the file object stays on top for the caller; on failure the stack is restored and
	/// error holds the message or null.
	/// </summary>
	internal static bool TryIOOpen(IScript script, string path, string mode, out string? error) {
		PushIOFunction(script, "open");
		script.PushString(path);
		script.PushString(mode);
		if (script.PCall(2, out int rc) is not null) {
			error = script.ToString(-1);
			script.Pop(1);
			return false;
		}
		if (script.IsNoneOrNil(-rc)) {
			error = rc > 1 ? script.ToString(-1) : null;
			script.Pop(rc);
			return false;
		}
		if (rc > 1) {
			script.Pop(rc - 1); // drop err value
		}
		error = null;
		return true;
	}

	internal static void IOCloseTop(IScript script) {
		int fs = script.Top();
		// Close failures are ignored; only the error value is popped.
		if (script.PCallMethod(fs, "close", 0, out int rc) is not null) {
			script.Pop(1);
			return;
		}
		script.Pop(rc);
	}

	// --- byte <-> string helpers (one char per byte) ----------------------

	internal static string BytesToBinaryString(byte[] buffer, int offset, int count) {
		// Each byte becomes a char from 0 to 255, e.g. 0xE9 becomes U+00E9, so BinaryStringToBytes
		// reverses it exactly.
		char[] chars = new char[count];
		for (int i = 0; i < count; i++) {
			chars[i] = (char)buffer[offset + i];
		}
		return new string(chars);
	}

	internal static byte[] BinaryStringToBytes(string value) {
		byte[] bytes = new byte[value.Length];
		for (int i = 0; i < value.Length; i++) {
			bytes[i] = (byte)value[i];
		}
		return bytes;
	}

	/// <summary>
	/// A zip entry name ending in '/' such as "docs/" marks a directory.
	/// </summary>
	internal static bool IsDirectoryEntry(ZipArchiveEntry entry) => entry.FullName.EndsWith("/", StringComparison.Ordinal);

	/// <summary>
	/// For example "a\b.txt" becomes "a/b.txt".
	/// </summary>
	internal static string ToEntrySeparator(string path) => path.Replace('\\', '/');
}
