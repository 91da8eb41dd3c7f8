using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using YScript.IO;
using YScript.Locales;

namespace YScript.Code
{
	/// <summary>
	/// A lexical reader of a scripting language
	/// </summary>
	public class ScriptLexer
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ScriptLexer" /> class.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <param name="scriptCode">The script code.</param>
		/// <param name="source">The source.</param>
		/// <exception cref="ArgumentNullException">
		/// reader
		/// or
		/// scriptCode
		/// </exception>
		public ScriptLexer(ITextReader reader, IScriptCode scriptCode, string source = null)
		{
			this.Reader = reader ?? throw new ArgumentNullException(nameof(reader));
			this.Source = source;
			this.ScriptCode = scriptCode ?? throw new ArgumentNullException(nameof(scriptCode));
			// Column 0 and line 1; the read below moves the column to 1 on the first character.
			this.Position = new Position(0, 1, 0);

			// Loads the first character so that Current is valid before any token is read.
			this.ReadNext();
		}

		/// <summary>
		/// Gets the reader.
		/// </summary>
		/// <value>
		/// The reader.
		/// </value>
		public ITextReader Reader { get; }

		/// <summary>
		/// Gets the source name.
		/// </summary>
		/// <value>
		/// The source.
		/// </value>
		public string Source { get; }

		/// <summary>
		/// Gets the script code executor.
		/// </summary>
		/// <value>
		/// The script code executor.
		/// </value>
		public IScriptCode ScriptCode { get; }

		/// <summary>
		/// Gets the current position.
		/// </summary>
		/// <value>
		/// The position.
		/// </value>
		public Position Position { get; private set; }

		/// <summary>
		/// Gets the current character.
		/// </summary>
		/// <value>
		/// The current.
		/// </value>
		public char Current { get; private set; }

		/// <summary>
		/// Makes a syntax error exception with information about the specified location.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="near">The token.</param>
		/// <param name="position">The position.</param>
		/// <returns></returns>
		protected SyntaxError MakeSyntaxError(string message, Token? near, Position? position)
		{
			return this.ScriptCode.MakeSyntaxError(message, near, this.Source, position);
		}

		/// <summary>
		/// Reads the next character and updates Current as well as Position (with carriage return handled as line-feeds)
		/// </summary>
		/// <returns></returns>
		protected char ReadNext()
		{
			int ich = this.Reader.Read();

			if (ich < 0)
			{
				// End of input advances the position once, the first time only, so repeated reads
				// at EOF leave Position unchanged.
				if(this.Current != '\0')
				{
					this.Current = '\0';
					this.Position = this.Position.Advance(1);
				}
				return '\0';
			}

			int advance = 1;

			// "\r\n" counts as one newline but moves the column by 2. A lone '\r' becomes '\n'.
			if (ich == '\r')
			{
				if (this.Reader.Peek() == '\n')
				{
					advance++;
					ich = this.Reader.Read();
				}

				ich = '\n';
			}

			// The line is bumped when the character after a newline is read, so the newline itself
			// keeps the position of the line it ends.
			if(this.Current == '\n')
			{
				this.Position = this.Position.NewLine(advance);
			}
			else
			{
				this.Position = this.Position.Advance(advance);
			}

			this.Current = (char)ich;
			return this.Current;
		}

		/// <summary>
		/// Peeks the next character (a carriage return is returned as a new line)
		/// </summary>
		/// <returns></returns>
		protected char PeekChar()
		{
			int ich = this.Reader.Peek();

			if (ich < 0)
				return '\0';
			if (ich == '\r')
				return '\n';

			return (char)ich;
		}

		/// <summary>
		/// Moves the read pointer forward while current character is a blank space.
		/// </summary>
		/// <returns></returns>
		protected bool SkipWhiteSpaces(bool newLine = false)
		{
			bool skipped = false;

			while (this.Current != '\0' && (char.IsWhiteSpace(this.Current) || (this.Current == '\n' && newLine)))
			{
				ReadNext();
				skipped = true;
			}

			return skipped;
		}

