using System;
using System.IO;
using System.Text;

namespace YScript.IO {
	/// <summary>
	/// Adapts a BinaryWriter to IBinaryWriter; disposal closes the wrapped writer unless LeaveOpen
	/// was set.
	/// </summary>
	public class YScriptBinaryWriter : IBinaryWriter {

		/// <summary>
		/// When overridden in a derived class, this method frees any managed and unmanaged resources used by
		/// this stream and optionally closes the file handle.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to free both managed and unmanaged resources held by
		/// the stream, or <see langword="false"/> if you only want to free the unmanaged resources.</param>
		protected virtual void Dispose(bool disposing) {
			if (!_disposedValue) {
				if (disposing && !LeaveOpen) {
					// Disposing the BinaryWriter flushes its buffer first, so leaving it open
					// means the caller has to flush.
					Target.Dispose();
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

		#region IBinaryWriter
		public void Write(char[] value) {
			Target.Write(value);
		}
		public void Write(byte value) {
			Target.Write(value);
		}
		public void Write(long value) {
			Target.Write(value);
		}
		public void Write(int value) {
			Target.Write(value);
		}
		public void Write(uint value) {
			Target.Write(value);
		}
		public void Write(double value) {
			Target.Write(value);
		}
		public void Write(string value) {
			Target.Write(value);
		}
		#endregion

		#region Constructors
		public YScriptBinaryWriter(BinaryWriter target, bool leaveOpen = false) {
			Target = target ?? throw new ArgumentNullException(nameof(target));
			LeaveOpen = leaveOpen;
		}
		public YScriptBinaryWriter(Stream target, Encoding encoding = null, bool leaveOpen = false) {
			// The Stream's leaveOpen is handed to the BinaryWriter itself, which then decides
			// whether the stream closes.
			Target = new BinaryWriter(
				target ?? throw new ArgumentNullException(nameof(target)),
				encoding ?? Encoding.UTF8,
				leaveOpen);
			// Always false so that Dispose disposes the BinaryWriter it created, while the
			// stream's fate stays with the flag passed above.
			LeaveOpen = false;
		}
		#endregion

		protected BinaryWriter Target { get; }
		protected bool LeaveOpen { get; }
		private bool _disposedValue;
	}
}
