namespace YScript.Code
{
	/// <summary>
	/// Token Identifiers
	/// </summary>
	public enum TokenId
	{
		/// <summary>
		/// The plus (+) sign
		/// </summary>
		Plus,
		/// <summary>
		/// The minus (-) sign
		/// </summary>
		Minus,
		/// <summary>
		/// The star (*) sign
		/// </summary>
		Star,
		/// <summary>
		/// The slash (/) sign
		/// </summary>
		Slash,
		/// <summary>
		/// The slash-slash (//) sign
		/// </summary>
		SlashSlash,
		/// <summary>
		/// The power (^) sign
		/// </summary>
		Pow,
		/// <summary>
		/// The modulo (%) sign
		/// </summary>
		Modulo,
		/// <summary>
		/// The amp (&amp;) sign
		/// </summary>
		And,
		/// <summary>
		/// The tilda (~) sign
		/// </summary>
		Tilde,
		/// <summary>
		/// The pipe (|) sign
		/// </summary>
		Or,
		/// <summary>
		/// The greater than (&gt;) sign
		/// </summary>
		Gt,
		/// <summary>
		/// The lesser than (&lt;) sign
		/// </summary>
		Lt,
		/// <summary>
		/// The greater than or equal to (&gt;=) sign
		/// </summary>
		Ge,
		/// <summary>
		/// The lesser than or equal to (&lt;=) sign
		/// </summary>
		Le,
		/// <summary>
		/// The equal (=) sign
		/// </summary>
		Assign,
		/// <summary>
		/// The double equal (==) sign
		/// </summary>
		Eq,
		/// <summary>
		/// The tilde equal (~=) sign
		/// </summary>
		Ne,
		/// <summary>
		/// The double less than (&lt;&lt;) sign
		/// </summary>
		Shl,
		/// <summary>
		/// The double greater than (&gt;&gt;) sign
		/// </summary>
		Shr,
		/// <summary>
		/// The semi-colon (;) sign
		/// </summary>
		SemiColon,
		/// <summary>
		/// The colon (:) sign
		/// </summary>
		Colon,
		/// <summary>
		/// The double colon (::) sign
		/// </summary>
		DoubleColon,
		/// <summary>
		/// The comma (,) sign
		/// </summary>
		Comma,
		/// <summary>
		/// The dot (.) sign
		/// </summary>
		Dot,
		/// <summary>
		/// The dot dot (..) sign
		/// </summary>
		DotDot,
		/// <summary>
		/// The dot dot dot (...) sign
		/// </summary>
		DotDotDot,
		/// <summary>
		/// The hashtag (#) sign
		/// </summary>
		Sharp,
		/// <summary>
		/// The parenthesis opening (() sign
		/// </summary>
		OpenParent,
		/// <summary>
		/// The parenthesis closing ()) sign
		/// </summary>
		CloseParent,
		/// <summary>
		/// The bracket opening ([) sign
		/// </summary>
		OpenBracket,
		/// <summary>
		/// The bracket closing (]) sign
		/// </summary>
		CloseBracket,
		/// <summary>
		/// The brace opening ({) sign
		/// </summary>
		OpenRounded,
		/// <summary>
		/// The brace closing (}) sign
		/// </summary>
		CloseRounded,

		/// <summary>
		/// "and" keyword
		/// </summary>
		KwAnd,
		/// <summary>
		/// "break" keyword
		/// </summary>
		KwBreak,
		/// <summary>
		/// "do" keyword
		/// </summary>
		KwDo,
		/// <summary>
		/// "else" keyword
		/// </summary>
		KwElse,
		/// <summary>
		/// "elseif" keyword
		/// </summary>
		KwElseIf,
		/// <summary>
		/// "end" keyword
		/// </summary>
		KwEnd,
		/// <summary>
		/// "false" keyword
		/// </summary>
		KwFalse,
		/// <summary>
		/// "for" keyword
		/// </summary>
		KwFor,
		/// <summary>
		/// "function" keyword
		/// </summary>
		KwFunction,
		/// <summary>
		/// "goto" keyword
		/// </summary>
		KwGoto,
		/// <summary>
		/// "if" keyword
		/// </summary>
		KwIf,
		/// <summary>
		/// "in" keyword
		/// </summary>
		KwIn,
		/// <summary>
		/// "local" keyword
		/// </summary>
		KwLocal,
		/// <summary>
		/// "nil" keyword
		/// </summary>
		KwNil,
		/// <summary>
		/// "not" keyword
		/// </summary>
		KwNot,
		/// <summary>
		/// "or" keyword
		/// </summary>
		KwOr,
		/// <summary>
		/// "repeat" keyword
		/// </summary>
		KwRepeat,
		/// <summary>
		/// "return" keyword
		/// </summary>
		KwReturn,
		/// <summary>
		/// "then" keyword
		/// </summary>
		KwThen,
		/// <summary>
		/// "true" keyword
		/// </summary>
		KwTrue,
		/// <summary>
		/// "until" keyword
		/// </summary>
		KwUntil,
		/// <summary>
		/// "while" keyword
		/// </summary>
		KwWhile,

		/// <summary>
		/// End of file
		/// </summary>
		EOF,

		/// <summary>
		/// A string (in double quotes, single quotes, or equivalent to long strings)
		/// </summary>
		String,

		/// <summary>
		/// An integer
		/// </summary>
		Integer,

		/// <summary>
		/// A floating-point number
		/// </summary>
		Number,

		/// <summary>
		/// An identifier
		/// </summary>
		Ident
	}
}
