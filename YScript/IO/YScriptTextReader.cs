using System;
using System.IO;
using System.Text;

namespace YScript.IO {
	/// <summary>
	/// Wraps a TextReader and can hold one pending character that is returned before anything from
	/// the source, so a character already read can be put back.
	/// </summary>
	public class YScriptTextReader : ITextReader {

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

		#region IReader methods
		public int Peek() {
			// The pending character is reported, but it is consumed only by a read.
			return _firstChar is null ? Source.Peek() : _firstChar.GetValueOrDefault();
		}

		public int Read() {
			int result;
			if (_firstChar is null) {
				result = Source.Read();
			} else {
				// The pending character is returned once and then cleared, so the next read goes
				// to the source.
				result = _firstChar.Value;
				_firstChar = null;
			}
			return result;
		}

		public string ReadLine() {
			if (_firstChar is null) {
				// Returns null at end of input, as TextReader.ReadLine does.
				return Source.ReadLine();
			} else if (_firstChar is '\n' or '\r') {
				// A pending line break ends an empty line; a "\r" takes a "\n" after it along, as
				// TextReader.ReadLine does.
				if (_firstChar == '\r' && Source.Peek() == '\n') Source.Read();
				_firstChar = null;
				return string.Empty;
			} else {
				var sb = new StringBuilder();
				sb.Append(_firstChar.Value);
				_firstChar = null;
				// A null from the source at end of input appends nothing, so the result is the
				// pending character alone.
				sb.Append(Source.ReadLine());
				return sb.ToString();
			}
		}

		public string ReadToEnd() {
			if (_firstChar is null) {
				return Source.ReadToEnd();
			} else {
				var sb = new StringBuilder();
				sb.Append(_firstChar.Value);
				_firstChar = null;
				sb.Append(Source.ReadToEnd());
				return sb.ToString();
			}
		}
		#endregion
		#region Constructors
		public YScriptTextReader(TextReader source, char? firstChar, bool leaveOpen = false) {
			Source = source ?? throw new ArgumentNullException(nameof(source));
			_firstChar = firstChar;
			LeaveOpen = leaveOpen;
		}
		public YScriptTextReader(TextReader source, bool leaveOpen = false)
			: this(source, null, leaveOpen) {}
		public YScriptTextReader(string source) : this(source, null) {}
		public YScriptTextReader(string source, char? firstChar) {
			// A null string is read as empty input rather than rejected.
			Source = new StringReader(source ?? string.Empty);
			LeaveOpen = false;
			_firstChar = firstChar;
		}
		#endregion

		protected TextReader Source { get; }
		protected bool LeaveOpen { get; }

		private bool _disposedValue;
		private char? _firstChar;
	}
}