		/// <summary>
		/// Appends the current character to the specified buffer then advances to the next character (see ReadNext())
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns></returns>
		protected char ReadNext(StringBuilder buffer)
		{
			buffer.Append(this.Current);
			return ReadNext();
		}

		/// <summary>
		/// Throws an exception if the current character is not the specified character.
		/// </summary>
		/// <param name="required">The required character.</param>
		/// <param name="message">The message.</param>
		/// <returns></returns>
		/// <exception cref="SyntaxError">Err_Syntax_ExpectedChar</exception>
		protected char RequireChar(char required, string message = null)
		{
			if (this.Current == required)
				return ReadNext();

			throw MakeSyntaxError(string.Format(SR.Err_Syntax_ExpectedChar, required, this.Current, message).Trim(), null, this.Position);
		}

		/// <summary>
		/// Determines whether the specified character is an hexadecimal char.
		/// </summary>
		/// <param name="c">The c.</param>
		/// <returns></returns>
		protected static bool IsHexaChar(char c)
		{
			// ToLower lets 'A'..'F' count as hex digits. Note that char.IsDigit also accepts
			// non-ASCII decimal digits.
			c = char.ToLower(c);
			return char.IsDigit(c) || (c >= 'a' && c <= 'f');
		}

		/// <summary>
		/// Converts an hexadecimal character to a number (0 .. 15)
		/// </summary>
		/// <param name="c">The c.</param>
		/// <returns></returns>
		protected static int HexaCharToNumber(char c)
		{
			if (char.IsDigit(c))
				return c - '0';

			// Assumes c has passed IsHexaChar. 'b' maps to 11, and digits map by offset from '0'.
			return 10 + (char.ToLower(c) - 'a');
		}

		/// <summary>
		/// Determines whether the specified character is an octal char ([0..7]).
		/// </summary>
		/// <param name="c">The c.</param>
		/// <returns></returns>
		protected static bool IsOctalChar(char c)
		{
			c = char.ToLower(c);
			return c >= '0' && c <= '7';
		}

		/// <summary>
		/// Reads a number.
		/// </summary>
		/// <param name="intValue">The output integer value (unless a floating number is read instead)</param>
		/// <param name="floatValue">The output floating value (if a floating number is read instead)</param>
		/// <returns>
		/// false if the current reader position is not at a number
		/// </returns>
		protected bool ReadNumber(out long? intValue, out double? floatValue)
		{
			intValue = null;
			floatValue = null;

			if (!char.IsDigit(Current) && Current != '.')
				return false;

			// A '.' counts as a number only when a digit follows it; otherwise it is left for the
			// Dot, DotDot and DotDotDot operators.
			if (Current == '.' && !char.IsDigit(PeekChar()))
				return false;

			long val = 0;

			if (Current == '0')
			{
				char x = ReadNext();

				if (x == 'x' || x == 'X')
				{
					ReadNext();

					while (IsHexaChar(Current))
					{
						// A value with more than 16 hex digits wraps silently in long arithmetic.
						// "0x" with no digits gives 0.
						val = val * 16 + HexaCharToNumber(Current);
						ReadNext();
					}

					intValue = val;
					return true;
				}
				else if (x == 'b' || x == 'B')
				{
					ReadNext();

					while (Current == '0' || Current == '1')
					{
						val = val * 2 + (Current - '0');
						ReadNext();
					}

					intValue = val;
					return true;
				}
			}

			while (char.IsDigit(Current))
			{
				val = val * 10 + (Current - '0');
				ReadNext();
			}

			// 'e' starts an exponent only when followed by a digit or sign, so "3else" and
			// "1.5else" lex as a number followed by an identifier.
			bool ExponentFollows()
			{
				if (Current != 'e' && Current != 'E')
					return false;
				char n = PeekChar();
				return char.IsDigit(n) || n == '+' || n == '-';
			}

			if (Current == '.' || ExponentFollows())
			{
				StringBuilder sb = new StringBuilder();
				// The integer part is rebuilt from val, so leading zeros are dropped. "007.5" is
				// parsed as "7.5".
				sb.Append(val);

				if (Current == '.')
				{
					ReadNext(sb);

					while (char.IsDigit(Current))
						ReadNext(sb);
				}

				if (ExponentFollows())
				{
					ReadNext(sb);

					if (Current == '+' || Current == '-')
						ReadNext(sb);

					while (char.IsDigit(Current))
						ReadNext(sb);
				}

				// The invariant culture keeps '.' as the decimal separator whatever the machine
				// locale is.
				floatValue = double.Parse(sb.ToString(), CultureInfo.InvariantCulture);
				return true;
			}

			intValue = val;
			return true;
		}

