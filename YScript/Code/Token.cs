using YScript.IO;

namespace YScript.Code
{
	/// <summary>
	/// A structure representing a lexical token
	/// </summary>
	public struct Token
	{
		/// <summary>
		/// Gets or sets the token id.
		/// </summary>
		/// <value>
		/// The token id.
		/// </value>
		public TokenId Id { get; set; }
		/// <summary>
		/// Gets or sets the start position of the token.
		/// </summary>
		/// <value>
		/// The start position position.
		/// </value>
		public Position StartPos { get; set; }
		/// <summary>
		/// Gets or sets the integer value (when Id is an integer)
		/// </summary>
		/// <value>
		/// The integer value.
		/// </value>
		public long IntValue { get; set; }

		/// <summary>
		/// Gets or sets the double value (when Id is a number)
		/// </summary>
		/// <value>
		/// The number value.
		/// </value>
		public double NumberValue { get; set; }
		/// <summary>
		/// Gets or sets the string value (when id is a string or an identifier).
		/// </summary>
		/// <value>
		/// The string value.
		/// </value>
		public string StringValue { get; set; }
	}
}
