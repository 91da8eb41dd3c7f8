using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace YScript.Code
{
	/// <summary>
	/// Each Include flag switches one kind of output on or off, and UseFunctionIndex prints "#n"
	/// indexes in place of function Ids.
	/// </summary>
	public class CodeDecompiler
	{
		public bool IncludeRemarks { get; set; } = true;
		public bool IncludeLabels { get; set; } = true;
		public bool IncludeLineNumbers { get; set; } = true;
		public bool IncludeFunctionHeader { get; set; } = true;
		public bool UseFunctionIndex { get; set; } = false;

		protected class DumpContext
		{
			public TextWriter Output { get; set; }
			public int FunctionCount { get; set; } = 0;
			public Dictionary<string, string> FunctionIndexes { get; } = new Dictionary<string, string>();
		}

		/// <summary>
		/// A label maps a name to an address, so several names can point at the same pc.
		/// </summary>
		protected IEnumerable<string> GetLabelsForAddress(ScriptFunction function, int pc)
		{
			return function.Labels
					.Where(l => l.Value == pc)
					.Select(l => l.Key);
		}

		/// <summary>
		/// Uses the local variable name when there is one, because parameters take the first local
		/// slots; otherwise builds a 1-based placeholder, e.g. arg 2 with one local gives "(arg3)".
		/// </summary>
		protected string FindArgName(ScriptFunction function, int arg)
		{
			if (function.LocalVars.Count > arg)
				return function.LocalVars[arg].Name;
			else
				return String.Format("(arg{0})", arg + 1);
		}

		/// <summary>
		/// With two params and varargs this gives "function f(a,b,...)"; with none it gives
		/// "function f(...)". The root function, index "#0", is always named main.
		/// </summary>
		protected string BuildFunctionSignature(DumpContext ctx, ScriptFunction function)
		{
			var varargs = function.IsVarArgs ?
				(function.ParamsCount > 0 ? ",..." : "...")
				: string.Empty;

			var args = Enumerable.Range(0, function.ParamsCount)
				.Select(i => FindArgName(function, i));

			var name = ctx.FunctionIndexes[function.Id] == "#0" ? "main" : function.Name;

			return "function " + name + "(" + string.Join(",", args) + varargs + ")";
		}

		protected string BuildFunctionId(DumpContext ctx, ScriptFunction function)
		{
			if (UseFunctionIndex)
				return ctx.FunctionIndexes[function.Id];
			else
				return function.Id;
		}

		/// <summary>
		/// Adds a ";" comment after an instruction that names the operands where it can: local
		/// variables, constants, upvalues, jump targets, nested functions and argument or result
		/// counts.
		/// </summary>
		protected void BuildRemarks(DumpContext ctx, ScriptFunction function, Instruction instr, StringBuilder buffer, int pc)
		{
			if (!IncludeRemarks)
				return;

			var idef = InstructionDefinition.GetDefinition(instr);

			// Returns the first description that fits the operand, or null; the order of the
			// checks decides which wins. A register with no live local falls through to the later
			// checks.
			string BuildRemark(InstructionFormat format, InstrOperandType oType, int value)
			{
				if (idef.Use(format))
				{
					if (oType == InstrOperandType.Register)
					{

						// Local lookup depends on pc, because a register holds different locals
						// over different ranges.
						var localVar = function.FindLocalVar(value, pc);

						if (localVar != null)
							return localVar.Name;
					}

					if (oType == InstrOperandType.Constant && function.Constants.Count > value)
					{
						return function.Constants[value].ToString();
					}

					if (oType == InstrOperandType.UpValue && function.UpValues.Count > value)
					{
						return function.UpValues[value].Name;
					}


					// When K is set, the C operand indexes a constant rather than a register.
					if (format == InstructionFormat.C &&
						oType == InstrOperandType.RegisterConst &&
						instr.K &&
						function.Constants.Count > instr.C)
					{
						return function.Constants[instr.C].ToString();
					}


					if (oType == InstrOperandType.Jump)
					{
						// Loop jumps count backwards: ForLoop at pc 10 with value 3 targets 8,
						// while other jumps at pc 10 with value 3 target 14.
						int jmpTarget = instr.OpCode == OpCode.ForLoop || instr.OpCode == OpCode.IForLoop ? pc - value + 1 : pc + 1 + value;
						if (IncludeLabels)
						{
							var labels = GetLabelsForAddress(function, jmpTarget).ToArray();
							if (labels.Length != 0)
								return String.Format(" to {0} (pc {1})", string.Join(", ", labels), jmpTarget);
						}

						return String.Format(" to pc {0}", jmpTarget);
					}

					if (oType == InstrOperandType.Function)
					{
						var fun = function.Functions[value];
						return BuildFunctionSignature(ctx, fun) + " @ " + BuildFunctionId(ctx, fun);
					}


					if (format == InstructionFormat.A && instr.OpCode == OpCode.Return0
						)
					{
						return "0 out";
					}

					if (format == InstructionFormat.A && instr.OpCode == OpCode.Return1
						)
					{
						return "1 out";
					}

					if (format == InstructionFormat.B &&
						instr.OpCode == OpCode.Call
						)
					{
						// B holds the argument count plus one, so B=0 gives -1, shown as "all" (up
						// to the stack top). K adds a self argument.
						var argCount = value - 1;
						return (instr.K ? "(self) + " : string.Empty) + (argCount < 0 ? "all" : argCount.ToString()) + " in";
					}

					if (format == InstructionFormat.B &&
						instr.OpCode == OpCode.CallM
						)
					{
						// CallM counts self inside B, so two are subtracted.
						var argCount = value - 2;
						return "(self) + " + (argCount < 0 ? "all" : argCount.ToString()) + " in";
					}

					if ((format == InstructionFormat.B && instr.OpCode == OpCode.Return) ||
						(format == InstructionFormat.C && (instr.OpCode == OpCode.Call || instr.OpCode == OpCode.CallM || instr.OpCode == OpCode.VarArg)))
					{
						// Result counts are biased by one the same way: 0 means "all", 3 means "2
						// out".
						return (value == 0 ? "all" : (value - 1).ToString()) + " out";
					}

				}

				return null;
			}

			string BuildRemarkK(InstrKOperandType kType, bool kValue)
			{
				if (idef.Use(InstructionFormat.K))
				{
					if (kValue && kType == InstrKOperandType.Flip)
						return "(flipped)";
				}

				return null;
			}

			// Each column takes the first format the instruction uses, e.g. A, and falls back to
			// Ax only when A gives no remark.
			var remA =
				BuildRemark(InstructionFormat.A, idef.A, instr.A) ??
				BuildRemark(InstructionFormat.Ax, idef.Ax, instr.Ax);

			var remB =
				BuildRemark(InstructionFormat.B, idef.B, instr.B) ??
				BuildRemark(InstructionFormat.Bx, idef.Bx, instr.Bx) ??
				BuildRemark(InstructionFormat.sBx, idef.SBx, instr.SBx) ??
				BuildRemark(InstructionFormat.sB, idef.SB, instr.SB);

			var remC =
				BuildRemark(InstructionFormat.C, idef.C, instr.C) ??
				BuildRemark(InstructionFormat.sC, idef.SC, instr.SC);

			var remJ = BuildRemark(InstructionFormat.sJ, idef.SJ, instr.SJ);

			var remK = BuildRemarkK(idef.K, instr.K);


			// Composite the remarks in the buffer
			if (remC != null)
			{
				buffer.Append(" ;")
					.AppendFormat(" {0}", remA ?? "-")
					.AppendFormat(" {0}", remB ?? "-")
					.AppendFormat(" {0}", remC)
					.AppendFormat("{0}", remJ)
					.AppendFormat(" {0}", remK);
			}
			else if (remB != null)
			{
				buffer.Append(" ;")
					.AppendFormat(" {0}", remA ?? "-")
					.AppendFormat(" {0}", remB)
					.AppendFormat("{0}", remJ)
					.AppendFormat(" {0}", remK);
			}
			else if (remA != null)
			{
				buffer.Append(" ;")
					.AppendFormat(" {0}", remA)
					.AppendFormat("{0}", remJ)
					.AppendFormat(" {0}", remK);
			}
			else if (remJ != null)
			{
				buffer.Append(" ;")
					.AppendFormat("{0}", remJ)
					.AppendFormat(" {0}", remK);
			}
			else if (remK != null)
			{
				buffer.Append(" ;")
					.AppendFormat(" {0}", remK);
			}

		}

		/// <summary>
		/// Writes each operand the instruction uses in a 5-wide left-aligned column, then pads up
		/// to three columns so the K flag always lands in the same place.
		/// </summary>
		protected void DecompileArgs(DumpContext ctx, ScriptFunction function, Instruction instr, StringBuilder buffer)
		{
			var idef = InstructionDefinition.GetDefinition(instr);

			int numArgs = 0;

			if (idef.Use(InstructionFormat.A))
			{
				buffer.Append(string.Format("{0,-5}", instr.A));
				numArgs++;
			}

			if (idef.Use(InstructionFormat.B))
			{
				buffer.Append(string.Format("{0,-5}", instr.B));
				numArgs++;
			}
			if (idef.Use(InstructionFormat.sB))
			{
				buffer.Append(string.Format("{0,-5}", instr.SB));
				numArgs++;
			}

			if (idef.Use(InstructionFormat.C))
			{
				buffer.Append(string.Format("{0,-5}", instr.C));
				numArgs++;
			}
			if (idef.Use(InstructionFormat.sC))
			{
				buffer.Append(string.Format("{0,-5}", instr.SC));
				numArgs++;
			}

			if (idef.Use(InstructionFormat.Bx))
			{
				buffer.Append(string.Format("{0,-5}", instr.Bx));
				numArgs++;
			}
			if (idef.Use(InstructionFormat.sBx))
			{
				buffer.Append(string.Format("{0,-5}", instr.SBx));
				numArgs++;
			}

			if (idef.Use(InstructionFormat.Ax))
			{
				buffer.Append(string.Format("{0,-5}", instr.Ax));
				numArgs++;
			}

			if (idef.Use(InstructionFormat.sJ))
			{
				buffer.Append(string.Format("{0,-5}", instr.SJ));
				numArgs++;
			}

			buffer.Append(' ', 5 * (3 - numArgs));

			// K is shown as t/f for boolean values, m for a method call, k otherwise, or as a
			// space, so the column width stays the same.
			if (idef.Use(InstructionFormat.K))
			{
				if (idef.K == InstrKOperandType.Value)
					buffer.Append(instr.K ? 't' : 'f');
				else if (idef.K == InstrKOperandType.Method)
					buffer.Append(instr.K ? 'm' : ' ');
				else
					buffer.Append(instr.K ? 'k' : ' ');
			}
			else
				buffer.Append(' ');
		}

		protected void DecompileFunction(DumpContext ctx, ScriptFunction function)
		{
			// The post-increment makes the first function written the main one; any function with
			// StartLine 0 is treated as main too.
			bool isMain = ctx.FunctionCount++ == 0 || function.StartLine == 0;

			if (IncludeFunctionHeader)
			{
				if (isMain)
					ctx.Output.Write("; main");
				else
					ctx.Output.Write("; function " + function.Name);

				ctx.Output.Write(
					String.Format(" <{0}:{1},{2}> ({3} instructions at {4})",
					function.Source,
					function.StartLine,
					function.EndLine,
					function.Code.Count,
					BuildFunctionId(ctx, function))
					);
				if (IncludeLineNumbers && function.StartLine > 0 && function.EndLine >= function.StartLine)
				{
					ctx.Output.Write(String.Format(", from line {0} to {1} ({2} lines)",
						function.StartLine, function.EndLine, (function.EndLine - function.StartLine + 1)));
				}
				ctx.Output.WriteLine();

				ctx.Output.WriteLine(String.Format("; {0}{1} params, {2} slots, {3} locals, {4} upvalues, {5} consts, {6} functions",
					function.ParamsCount, function.IsVarArgs ? "+" : string.Empty,
					function.Registers,
					function.LocalVars.Count,
					function.UpValues.Count,
					function.Constants.Count,
					function.Functions.Count));
			}


			ctx.Output.Write(BuildFunctionSignature(ctx, function));

			int sline = function.StartLine;
			int eline = function.EndLine;
			// Chunks report start line 0; they start at 1 when there is an end line.
			if (sline == 0) sline = eline > 0 ? 1 : 0;

			ctx.Output.WriteLine(String.Format(" -- line {0} through {1} @ {2}",
				sline, eline, BuildFunctionId(ctx, function)));


			var lineBuffer = new StringBuilder();

			ctx.Output.WriteLine("; .code");

			int address = 0;
			int lastLineWritten = 0;

			foreach (var iValue in function.Code)
			{
				var instr = (Instruction)iValue;

				if (IncludeLineNumbers)
				{
					// A "; line" marker is written only when the source line moves past the
					// highest line already written, so jumps back to earlier lines add no repeat
					// markers. A negative line means no line is known.
					int line = function.FindLineOfAddress(address);

					if (line >= 0 && line > lastLineWritten)
					{
						ctx.Output.WriteLine(String.Format("; line {0}", line));
						lastLineWritten = line;
					}
				}

				if (IncludeLabels)
				{
					var labels = GetLabelsForAddress(function, address).ToArray();
					if (labels.Length != 0)
						ctx.Output.WriteLine("; :" + string.Join(", :", labels));
				}

				lineBuffer.Clear();

				// Address is zero-padded to six digits and the upper-cased opcode padded to 12
				// characters. Trim later strips unused padding from the end of the line.
				lineBuffer.Append(string.Format("{0:D6} {1,-12}",
					address,
					instr.OpCode.ToString().ToUpper()));


				DecompileArgs(ctx, function, instr, lineBuffer);
				BuildRemarks(ctx, function, instr, lineBuffer, address);


				ctx.Output.WriteLine(lineBuffer.ToString().Trim());
				address += 1;
			}

			// Each table is written only when it has entries. Locals list their pc range, and
			// upvalues list their InStack flag and index.
			if (function.LocalVars.Count > 0)
			{


				ctx.Output.WriteLine("; .locals");
				int llidx = 0;
				foreach (var v in function.LocalVars)
				{
					ctx.Output.WriteLine(String.Format(
						"{0:D6} {1,-15} {2,-6} {3,-6}",
						llidx++,
						v.Name,
						v.StartPC,
						v.EndPC).Trim());
				}


			}


			if (function.UpValues.Count > 0)
			{


				ctx.Output.WriteLine("; .upvalues");
				int uvidx = 0;
				foreach (var v in function.UpValues)
				{
					ctx.Output.WriteLine(String.Format(
						"{0:D6} {1,-15} {2,-10} {3,-10}",
						uvidx++,
						v.Name,
						v.InStack,
						v.Index).Trim());
				}


			}

			if (function.Constants.Count > 0)
			{
				ctx.Output.WriteLine("; .consts");
				int ccidx = 0;
				foreach (var v in function.Constants)
				{
					// Merge Boolean types
					var type = (v.ValueType == ScriptValueType.True || v.ValueType == ScriptValueType.False)
						? ScriptValueType.Boolean : v.ValueType;

					ctx.Output.WriteLine(String.Format(
						"{0:D6} {1,-10} {2}",
						ccidx++,
						type.ToString().ToLower(),
						v.ToString()).Trim());
				}
			}

			ctx.Output.WriteLine("end");


			// Children are written after the parent's "end", separated by a blank line, in the
			// same pre-order used by BuildFunctionIndexes.
			foreach (var fn in function.Functions)
			{
				ctx.Output.WriteLine();
				DecompileFunction(ctx, fn);
			}
		}

		/// <summary>
		/// A function with no Id is given one here, so this changes the tree. The index is the map
		/// size before insertion, so the root gets "#0" and later functions in pre-order get "#1",
		/// "#2" and so on.
		/// </summary>
		protected void BuildFunctionIndexes(DumpContext ctx, ScriptFunction function)
		{
			if (String.IsNullOrEmpty(function.Id))
				function.Id = String.Format("#{0}", ctx.FunctionIndexes.Count);

			ctx.FunctionIndexes[function.Id] = String.Format("#{0}", ctx.FunctionIndexes.Count);

			foreach (var fn in function.Functions)
			{
				BuildFunctionIndexes(ctx, fn);
			}
		}

		public void Decompile(ScriptFunction function, TextWriter output)
		{
			if (function == null)
				throw new ArgumentNullException(nameof(function));
			if (output == null)
				throw new ArgumentNullException(nameof(output));

			var ctx = new DumpContext()
			{
				Output = output,
				FunctionCount = 0
			};

			BuildFunctionIndexes(ctx, function);
			DecompileFunction(ctx, function);
		}

		/// <summary>
		/// The writer is disposed before the buffer is read, and the whole listing is returned as a
		/// single string.
		/// </summary>
		public string Decompile(ScriptFunction function)
		{
			var buffer = new StringBuilder();

			using (var writer = new StringWriter(buffer))
			{
				Decompile(function, writer);
			}

			return buffer.ToString();
		}
	}
}