		/// <summary>
		/// Reads a long string
		/// </summary>
		/// <param name="output">The output string.</param>
		/// <param name="forComments">if set to <c>true</c> the long string is to be interpreted as a multiline comment.</param>
		/// <returns>
		/// false if the current position is not at a long string
		/// </returns>
		/// <exception cref="SyntaxError"></exception>
		protected bool ReadLongString(StringBuilder output, bool forComments)
		{
			if (Current != '[')
				return false;

			char next = PeekChar();

			if (next != '[' &&  next != '=')
				return false;

			ReadNext();

			int eq = 0;

			while(Current == '=')
			{
				eq++;
				ReadNext();
			}

			RequireChar('[', forComments ? SR.Err_Syntax_InvalidLongCommentDelimiter : SR.Err_Syntax_InvalidLongStringDelimiter);

			// A newline right after the opening delimiter is dropped, so the text starts on the
			// next line.
			if (Current == '\n')
				ReadNext();

			Position startPos = Position;

			while(true)
			{
				if (Current == '\0')
					throw MakeSyntaxError(string.Format(forComments ? SR.Err_Syntax_UnfinishedComment : SR.Err_Syntax_UnfinishedString, startPos.Line),
						null, this.Position);

				if(Current == ']')
				{
					ReadNext();

					int cnt = eq;

					while (cnt > 0 && Current == '=')
					{
						cnt--;
						ReadNext();
					}

					// The closing bracket must have exactly as many '=' as the opening one. When
					// it doesn't, the consumed ']' and '=' are copied back into the text. With eq
					// 2, "]=x" appends "]=", and the current character is examined again on the
					// next loop turn.
					if (cnt == 0 && Current == ']')
					{
						ReadNext();
						return true;
					}
					else
						output.Append(']').Append('=', eq - cnt);
				}
				else if(Current == '\n')
				{
					// Line breaks are stored as the platform newline, whatever the source used.
					output.Append(Environment.NewLine);
					ReadNext();
				}
				else
				{
					this.ReadNext(output);
				}
			}
		}

