using System;
using System.IO;
using System.Text;

namespace YScript.IO {
	/// <summary>
	/// Adapts a BinaryReader to IBinaryReader; disposal closes the wrapped reader unless LeaveOpen
	/// was set.
	/// </summary>
	public class YScriptBinaryReader : IBinaryReader {

		/// <summary>
		/// When overridden in a derived class, this method frees any managed and unmanaged resources used by
		/// this stream and optionally closes the file handle.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to free both managed and unmanaged resources held by
		/// the stream, or <see langword="false"/> if you only want to free the unmanaged resources.</param>
		protected virtual void Dispose(bool disposing) {
			if (!_disposedValue) {
				if (disposing && !LeaveOpen) {
					Source.Dispose();
				}
				_disposedValue = true;
			}
		}

		/// <summary>
		/// Frees all resources that are associated with this stream.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region IBinaryReader
		public int Peek() {
			// PeekChar returns -1 at end of stream or when the stream cannot seek, so callers
			// treat -1 as "no character available".
			return Source.PeekChar();
		}
		public int Read() {
			try {
				// ReadChar throws at end of stream; mapping that to -1 gives Read the same end
				// marker as Peek.
				return Source.ReadChar();
			} catch (EndOfStreamException) {
				return -1;
			}
		}
		public char[] ReadChars(int count) {
			// Near the end of the stream this can return fewer than count characters rather than
			// throwing.
			return Source.ReadChars(count);
		}
		public byte ReadByte() {
			return Source.ReadByte();
		}
		public long ReadInt64() {
			return Source.ReadInt64();
		}
		public int ReadInt32() {
			return Source.ReadInt32();
		}
		public uint ReadUInt32() {
			return Source.ReadUInt32();
		}
		public double ReadDouble() {
			return Source.ReadDouble();
		}
		public string ReadString() {
			return Source.ReadString();
		}
		#endregion

		#region Constructors
		public YScriptBinaryReader(BinaryReader source, bool leaveOpen = false) {
			Source = source ?? throw new ArgumentNullException(nameof(source));
			LeaveOpen = leaveOpen;
		}
		public YScriptBinaryReader(Stream source, Encoding encoding = null, bool leaveOpen = false) {
			// The Stream's leaveOpen is handed to the BinaryReader, so disposing the BinaryReader
			// already honours it.
			Source = new BinaryReader(
				source ?? throw new ArgumentNullException(nameof(source)),
				encoding ?? Encoding.UTF8,
				leaveOpen);
			// False here so that Dispose always disposes the BinaryReader created above; that
			// BinaryReader then decides whether the stream closes.
			LeaveOpen = false;
		}
		public YScriptBinaryReader(byte[] source, Encoding encoding = null) {
			// The MemoryStream is owned here and is closed together with the reader on Dispose.
			var mem = new MemoryStream(source ?? throw new ArgumentNullException(nameof(source)));
			Source = new BinaryReader(mem, encoding ?? Encoding.UTF8, false);
			LeaveOpen = false;
		}
		#endregion

		protected BinaryReader Source { get; }
		protected bool LeaveOpen { get; }
		private bool _disposedValue;
	}
}
