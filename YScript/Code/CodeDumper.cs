using System;
using System.Collections.Generic;

using YScript.IO;
using YScript.Locales;

namespace YScript.Code
{
	/// <summary>
	/// Dump and Undump code
	/// </summary>
	public class CodeDumper
	{
		/// <summary>
		/// The file format
		/// </summary>
		public const byte FileFormat = 1;
		/// <summary>
		/// The check data
		/// </summary>
		private const string CheckData = "";
		/// <summary>
		/// The check integer
		/// </summary>
		private const long CheckInt = 22136;
		/// <summary>
		/// The check number
		/// </summary>
		private const double CheckNum = 370.5;

		#region Dump

		/// <summary>
		/// Dump the function debug information
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void DumpDebug(DumpContext ctx, ScriptFunction func)
		{
			Int32 n = (ctx.Strip ? 0 : func.Lines.Count);
			ctx.DumpInt32(n);
			if (n > 0)
			{
				foreach (KeyValuePair<Int32, Int32> pair in func.Lines)
				{
					ctx.DumpInt32(pair.Key)
						.DumpInt32(pair.Value);
				}
			}

			n = ctx.Strip ? 0 : func.LocalVars.Count;
			ctx.DumpInt32(n);
			for (Int32 i = 0; i < n; i++)
			{
				LocalVar localVar = func.LocalVars[i];
				ctx.DumpString(localVar.Name)
					.DumpInt32(localVar.StartPC)
					.DumpInt32(localVar.EndPC);
			}

			n = ctx.Strip ? 0 : func.UpValues.Count;
			ctx.DumpInt32(n);
			for (Int32 i = 0; i < n; i++)
			{
				ctx.DumpString(func.UpValues[i].Name);
			}

			n = ctx.Strip ? 0 : func.Labels.Count;
			ctx.DumpInt32(n);
			if (n > 0)
			{
				foreach (KeyValuePair<String, Int32> pair in func.Labels)
				{
					ctx.DumpString(pair.Key)
						.DumpInt32(pair.Value);
				}
			}
		}
		/// <summary>
		/// Dump the functions in a function.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void DumpFunctions(DumpContext ctx, ScriptFunction func)
		{
			ctx.DumpInt32(func.Functions.Count);
			foreach (ScriptFunction f in func.Functions)
			{
				DumpFunction(ctx, f, func.Source);
			}
		}
		/// <summary>
		/// Dump the up values used by a function.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void DumpUpValues(DumpContext ctx, ScriptFunction func)
		{
			ctx.DumpInt32(func.UpValues.Count);
			foreach (UpValueDef def in func.UpValues)
			{
				ctx.DumpByte(def.Index)
					.DumpByte(def.InStack ? 1 : 0);
			}
		}
		/// <summary>
		/// Dump the constants in a function.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void DumpConstants(DumpContext ctx, ScriptFunction func)
		{
			ctx.DumpInt32(func.Constants.Count);
			foreach (ScriptValue val in func.Constants)
			{
				ScriptValueType vtype = val.ValueType;
				ctx.DumpByte((Byte)vtype);
				switch (vtype)
				{
					case ScriptValueType.Float:
						ctx.DumpNumber(val.AsFloat().Value);
						break;
					case ScriptValueType.Integer:
						ctx.DumpInteger(val.AsInt().Value);
						break;
					case ScriptValueType.String:
						ctx.DumpString(val.AsString());
						break;
				}
			}
		}
		/// <summary>
		/// Dump a function code.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void DumpCode(DumpContext ctx, ScriptFunction func)
		{
			ctx.DumpInt32(func.Code.Count);
			ctx.DumpArray(func.Code);
		}
		/// <summary>
		/// Dump a function
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		/// <param name="source">The source script.</param>
		protected void DumpFunction(DumpContext ctx, ScriptFunction func, String source)
		{
			if (ctx.Strip || func.Source == source)
			{
				ctx.DumpString(null);
			}
			else
			{
				ctx.DumpString(func.Source);
			}
			ctx.DumpString(func.Name);
			ctx.DumpInt32(func.StartLine)
				.DumpInt32(func.EndLine);
			ctx.DumpByte(func.ParamsCount)
				.DumpByte(func.IsVarArgs ? 1 : 0);
			ctx.DumpByte(func.Registers);
			DumpCode(ctx, func);
			DumpConstants(ctx, func);
			DumpUpValues(ctx, func);
			DumpFunctions(ctx, func);
			DumpDebug(ctx, func);
		}
		/// <summary>
		/// Dump the header.
		/// </summary>
		/// <param name="ctx">The context.</param>
		protected void DumpHeader(DumpContext ctx)
		{
			ctx.DumpLiteral(ctx.Script.Signature)
				.DumpVersion(ctx.Script.Version);
			// format
			ctx.DumpByte(FileFormat);
			// data used to detect most common conversion errors
			ctx.DumpLiteral(CheckData);
			// sizeof(Instruction)
			ctx.DumpByte((Byte)sizeof(Int32));
			// sizeof(Int64)
			ctx.DumpByte((Byte)sizeof(Int64));
			// sizeof(Double)
			ctx.DumpByte((Byte)sizeof(Double));
			// integer format used to check integer size
			ctx.DumpInteger(CheckInt);
			// number format used to check number size
			ctx.DumpNumber(CheckNum);
		}
		/// <summary>
		/// Dump a code in a writer.
		/// </summary>
		/// <param name="script">The script.</param>
		/// <param name="func">The function.</param>
		/// <param name="output">The output stream.</param>
		/// <param name="strip">true to strip, false otherwise.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="script"/> is null
		/// or
		/// <paramref name="func"/> is null
		/// or
		/// <paramref name="output"/> is null
		/// </exception>
		public void Dump(IScript script, ScriptFunction func, IBinaryWriter output, Boolean strip)
		{
			if (script == null)
			{
				throw new ArgumentNullException("script");
			}
			if (func == null)
			{
				throw new ArgumentNullException("func");
			}
			if (output == null)
			{
				throw new ArgumentNullException("output");
			}
			DumpContext ctx = new DumpContext()
			{
				Script = script,
				Writer = output,
				Strip = strip
			};
			DumpHeader(ctx);

			DumpFunction(ctx, func, null);
		}