		/// <summary>
		/// Reads a quoted string with its escape sequences, or else a long string (see ReadLongString())
		/// </summary>
		/// <param name="output">The output string.</param>
		/// <returns>false if the current position is not at a string</returns>
		/// <exception cref="SyntaxError"></exception>
		protected bool ReadString(StringBuilder output)
		{
			output.Clear();

			if (Current == '\'' || Current == '"')
			{
				char qt = Current;
				Position startPos = Position;

				// Strings are ended by quote or newline
				ReadNext();

				while (Current != qt)
				{
					if (Current == '\0' || Current == '\n')
						throw MakeSyntaxError(
							string.Format(SR.Err_Syntax_UnfinishedString, startPos.Line),
							null, this.Position);

					if (Current == '\\')
					{
						ReadNext();

						// Escape sequences
						switch (Current)
						{
							case 'a':
								output.Append('\a');
								ReadNext();
								break;
							case 'b':
								output.Append('\b');
								ReadNext();
								break;
							case 'f':
								output.Append('\f');
								ReadNext();
								break;
							case 'n':
								output.Append('\n');
								ReadNext();
								break;
							case 'r':
								output.Append('\r');
								ReadNext();
								break;
							case 't':
								output.Append('\t');
								ReadNext();
								break;
							case 'v':
								output.Append('\v');
								ReadNext();
								break;
							case '\\':
								output.Append('\\');
								ReadNext();
								break;
							case '\n':
								output.Append(Environment.NewLine);
								ReadNext();
								break;
							case 'z':
								ReadNext();
								// "\z" skips every following whitespace character, line breaks
								// included.
								SkipWhiteSpaces(true);
								break;
							default:
								if (Current == '\'' || Current == '"')
								{
									output.Append(Current);
									ReadNext();
									break;
								}

								// Unicode : \u{XXX}
								if((Current == 'u' || Current == 'U' || Current == 'x' || Current == 'X') && this.PeekChar() == '{')
								{
									ReadNext();
									ReadNext();

									int d = 0, items = 0;

									while(IsHexaChar(Current))
									{
										d = d * 16 + HexaCharToNumber(Current);
										ReadNext();
										items++;
									}

									// The code point must have at least one digit, be closed by
									// '}', stay within 0x10FFFF and not be a surrogate. Values
									// above 0xFFFF become a surrogate pair.
									if(items == 0 || Current != '}' || d > 0x10FFFF || (d >= 0xD800 && d <= 0xDFFF))
										throw MakeSyntaxError(SR.Err_Syntax_InvalidEscapeSequence,
											null, this.Position);

									ReadNext();

									if(d > 0xFFFF)
										output.Append(char.ConvertFromUtf32(d));
									else
										output.Append((char)d);
									break;
								}

								// Byte-reference
								if (Current == 'u' || Current == 'U' || Current == 'x' || Current == 'X' || char.IsDigit(Current))
								{
									long val = 0;
									// Decimal references take up to 5 digits, hex up to 4 and
									// octal (leading 0) up to 6. Digits past the limit remain as
									// literal text.
									int @base = 10, max = 5;
									Func<char, bool> isValid = (c) => char.IsDigit(c);
									Func<char, long> conv = (c) => c - '0';

									if (Current == 'u' || Current == 'U' || Current == 'x' || Current == 'X')
									{
										ReadNext();
										@base = 16;
										max = 4;
										isValid = (c) => IsHexaChar(c);
										conv = (c) => HexaCharToNumber(c);
									}
									else if (Current == '0')
									{
										ReadNext();
										@base = 8;
										max = 6;
										isValid = (c) => IsOctalChar(c);
									}

									int origMax = max;

									while (max > 0 && isValid(Current))
									{
										val = val * @base + conv(Current);
										ReadNext();
										max--;
									}

									// The limit was not lowered, so no digit was read. For example
									// "\x" followed by a non-hex character is an error, while a
									// lone octal mark "\0" is the character 0.
									if (max == origMax && @base != 8)
										throw MakeSyntaxError(SR.Err_Syntax_InvalidEscapeSequence,
											null, this.Position);

									output.Append((char)val);
									break;
								}

								// Unknown escape: the backslash is kept
								output.Append('\\');
								break;
						}
					}
					else
					{
						this.ReadNext(output);
					}
				}

				// Consumes the closing quote.
				this.ReadNext();
				return true;
			}

			return ReadLongString(output, false);
		}

