using System;
using System.ComponentModel;

namespace YScript.Code
{
    /// <summary>
    /// Token kinds; the Description text is the token's display form in messages.
    /// </summary>
    public enum TokenId
    {
        /// <summary>
        /// Order matters only where code compares or casts these values; adding members in the
        /// middle shifts every later value.
        /// </summary>
        [Description("<EOF>")]
        EOF,
        [Description("<integer>")]
        Integer,
        [Description("<number>")]
        Number,
        [Description("<string>")]
        String,
        [Description("<ident>")]
        Ident,
        [Description("+")]
        Plus,
        [Description("-")]
        Minus,
        [Description("*")]
        Star,
        [Description("/")]
        Slash,
        /// <summary>
        /// Two slashes form one token, separate from Slash.
        /// </summary>
        [Description("//")]
        SlashSlash,
        [Description("^")]
        Pow,
        [Description("%")]
        Modulo,
        [Description("&")]
        And,
        [Description("|")]
        Or,
        [Description("~")]
        Tilde,
        [Description("=")]
        Assign,
        [Description("==")]
        Eq,
        /// <summary>
        /// Not-equal is spelled with a tilde, so Tilde alone is a separate token.
        /// </summary>
        [Description("~=")]
        Ne,
        [Description("<")]
        Lt,
        [Description("<=")]
        Le,
        [Description("<<")]
        Shl,
        [Description(">")]
        Gt,
        [Description(">=")]
        Ge,
        [Description(">>")]
        Shr,
        [Description(":")]
        Colon,
        [Description(";")]
        SemiColon,
        [Description(",")]
        Comma,
        [Description(".")]
        Dot,
        /// <summary>
        /// Two and three dots are separate tokens from Dot.
        /// </summary>
        [Description("..")]
        DotDot,
        [Description("...")]
        DotDotDot,
        [Description("#")]
        Sharp,
        [Description("(")]
        OpenParent,
        [Description(")")]
        CloseParent,
        [Description("[")]
        OpenBracket,
        [Description("]")]
        CloseBracket,
        [Description("{")]
        OpenRounded,
        [Description("}")]
        CloseRounded,
        /// <summary>
        /// Two colons form one token, separate from Colon.
        /// </summary>
        [Description("::")]
        DoubleColon,
        /// <summary>
        /// Keyword members have no Description, so any display of them must be built from the
        /// member name.
        /// </summary>
        KwAnd,
        KwBreak,
        KwContinue,
        KwDo,
        KwElse,
        KwElseIf,
        KwEnd,
        KwFalse,
        KwFor,
        KwFunction,
        KwGoto,
        KwIf,
        KwIn,
        KwLocal,
        KwNil,
        KwNot,
        KwOr,
        KwRepeat,
        KwReturn,
        KwThen,
        KwTrue,
        KwUntil,
        KwWhile
    }
}