		#endregion

		#region UnDump

		/// <summary>
		/// Load the debug information of a function.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void LoadDebug(UnDumpContext ctx, ScriptFunction func)
		{
			Int32 n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				Int32 key = ctx.ReadInt32();
				Int32 val = ctx.ReadInt32();
				func.Lines[key] = val;
			}

			n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				LocalVar lvar = new LocalVar();
				func.LocalVars.Add(lvar);
				lvar.Name = ctx.ReadString();
				lvar.StartPC = ctx.ReadInt32();
				lvar.EndPC = ctx.ReadInt32();
			}

			n = ctx.ReadInt32();
			if (n > func.UpValues.Count)
			{
				throw ctx.MakeError(SR.Err_UnDumpBinaryCorrupted);
			}
			for (Int32 i = 0; i < n; i++)
			{
				func.UpValues[i].Name = ctx.ReadString();
			}

			n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				String key = ctx.ReadString();
				Int32 val = ctx.ReadInt32();
				func.Labels[key] = val;
			}
		}
		/// <summary>
		/// Load the functions.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void LoadFunctions(UnDumpContext ctx, ScriptFunction func)
		{
			Int32 n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				ScriptFunction f = new ScriptFunction();
				func.Functions.Add(f);
				LoadFunction(ctx, f, func.Source);
			}
		}
		/// <summary>
		/// Load the up values.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void LoadUpValues(UnDumpContext ctx, ScriptFunction func)
		{
			Int32 n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				UpValueDef def = new UpValueDef();
				func.UpValues.Add(def);
				def.Index = ctx.ReadByte();
				def.InStack = ctx.ReadByte() != 0;
			}
		}
		/// <summary>
		/// Load the constants.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void LoadConstants(UnDumpContext ctx, ScriptFunction func)
		{
			Int32 n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				ScriptValueType stype = (ScriptValueType)ctx.ReadByte();
				switch (stype)
				{
					case ScriptValueType.False:
						func.Constants.Add(ScriptValue.False);
						break;
					case ScriptValueType.True:
						func.Constants.Add(ScriptValue.True);
						break;
					case ScriptValueType.Integer:
						func.Constants.Add(ctx.Script.CreateValue(ctx.ReadInteger()));
						break;
					case ScriptValueType.Float:
						func.Constants.Add(ctx.Script.CreateValue(ctx.ReadNumber()));
						break;
					case ScriptValueType.String:
						func.Constants.Add(ctx.Script.CreateValue(ctx.ReadString()));
						break;
					default:
						func.Constants.Add(ScriptValue.Nil);
						break;
				}
			}
		}
		/// <summary>
		/// Load the code of a function.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		protected void LoadCode(UnDumpContext ctx, ScriptFunction func)
		{
			Int32 n = ctx.ReadInt32();
			for (Int32 i = 0; i < n; i++)
			{
				func.Code.Add(ctx.ReadUInt32());
			}
		}
		/// <summary>
		/// Load a function
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="func">The function.</param>
		/// <param name="source">The source script.</param>
		protected void LoadFunction(UnDumpContext ctx, ScriptFunction func, String source)
		{
			func.Source = ctx.ReadString();
			if (String.IsNullOrEmpty(func.Source))
			{
				func.Source = source;
			}
			func.Id = Guid.NewGuid().ToString();
			func.Name = ctx.ReadString();
			func.StartLine = ctx.ReadInt32();
			func.EndLine = ctx.ReadInt32();
			func.ParamsCount = ctx.ReadByte();
			func.IsVarArgs = ctx.ReadByte() != 0;
			func.Registers = ctx.ReadByte();

			LoadCode(ctx, func);
			LoadConstants(ctx, func);
			LoadUpValues(ctx, func);
			LoadFunctions(ctx, func);
			LoadDebug(ctx, func);
		}
		/// <summary>
		/// Check the header of an undump file.
		/// </summary>
		/// <param name="ctx">The context.</param>
		/// <param name="firstCharRead">if set to <c>true</c> [first character read].</param>
		protected void CheckHeader(UnDumpContext ctx, Boolean firstCharRead)
		{
			String signature = (firstCharRead ? ctx.Script.Signature.Substring(1) : ctx.Script.Signature);

			ctx.CheckLiteral(signature, SR.Err_UnDumpNotBinaryChunk);
			if (ctx.ReadVersion() != ctx.Script.Version)
			{
				throw ctx.MakeError(SR.Err_UnDumpVersionMismatch);
			}
			if (ctx.ReadByte() != FileFormat)
			{
				throw ctx.MakeError(SR.Err_UnDumpFormatMismatch);
			}
			ctx.CheckLiteral(CheckData, SR.Err_UnDumpBinaryCorrupted)
				.CheckSize(sizeof(Int32), "instruction")
				.CheckSize(sizeof(Int64), "integer")
				.CheckSize(sizeof(Double), "number");
			if (ctx.ReadInteger() != CheckInt)
			{
				throw ctx.MakeError(SR.Err_UnDumpIntegerFormatMismatch);
			}

			if (ctx.ReadNumber() != CheckNum)
			{
				throw ctx.MakeError(SR.Err_UnDumpNumberFormatMismatch);
			}
		}
		/// <summary>
		/// Undump a script function.
		/// </summary>
		/// <param name="script">The script.</param>
		/// <param name="input">The input.</param>
		/// <param name="name">The name.</param>
		/// <param name="firstCharRead">if set to <c>true</c> first character was read.</param>
		/// <returns>The loaded script function.</returns>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="script"/> is null
		/// or
		/// <paramref name="input"/> is null
		/// </exception>
		public ScriptFunction UnDump(IScript script, IBinaryReader input, String name, Boolean firstCharRead)
		{
			if (script == null)
			{
				throw new ArgumentNullException("script");
			}
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}

			UnDumpContext ctx = new UnDumpContext()
			{
				Script = script,
				Reader = input
			};
			if (String.IsNullOrEmpty(name))
			{
				ctx.Name = name;
			}
			else if (name[0] == '@' || name[0] == '=')
			{
				ctx.Name = name.Substring(1);
			}
			else if (name[0] == script.Signature[0])
			{
				ctx.Name = "binary string";
			}
			else
			{
				ctx.Name = name;
			}
			CheckHeader(ctx, firstCharRead);

			ScriptFunction func = new ScriptFunction();
			LoadFunction(ctx, func, null);

			return func;
		}

		#endregion

		#region Contexts

		/// <summary>
		/// Context used while dumping code.
		/// </summary>
		protected class DumpContext
		{
			/// <summary>
			/// Gets the script.
			/// </summary>
			public IScript Script { get; internal set; }
			/// <summary>
			/// Gets or sets the writer.
			/// </summary>
			public IBinaryWriter Writer { get; set; }
			/// <summary>
			/// Gets or sets a value indicating whether the debug information is stripped.
			/// </summary>
			public Boolean Strip { get; set; }

			/// <summary>
			/// Dump the characters of a literal.
			/// </summary>
			/// <param name="str">The literal.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpLiteral(String str)
			{
				Writer.Write(str.ToCharArray());
				return this;
			}
			/// <summary>
			/// Dump a string, null is written as an empty string.
			/// </summary>
			/// <param name="str">The string.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpString(String str)
			{
				Writer.Write(str ?? String.Empty);
				return this;
			}
			/// <summary>
			/// Dump a version.
			/// </summary>
			/// <param name="version">The version.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpVersion(Version version)
			{
				Writer.Write((Byte)version.Major);
				Writer.Write((Byte)version.Minor);
				Writer.Write((Byte)version.Build);
				Writer.Write((Byte)version.Revision);
				return this;
			}
			/// <summary>
			/// Dump a byte.
			/// </summary>
			/// <param name="b">The byte.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpByte(Byte b)
			{
				Writer.Write(b);
				return this;
			}
			/// <summary>
			/// Dump an integer as a byte.
			/// </summary>
			/// <param name="b">The value.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpByte(Int32 b)
			{
				Writer.Write((Byte)b);
				return this;
			}
			/// <summary>
			/// Dump an integer.
			/// </summary>
			/// <param name="i">The integer.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpInteger(Int64 i)
			{
				Writer.Write(i);
				return this;
			}
			/// <summary>
			/// Dump a number.
			/// </summary>
			/// <param name="d">The number.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpNumber(Double d)
			{
				Writer.Write(d);
				return this;
			}
			/// <summary>
			/// Dump a 32 bits integer.
			/// </summary>
			/// <param name="i">The integer.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpInt32(Int32 i)
			{
				Writer.Write(i);
				return this;
			}
			/// <summary>
			/// Dump an array of instructions.
			/// </summary>
			/// <param name="val">The instructions.</param>
			/// <returns>The context.</returns>
			public DumpContext DumpArray(IList<UInt32> val)
			{
				foreach (UInt32 instruction in val)
				{
					Writer.Write((Int32)instruction);
				}
				return this;
			}
		}

		/// <summary>
		/// Context used while undumping code.
		/// </summary>
		protected class UnDumpContext
		{
			/// <summary>
			/// Gets the script.
			/// </summary>
			public IScript Script { get; internal set; }
			/// <summary>
			/// Gets or sets the reader.
			/// </summary>
			public IBinaryReader Reader { get; set; }
			/// <summary>
			/// Gets or sets the chunk name.
			/// </summary>
			public String Name { get; set; }

			/// <summary>
			/// Create a bad binary format error.
			/// </summary>
			/// <param name="why">The reason.</param>
			/// <returns>The syntax error.</returns>
			public SyntaxError MakeError(String why)
			{
				return new SyntaxError(String.Format(SR.Err_UnDumpBadBinaryFormat, Name, why), null);
			}
			/// <summary>
			/// Read a literal.
			/// </summary>
			/// <param name="size">The number of characters.</param>
			/// <returns>The literal.</returns>
			public String ReadLiteral(Int32 size)
			{
				return new String(Reader.ReadChars(size));
			}
			/// <summary>
			/// Check that the next literal is the expected one.
			/// </summary>
			/// <param name="str">The expected literal.</param>
			/// <param name="errMessage">The error message.</param>
			/// <returns>The context.</returns>
			public UnDumpContext CheckLiteral(String str, String errMessage)
			{
				if (!String.Equals(ReadLiteral(str.Length), str))
				{
					throw MakeError(errMessage);
				}
				return this;
			}
			/// <summary>
			/// Read a version.
			/// </summary>
			/// <returns>The version.</returns>
			public Version ReadVersion()
			{
				return new Version(Reader.ReadByte(), Reader.ReadByte(), Reader.ReadByte(), Reader.ReadByte());
			}
			/// <summary>
			/// Read a byte.
			/// </summary>
			/// <returns>The byte.</returns>
			public Byte ReadByte()
			{
				return Reader.ReadByte();
			}
			/// <summary>
			/// Check that the next byte is the expected size of a type.
			/// </summary>
			/// <param name="size">The expected size.</param>
			/// <param name="typeName">The type name.</param>
			/// <returns>The context.</returns>
			public UnDumpContext CheckSize(Byte size, String typeName)
			{
				if (ReadByte() != size)
				{
					throw MakeError(String.Format(SR.Err_UnDumpSizeMismatch, typeName));
				}
				return this;
			}
			/// <summary>
			/// Read an integer.
			/// </summary>
			/// <returns>The integer.</returns>
			public Int64 ReadInteger()
			{
				return Reader.ReadInt64();
			}
			/// <summary>
			/// Read a 32 bits integer.
			/// </summary>
			/// <returns>The integer.</returns>
			public Int32 ReadInt32()
			{
				return Reader.ReadInt32();
			}
			/// <summary>
			/// Read a 32 bits unsigned integer.
			/// </summary>
			/// <returns>The integer.</returns>
			public UInt32 ReadUInt32()
			{
				return Reader.ReadUInt32();
			}
			/// <summary>
			/// Read a number.
			/// </summary>
			/// <returns>The number.</returns>
			public Double ReadNumber()
			{
				return Reader.ReadDouble();
			}
			/// <summary>
			/// Read a string.
			/// </summary>
			/// <returns>The string.</returns>
			public String ReadString()
			{
				return Reader.ReadString();
			}
		}

		#endregion
	}
}