		/// <summary>
		/// Reads an identifier.
		/// </summary>
		/// <param name="output">The output string.</param>
		/// <returns></returns>
		protected bool ReadIdentifier(StringBuilder output)
		{
			if((Current >= 'a' && Current <= 'z') || (Current >= 'A' && Current <= 'Z') || (Current == '_'))
			{
				ReadNext(output);

				while (char.IsDigit(Current) || (Current >= 'a' && Current <= 'z') || (Current >= 'A' && Current <= 'Z') || (Current == '_'))
					ReadNext(output);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Converts an identifier to a keyword.
		/// </summary>
		/// <param name="ident">The ident.</param>
		/// <returns></returns>
		protected TokenId IdentToKeyword(string ident)
		{
			TokenId tkn;

			string guess = "kw" + ident;

			// TryParse ignores case, so the lower-case check makes sure only exact lower-case
			// words become keywords. "End" or "END" stays an Ident, and "eof" is rejected because
			// "kweof" matches no member.
			if (Enum.TryParse(guess, true, out tkn))
				if(guess == tkn.ToString().ToLower())
					return tkn;

			return TokenId.Ident;
		}

		/// <summary>
		/// Reads comments.
		/// </summary>
		/// <param name="output">The output.</param>
		/// <returns></returns>
		protected bool ReadComments(StringBuilder output)
		{
			if (Current != '-')
				return false;

			if (PeekChar() != '-')
				return false;

			ReadNext();
			ReadNext();

			// After "--", a following "[[" or "[=...[" opens a block comment; anything else runs
			// to the end of the line.
			if (ReadLongString(output, true))
				return true;

			while (Current != '\n' && Current != '\0')
				ReadNext(output);

			return true;
		}

		/// <summary>
		/// Reads the next token.
		/// </summary>
		/// <returns></returns>
		public Token ReadNextToken()
		{
			SkipWhiteSpaces(true);
			Position pos = Position;

			StringBuilder sb = new StringBuilder();

			if (Current == '\0')
				return new Token()
				{
					Id = TokenId.EOF,
					StartPos = pos
				};

			// Numbers are tried before operators, so ".5" becomes a Number, while a lone "." with
			// no digit after it falls through to the operator table.
			if (ReadNumber(out long? integer, out double? number))
			{
				if(integer != null)
				return new Token()
				{
					Id = TokenId.Integer,
					StartPos = pos,
					IntValue = integer.Value
				};

				return new Token()
				{
					Id = TokenId.Number,
					StartPos = pos,
					NumberValue = number.Value
				};
			}

			// ReadString also takes long strings, so "[[" or "[=" is read as a String before the
			// table can turn "[" into OpenBracket.
			if (ReadString(sb))
			{
				return new Token()
				{
					Id = TokenId.String,
					StartPos = pos,
					StringValue = sb.ToString()
				};
			}

			if(ReadIdentifier(sb))
			{
				string val = sb.ToString();
				TokenId idtkn = IdentToKeyword(val);

				return new Token()
				{
					Id = idtkn,
					StartPos = pos,
					StringValue = val
				};
			}

			// Comments must be tried before the operator table, or "--" would be read as two Minus
			// tokens. After a comment the method calls itself again to return the next real token.
			if(ReadComments(sb))
				return ReadNextToken();

			var nodes = ScriptLexer.NodesMap;
			LexNode node, previous = null;

			// The longest operator is matched greedily through the nested maps: "..." moves Dot to
			// DotDot to DotDotDot, and "..x" stops at DotDot because 'x' has no child node.
			while (nodes.TryGetValue(this.Current, out node))
			{
				previous = node;
				ReadNext(sb);

				if (node.Next == null)
					break;
				else
					nodes = node.Next;
			}

			if (previous != null)
			{
				return new Token()
				{
					Id = previous.Id, 
					StartPos = pos,
					StringValue = sb.ToString()
				};
			}

			throw MakeSyntaxError(string.Format(SR.Err_Syntax_UnexpectedChar, Current), null, this.Position);
		}

		/// <summary>
		/// A character trie shared by every instance: each node gives the token for the prefix so
		/// far, and Next holds the longer operators that continue it.
		/// </summary>
		protected static Dictionary<char, LexNode> NodesMap = new Dictionary<char, LexNode>()
		{
			{ '+', new LexNode()
			{
				Char = '+',
				Id = TokenId.Plus,
			} },
			{ '-', new LexNode()
			{
				Char = '-',
				Id = TokenId.Minus,
			} },
			{ '*', new LexNode()
			{
				Char = '*',
				Id = TokenId.Star,
			} },
			{ '/', new LexNode()
			{
				Char = '/',
				Id = TokenId.Slash,
				Next = new Dictionary<char, LexNode>()
				{
					{ '/', new LexNode()
					{
						Char = '/',
						Id = TokenId.SlashSlash,
					} },
				}
			} },

			{ '^', new LexNode()
			{
				Char = '^',
				Id = TokenId.Pow,
			} },

			{ '%', new LexNode()
			{
				Char = '%',
				Id = TokenId.Modulo,
			} },

			{ '&', new LexNode()
			{
				Char = '&',
				Id = TokenId.And,
			} },

			{ '~', new LexNode()
			{
				Char = '~',
				Id = TokenId.Tilde,
				Next = new Dictionary<char, LexNode>()
				{
					{ '=', new LexNode()
					{
						Char = '=',
						Id = TokenId.Ne,
					} },
				}
			} },

			{ '|', new LexNode()
			{
				Char = '|',
				Id = TokenId.Or,
			} },

			{ '>', new LexNode()
			{
				Char = '>',
				Id = TokenId.Gt,
				Next = new Dictionary<char, LexNode>()
				{
					{ '>', new LexNode()
					{
						Char = '>',
						Id = TokenId.Shr,
					} },
					{ '=', new LexNode()
					{
						Char = '=',
						Id = TokenId.Ge,
					} },
				}
			} },

			{ '<', new LexNode()
			{
				Char = '<',
				Id = TokenId.Lt,
				Next = new Dictionary<char, LexNode>()
				{
					{ '<', new LexNode()
					{
						Char = '<',
						Id = TokenId.Shl,
					} },
					{ '=', new LexNode()
					{
						Char = '=',
						Id = TokenId.Le,
					} },
				}
			} },

			{ '=', new LexNode()
			{
				Char = '=',
				Id = TokenId.Assign,
				Next = new Dictionary<char, LexNode>()
				{
					{ '=', new LexNode()
					{
						Char = '=',
						Id = TokenId.Eq,
					} },
				}
			} },

			{ ';', new LexNode()
			{
				Char = ';',
				Id = TokenId.SemiColon,
			} },

			{ ':', new LexNode()
			{
				Char = ':',
				Id = TokenId.Colon,
				Next = new Dictionary<char, LexNode>()
				{
					{ ':', new LexNode()
					{
						Char = ':',
						Id = TokenId.DoubleColon,
					} },
				}
			} },

			{ ',', new LexNode()
			{
				Char = ',',
				Id = TokenId.Comma,
			} },

			{ '.', new LexNode()
			{
				Char = '.',
				Id = TokenId.Dot,
				Next = new Dictionary<char, LexNode>()
				{
					{ '.', new LexNode()
					{
						Char = '.',
						Id = TokenId.DotDot,
						Next = new Dictionary<char, LexNode>()
						{
							{ '.', new LexNode()
							{
								Char = '.',
								Id = TokenId.DotDotDot,
							} },
						}
					} },
				}
			} },

			{ '(', new LexNode()
			{
				Char = '(',
				Id = TokenId.OpenParen,
			} },

			{ ')', new LexNode()
			{
				Char = ')',
				Id = TokenId.CloseParen,
			} },

			{ '[', new LexNode()
			{
				Char = '[',
				Id = TokenId.OpenBracket,
			} },

			{ ']', new LexNode()
			{
				Char = ']',
				Id = TokenId.CloseBracket,
			} },

			{ '#', new LexNode()
			{
				Char = '#',
				Id = TokenId.Sharp,
			} },

			{ '{', new LexNode()
			{
				Char = '{',
				Id = TokenId.OpenBrace,
			} },

			{ '}', new LexNode()
			{
				Char = '}',
				Id = TokenId.CloseBrace,
			} },
		};

		protected class LexNode
		{
			public char Char;
			public TokenId Id;
			public Dictionary<char, LexNode> Next;
		}
	}
}
