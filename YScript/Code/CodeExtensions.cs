using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace YScript.Code
{
	/// <summary>
	/// Extension methods for IScriptCode and TokenId.
	/// </summary>
	public static class CodeExtensions
	{
		/// <summary>
		/// The token names, built on first use
		/// </summary>
		private static IDictionary<TokenId, String> _tokensNames;

		/// <summary>
		/// Builds the token identifier names
		/// </summary>
		/// <returns>A map from TokenId to its name</returns>
		private static IDictionary<TokenId, String> GetTokenIdNames()
		{
			if (_tokensNames == null)
			{
				Dictionary<TokenId, String> dicToken = new Dictionary<TokenId, String>();
				Type tokenIdType = typeof(TokenId);
				foreach (TokenId id in Enum.GetValues(tokenIdType))
				{
					DescriptionAttribute description = (from member in tokenIdType.GetMember(id.ToString())
														from att in member.GetCustomAttributes<DescriptionAttribute>(false)
														select att).FirstOrDefault();
					dicToken[id] = (description != null ? description.Description : id.ToString().Replace("Kw", String.Empty).ToLower());
				}
				_tokensNames = dicToken;
			}
			return _tokensNames;
		}

		/// <summary>
		/// Gets the name of the token identifier.
		/// </summary>
		/// <param name="id">The identifier.</param>
		/// <returns>The token name.</returns>
		public static String GetName(this TokenId id)
		{
			return GetTokenIdNames()[id];
		}

		#region IScriptCode

		/// <summary>
		/// Create a Syntax Error exception.
		/// </summary>
		/// <param name="scriptCode">The script code.</param>
		/// <param name="message">The message.</param>
		/// <param name="near">The information where the token is near the error.</param>
		/// <param name="source">The source in which the error occured.</param>
		/// <param name="position">The position where the error occured.</param>
		/// <returns>The syntax error.</returns>
		public static SyntaxError MakeSyntaxError(this IScriptCode scriptCode, String message, Token? near, String source, Position? position)
		{
			if (near != null)
			{
				return scriptCode.MakeSyntaxError(message, near.Value.Id.GetName(), source, near.Value.StartPos);
			}
			return scriptCode.MakeSyntaxError(message, null, source, position);
		}

		/// <summary>
		/// Create a value encapsulating the integer.
		/// </summary>
		/// <param name="scriptCode">The script code.</param>
		/// <param name="value">The value.</param>
		/// <returns>The script value.</returns>
		public static ScriptValue CreateValue(this IScriptCode scriptCode, Int64 value)
		{
			return scriptCode.Script.CreateValue(value);
		}
		/// <summary>
		/// Create a value encapsulating the number.
		/// </summary>
		/// <param name="scriptCode">The script code.</param>
		/// <param name="value">The value.</param>
		/// <returns>The script value.</returns>
		public static ScriptValue CreateValue(this IScriptCode scriptCode, Double value)
		{
			return scriptCode.Script.CreateValue(value);
		}
		/// <summary>
		/// Create a value encapsulating the string.
		/// </summary>
		/// <param name="scriptCode">The script code.</param>
		/// <param name="value">The value.</param>
		/// <returns>The script value.</returns>
		public static ScriptValue CreateValue(this IScriptCode scriptCode, String value)
		{
			return scriptCode.Script.CreateValue(value);
		}
		#endregion
	}
}
