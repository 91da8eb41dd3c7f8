using System.ComponentModel;

namespace YScript.Code
{
	/// <summary>
	/// Token Identifiers
	/// </summary>
	public enum TokenId
	{
		/// <summary>
		/// End of file
		/// </summary>
		[Description("<EOF>")]
		EOF,
		/// <summary>
		/// An integer
		/// </summary>
		[Description("<integer>")]
		Integer,
		/// <summary>
		/// A floating-point number
		/// </summary>
		[Description("<number>")]
		Number,
		/// <summary>
		/// A string (in double quotes, single quotes, or equivalent to long strings)
		/// </summary>
		[Description("<string>")]
		String,
		/// <summary>
		/// An identifier
		/// </summary>
		[Description("<ident>")]
		Ident,
		/// <summary>
		/// The plus (+) sign
		/// </summary>
		[Description("+")]
		Plus,
		/// <summary>
		/// The minus (-) sign
		/// </summary>
		[Description("-")]
		Minus,
		/// <summary>
		/// The star (*) sign
		/// </summary>
		[Description("*")]
		Star,
		/// <summary>
		/// The slash (/) sign
		/// </summary>
		[Description("/")]
		Slash,
		/// <summary>
		/// The slash-slash (//) sign
		/// </summary>
		[Description("//")]
		SlashSlash,
		/// <summary>
		/// The power (^) sign
		/// </summary>
		[Description("^")]
		Pow,
		/// <summary>
		/// The modulo (%) sign
		/// </summary>
		[Description("%")]
		Modulo,
		/// <summary>
		/// The amp (&amp;) sign
		/// </summary>
		[Description("&")]
		And,
		/// <summary>
		/// The pipe (|) sign
		/// </summary>
		[Description("|")]
		Or,
		/// <summary>
		/// The tilde (~) sign
		/// </summary>
		[Description("~")]
		Tilde,
		/// <summary>
		/// The equal (=) sign
		/// </summary>
		[Description("=")]
		Assign,
		/// <summary>
		/// The double equal (==) sign
		/// </summary>
		[Description("==")]
		Eq,
		/// <summary>
		/// The tilde equal (~=) sign
		/// </summary>
		[Description("~=")]
		Ne,
		/// <summary>
		/// The lesser than (&lt;) sign
		/// </summary>
		[Description("<")]
		Lt,
		/// <summary>
		/// The lesser than or equal to (&lt;=) sign
		/// </summary>
		[Description("<=")]
		Le,
		/// <summary>
		/// The double less than (&lt;&lt;) sign
		/// </summary>
		[Description("<<")]
		Shl,
		/// <summary>
		/// The greater than (&gt;) sign
		/// </summary>
		[Description(">")]
		Gt,
		/// <summary>
		/// The greater than or equal to (&gt;=) sign
		/// </summary>
		[Description(">=")]
		Ge,
		/// <summary>
		/// The double greater than (&gt;&gt;) sign
		/// </summary>
		[Description(">>")]
		Shr,
		/// <summary>
		/// The colon (:) sign
		/// </summary>
		[Description(":")]
		Colon,
		/// <summary>
		/// The semi-colon (;) sign
		/// </summary>
		[Description(";")]
		SemiColon,
		/// <summary>
		/// The comma (,) sign
		/// </summary>
		[Description(",")]
		Comma,
		/// <summary>
		/// The dot (.) sign
		/// </summary>
		[Description(".")]
		Dot,
		/// <summary>
		/// The dot dot (..) sign
		/// </summary>
		[Description("..")]
		DotDot,
		/// <summary>
		/// The dot dot dot (...) sign
		/// </summary>
		[Description("...")]
		DotDotDot,
		/// <summary>
		/// The hashtag (#) sign
		/// </summary>
		[Description("#")]
		Sharp,
		/// <summary>
		/// The parenthesis opening (() sign
		/// </summary>
		[Description("(")]
		OpenParen,
		/// <summary>
		/// The parenthesis closing ()) sign
		/// </summary>
		[Description(")")]
		CloseParen,
		/// <summary>
		/// The bracket opening ([) sign
		/// </summary>
		[Description("[")]
		OpenBracket,
		/// <summary>
		/// The bracket closing (]) sign
		/// </summary>
		[Description("]")]
		CloseBracket,
		/// <summary>
		/// The brace opening ({) sign
		/// </summary>
		[Description("{")]
		OpenBrace,
		/// <summary>
		/// The brace closing (}) sign
		/// </summary>
		[Description("}")]
		CloseBrace,
		/// <summary>
		/// The double colon (::) sign
		/// </summary>
		[Description("::")]
		DoubleColon,
		/// <summary>
		/// "and" keyword
		/// </summary>
		KwAnd,
		/// <summary>
		/// "break" keyword
		/// </summary>
		KwBreak,
		/// <summary>
		/// "continue" keyword
		/// </summary>
		KwContinue,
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
		KwWhile
	}
}
