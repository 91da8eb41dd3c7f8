/*
 * Builds the bytecode of one ScriptFunction by appending encoded Instruction words to
 * Function.Code. Most Emit methods first record the source line for the address about to be
 * filled, then return the new instruction's address. Forward jumps go through JumpReference
 * objects: an emit adds its own address to the reference's pending list with a placeholder offset,
 * and ResolveJumpRef later fixes the target and patches every pending instruction. The highest
 * resolved target is kept in _lastTarget, which EmitLoadNil and EmitConcat check before folding a
 * new instruction into the previous one. Constants are pooled through RegisterConstant, and labels
 * are made unique per generator by ValidateLabel.
 */
using System;
using System.Collections.Generic;

namespace YScript.Code
{
    public class CodeGenerator
    {
        /// <summary>
        /// Seven low bits set, the same width as Instruction.SizeOc.
        /// </summary>
        public const uint OpCodeMask = 0b1111111;
        /// <summary>
        /// How many times each trimmed label has been seen before, used by ValidateLabel to add a
        /// numeric suffix to repeats.
        /// </summary>
        private readonly Dictionary<string, int> _labelCounters = new Dictionary<string, int>();

        public CodeGenerator(ScriptFunction func)
        {
            Function = func ?? throw new ArgumentNullException(nameof(func));
        }

        public ScriptFunction Function { get; }

        /// <summary>
        /// The latest address a jump was resolved to; code at that address must not be merged
        /// with the instruction before it.
        /// </summary>
        private int _lastTarget = -1;

        /// <summary>
        /// Records the source line against the address the next appended instruction will get, so
        /// it must run before AddCode and not after.
        /// </summary>
        protected void ProcessPosition(Position position)
        {
            int nextCode = Function.Code.Count;
            int line = position.Line;
            // Lines of zero or below are not recorded, so such instructions get no line entry.
            if (line > 0)
            {
                Function.RegisterLineOfAddress(nextCode, line);
            }
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace label, and otherwise the trimmed label,
        /// suffixed when it has been seen before.
        /// </summary>
        protected string ValidateLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return null;

            label = label.Trim();

            // Repeats get a growing suffix: the first "loop" stays "loop" with counter 0, the
            // second becomes "loop_1" and the third "loop_2".
            if (_labelCounters.TryGetValue(label, out int counter))
            {
                ++counter;
                _labelCounters[label] = counter;
                label = $"{label}_{counter}";
            }
            else
            {
                _labelCounters[label] = 0;
            }

            return label;
        }


        /// <summary>
        /// A jump target that may not be known yet. Until it is resolved, Instructions collects the
        /// addresses of emitted instructions that must be patched to point at it.
        /// </summary>
        public class JumpReference
        {
            public int Address { get; set; }
            public bool Resolved { get; set; }
            public string Label { get; set; }
            /// <summary>
            /// Addresses in Function.Code that are waiting for this reference's address, and are
            /// patched and cleared by ResolveJumpRef.
            /// </summary>
            public List<int> Instructions { get; } = new List<int>();
        }

        /// <summary>
        /// With resolve set, the reference is bound at once to the current end of the code, which
        /// suits backward targets such as a loop start. Otherwise it stays open for forward jumps.
        /// </summary>
        public JumpReference CreateJumpRef(bool resolve = false, string label = null)
        {
            label = ValidateLabel(label);

            var jRef = new JumpReference()
            {
                Address = 0,
                Resolved = false,
                Label = label,
            };

            if (resolve)
            {
                ResolveJumpRef(jRef);
            }

            return jRef;
        }

        public void ResolveJumpRef(JumpReference jRef, int? address = null)
        {
            ResolveJumpRef(jRef, address, null);
        }

        /// <summary>
        /// Binds the reference to an address and rewrites each pending instruction to reach it. A
        /// null reference is ignored.
        /// </summary>
        public void ResolveJumpRef(JumpReference jRef, int? defaultAddress, Func<int, Instruction, int?> getAddress)
        {
            if (jRef == null)
                return;

            // Without an explicit address the target is the next instruction to be appended.
            int adr = defaultAddress ?? Function.Code.Count;
            // Raising _lastTarget to this address stops EmitLoadNil and EmitConcat from merging
            // into the instruction before a jump target, which would let a jump skip the merged
            // part.
            _lastTarget = Math.Max(_lastTarget, adr);
            jRef.Address = adr;
            jRef.Resolved = true;
            // Resolving again with the same label overwrites the entry in Function.Labels.
            if (jRef.Label != null)
                Function.Labels[jRef.Label] = adr;

            foreach (int codeAddress in jRef.Instructions)
            {
                Instruction instr = Function.Code[codeAddress];

                // getAddress may pick a different target for a single pending instruction. A null
                // result falls back to the shared address.
                int nAdr = getAddress?.Invoke(codeAddress, instr) ?? adr;

                if (instr.OpCode == OpCode.ForPrep || instr.OpCode == OpCode.IForPrep)
                {
                    // Bx = distance
                    int offset = nAdr - (codeAddress + 1);
                    // Only Bx is replaced, so A and the opcode are kept. A ForPrep at 3 resolved
                    // to 10 gets Bx = 10 - 4 = 6.
                    SetInstruction(codeAddress, i => i.ChangeBx(offset));
                }
                else
                {
                    // Offsets count from the instruction after the jump. A jump at 5 to target 12
                    // gets 12 - 6 = 6.
                    int distance = nAdr - (codeAddress + 1);

                    // The whole word is replaced with a Jmp, so anything else that was encoded in
                    // the placeholder is lost.
                    Function.Code[codeAddress] = Instruction.EncodesJ(OpCode.Jmp, distance);
                }
            }
            // Clearing the list keeps a later resolve from patching the same instructions again.
            jRef.Instructions.Clear();
        }

        /// <summary>
        /// Reuses the index of an equal constant already in the pool, found by IndexOf, and appends
        /// only when none exists.
        /// </summary>
        public int RegisterConstant(ScriptValue value)
        {
            int idx = Function.Constants.IndexOf(value);
            if (idx < 0)
            {
                idx = Function.Constants.Count;
                Function.Constants.Add(value);
            }
            return idx;
        }

        /// <summary>
        /// Returns the index the instruction was stored at, which jump patching and the line table
        /// use as its address.
        /// </summary>
        public int AddCode(uint instr)
        {
            int address = Function.Code.Count;
            Function.Code.Add(instr);
            return address;
        }

        public Instruction GetInstruction(int addr)
        {
            return Function.Code[addr];
        }

        /// <summary>
        /// Reads the word at addr, passes it through setter when one is given, and writes the
        /// result back. A null setter rewrites the word unchanged.
        /// </summary>
        public Instruction SetInstruction(int addr, Func<Instruction, Instruction> setter)
        {
            uint instr = Function.Code[addr];
            if (setter != null)
                instr = setter(instr);
            
            Function.Code[addr] = instr;
            return instr;
        }
        public Instruction SetInstruction(int addr, Instruction instr)
        {
            Function.Code[addr] = instr;
            return instr;
        }

        /// <summary>
        /// Drops the line entry along with the instruction so the line table keeps no address past
        /// the end of the code. It expects at least one instruction.
        /// </summary>
        public void RemoveLastInstruction()
        {
            int addr = Function.Code.Count - 1;
            Function.Lines.Remove(addr);
            Function.Code.RemoveAt(addr);
        }

        /// <summary>
        /// Emits LoadNil with A = first register and B = count, or widens the previous LoadNil when
        /// the new range starts right where that one ends.
        /// </summary>
        public int EmitLoadNil(int register, int count, Position position)
        {
            // If last instruction is nil and no jump lands here, reuse it.
            if (Function.Code.Count > 0 && _lastTarget < Function.Code.Count)
            {
                int lastAdr = Function.Code.Count - 1;
                Instruction last = Function.Code[lastAdr];
                // A LoadNil with A = 2 and B = 3 covers registers 2 to 4. A request for register 5
                // with count 2 turns it into A = 2, B = 5, and that earlier address is returned.
                if (last.OpCode == OpCode.LoadNil && last.A + last.B == register)
                {
                    Function.Code[lastAdr] = Instruction.Encode(OpCode.LoadNil, last.A, last.B + count, 0);
                    return lastAdr;
                }
            }

            // The position is recorded only when no merge happened, so no line entry is left at
            // an address that is never filled.
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.LoadNil, register, count, 0));
        }

        public int EmitMove(int register, int source, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Move, register, source, 0));
        }
        public int EmitLoadB(int register, bool val, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.LoadB, register, val ? 1 : 0, 0));
        }

        public int EmitLoadFalseAndSkip(int register, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.LFalseSkip, register, 0, 0));
        }


        /// <summary>
        /// Small integers are encoded inline. Larger ones go through the constant pool.
        /// </summary>
        public int EmitLoadI(int register, ScriptValue intValue, Position position)
        {
            ProcessPosition(position);

            long val = intValue.AsInt().Value;

            // Values from -65535 to 65535 fit the signed Bx field, so LoadI needs no constant.
            if (Instruction.IsSBxValue(val))
                return AddCode(Instruction.EncodeAsBx(OpCode.LoadI, register, (int)val));

            int kVal = RegisterConstant(intValue);
            return AddCode(Instruction.EncodeABx(OpCode.LoadK, register, kVal));
        }

        /// <summary>
        /// Indexes up to MaxBx fit LoadK directly. Larger ones need two instructions, and the
        /// returned address is that of the first.
        /// </summary>
        public int EmitLoadK(int register, int kId, Position position)
        {
            ProcessPosition(position);

            if (Instruction.IsBxValue(kId))
                return AddCode(Instruction.EncodeABx(OpCode.LoadK, register, kId));

            // LoadKX leaves its index to the ExtraArg word that follows, whose 25-bit Ax holds the
            // whole constant index.
            int retv = AddCode(Instruction.Encode(OpCode.LoadKX, register, 0, 0));
            AddCode(Instruction.EncodeAx(OpCode.ExtraArg, kId));
            return retv;
        }

        public int EmitLoadSelf(int register, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.LoadSelf, register, 0, 0));
        }

        /// <summary>
        /// Picks AddI for an integer operand that fits signed C (-127 to 127), and otherwise pools
        /// the value and falls back to AddK. For example, 200 goes through AddK.
        /// </summary>
        public int EmitAddI(int target, int opeA, ScriptValue vOpeB, bool flip, Position position)
        {
            long val = vOpeB.AsInt().Value;

            if (Instruction.IsSCValue(val))
            {
                // The position is recorded here only for the inline case, because EmitAddK records
                // it itself, so each path adds one line entry.
                ProcessPosition(position);
                return AddCode(Instruction.EncodeABsC(OpCode.AddI, target, opeA, (int)val, flip));
            }

            int kVal = RegisterConstant(vOpeB);
            return EmitAddK(target, opeA, kVal, flip, position);
        }

        /// <summary>
        /// flip is stored in the k bit. The same holds for the other constant-operand arithmetic
        /// and bitwise emitters below.
        /// </summary>
        public int EmitAddK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.AddK, target, opeA, kOpeB, flip));
        }
        public int EmitAdd(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Add, target, opeA, opeB));
        }

        public int EmitSubK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SubK, target, opeA, kOpeB, flip));
        }

        public int EmitSub(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Sub, target, opeA, opeB));
        }

        public int EmitMulK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.MulK, target, opeA, kOpeB, flip));
        }

        public int EmitMul(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Mul, target, opeA, opeB));
        }

        public int EmitDivK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.DivK, target, opeA, kOpeB, flip));
        }

        public int EmitDiv(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Div, target, opeA, opeB));
        }

        public int EmitModK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.ModK, target, opeA, kOpeB, flip));
        }

        public int EmitPowK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.PowK, target, opeA, kOpeB, flip));
        }
        public int EmitIDivK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.IDivK, target, opeA, kOpeB, flip));
        }
        public int EmitBAndK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BAndK, target, opeA, kOpeB, flip));
        }
        public int EmitBOrK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BOrK, target, opeA, kOpeB, flip));
        }
        public int EmitBXorK(int target, int opeA, int kOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BXorK, target, opeA, kOpeB, flip));
        }
        /// <summary>
        /// The shift amount is stored biased in signed C without a range check, so callers must
        /// keep it within -127 to 127.
        /// </summary>
        public int EmitShlI(int target, int opeA, int vOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.EncodeABsC(OpCode.ShlI, target, opeA, vOpeB, flip));
        }
        public int EmitShrI(int target, int opeA, int vOpeB, bool flip, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.EncodeABsC(OpCode.ShrI, target, opeA, vOpeB, flip));
        }
        public int EmitMod(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Mod, target, opeA, opeB));
        }

        public int EmitPow(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Pow, target, opeA, opeB));
        }

        public int EmitIDiv(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.IDiv, target, opeA, opeB));
        }

        public int EmitBAnd(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BAnd, target, opeA, opeB));
        }

        public int EmitBOr(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BOr, target, opeA, opeB));
        }

        public int EmitBXor(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BXor, target, opeA, opeB));
        }

        public int EmitShl(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Shl, target, opeA, opeB));
        }

        public int EmitShr(int target, int opeA, int opeB, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Shr, target, opeA, opeB));
        }

        /// <summary>
        /// The offset is computed before AddCode, while Code.Count is still the jump's own address.
        /// A jump at 10 back to 4 gets 4 - 11 = -7.
        /// </summary>
        public int EmitJmp(int target, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.EncodesJ(OpCode.Jmp, target - (Function.Code.Count + 1)));
        }

        /// <summary>
        /// An unresolved reference gets a Jmp with offset 0 that ResolveJumpRef patches later. A
        /// resolved one is encoded with its final offset at once.
        /// </summary>
        public int EmitJmp(JumpReference jRef, Position position)
        {
            if (!jRef.Resolved)
            {
                // The address is captured before AddCode, so it is the placeholder Jmp's own
                // address.
                jRef.Instructions.Add(Function.Code.Count);
                ProcessPosition(position);
                return AddCode(Instruction.EncodesJ(OpCode.Jmp, 0));
            }

            return EmitJmp(jRef.Address, position);
        }

        public int EmitGetUpVal(int register, int uv, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.GetUpVal, register, uv, 0));
        }

        public int EmitSetUpVal(int uv, int register, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SetUpVal, uv, register, 0));
        }

        public int EmitGetTabUp(int register, int uv, int kField, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.GetTabUp, register, uv, kField));
        }

        /// <summary>
        /// Emits Concat with A = first register and B = count, or merges with the previous Concat
        /// when the new range ends on that Concat's first register.
        /// </summary>
        public int EmitConcat(int register, int count, Position position)
        {
            // Merges only when no jump lands here, like EmitLoadNil.
            if (Function.Code.Count > 0 && _lastTarget < Function.Code.Count)
            {
                int lastAdr = Function.Code.Count - 1;
                Instruction last = Function.Code[lastAdr];
                // A previous Concat with A = 5 and B = 2 covers registers 5 and 6. A new one with
                // register 3 and count 3 ends at 5, so the merge gives A = 3, B = 2 + 3 - 1 = 4,
                // which covers 3 to 6 with register 5 counted once.
                if (last.OpCode == OpCode.Concat && register + count - 1 == last.A)
                {
                    Function.Code[lastAdr] = Instruction.Encode(OpCode.Concat, register, last.B + count - 1, 0);
                    return lastAdr;
                }
            }

            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Concat, register, count, 0));
        }

        /// <summary>
        /// One value uses the dedicated Return1. Any other count is stored as count + 1 in B.
        /// </summary>
        public int EmitReturn(int register, int count, Position position)
        {
            ProcessPosition(position);

            if (count == 1)
                return AddCode(Instruction.Encode(OpCode.Return1, register, 0, 0));
            // For example, count 2 gives B = 3, count 0 gives B = 1, and count -1 gives B = 0.
            return AddCode(Instruction.Encode(OpCode.Return, register, count + 1, 0));
        }

        /// <summary>
        /// In the comparison and test emitters, val is stored in the k bit.
        /// </summary>
        public int EmitEq(int regA, int regB, bool val, Position position)
        {
            ProcessPosition(position);

            return AddCode(Instruction.Encode(OpCode.Eq, regA, regB, 0, val));
        }

        public int EmitLt(int regA, int regB, bool val, Position position)
        {
            ProcessPosition(position);

            return AddCode(Instruction.Encode(OpCode.Lt, regA, regB, 0, val));
        }
        public int EmitLe(int regA, int regB, bool val, Position position)
        {
            ProcessPosition(position);

            return AddCode(Instruction.Encode(OpCode.Le, regA, regB, 0, val));
        }
        public int EmitEqK(int reg, int k, bool val, Position position)
        {
            ProcessPosition(position);

            return AddCode(Instruction.Encode(OpCode.EqK, reg, k, 0, val));
        }

        /// <summary>
        /// The caller chooses the opcode. The immediate is stored biased in B, so it must lie
        /// between -127 and 127.
        /// </summary>
        public int EmitRelI(OpCode oc, int reg, int iVal, bool val, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.EncodeAsBk(oc, reg, iVal, val));
        }

        public int EmitTest(int reg, bool val, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Test, reg, 0, 0, val));
        }

        public int EmitTestSet(int reg, int set, bool val, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.TestSet, reg, set, 0, val));
        }

        /// <summary>
        /// Any opcode other than Test is emitted as TestSet.
        /// </summary>
        public int EmitTest(OpCode opCode, int reg, int set, bool val, Position position)
        {
            if (opCode != OpCode.Test)
                return EmitTestSet(reg, set, val, position);

            return EmitTest(reg, val, position);
        }

        public int EmitNeg(int reg, int source, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Neg, reg, source, 0));
        }
        public int EmitBNot(int reg, int source, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.BNot, reg, source, 0));
        }

        public int EmitNot(int reg, int source, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Not, reg, source, 0));
        }

        public int EmitLen(int reg, int source, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Len, reg, source, 0));
        }

        public int EmitGetTable(int reg, int table, int index, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.GetTable, reg, table, index));
        }

        public int EmitGetField(int reg, int table, int index, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.GetField, reg, table, index));
        }

        public int EmitGetK(int reg, int table, int index, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.GetK, reg, table, index));
        }

        public int EmitGetI(int reg, int table, int index, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.GetI, reg, table, index));
        }

        /// <summary>
        /// valueIsK sets the k bit, marking value as a constant index instead of a register.
        /// </summary>
        public int EmitSetTabUp(int table, int index, int value, bool valueIsK, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SetTabUp, table, index, value, valueIsK));
        }

        public int EmitSetTable(int table, int index, int value, bool valueIsK, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SetTable, table, index, value, valueIsK));
        }

        public int EmitSetField(int table, int index, int value, bool valueIsK, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SetField, table, index, value, valueIsK));
        }

        public int EmitSetK(int table, int index, int value, bool valueIsK, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SetK, table, index, value, valueIsK));
        }
        public int EmitSetI(int table, int index, int value, bool valueIsK, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.SetI, table, index, value, valueIsK));
        }

        public int EmitNewTable(int reg, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.NewTable, reg, 0, 0));
        }

        /// <summary>
        /// Count goes into B and start into C, in the reverse order of the parameters. A start past
        /// C sets k, and an ExtraArg that follows carries the multiples of MaxC + 1.
        /// </summary>
        public int EmitSetList(int table, int start, int count, Position position)
        {
            ProcessPosition(position);
            // C keeps only the low 8 bits of start. For start 600, C = 88, k is set and the
            // ExtraArg carries 600 / 256 = 2, and 2 * 256 + 88 gives 600 back.
            int retv = AddCode(Instruction.Encode(OpCode.SetList, table, count, start, start > Instruction.MaxC));
            if (start > Instruction.MaxC)
                AddCode(Instruction.EncodeAx(OpCode.ExtraArg, start / (Instruction.MaxC + 1)));
            return retv;
        }

        /// <summary>
        /// Argument and result counts are stored plus one in B and C, so a count of -1 is stored as
        /// 0.
        /// </summary>
        public int EmitCall(int call, int nArgs, int nRet, bool methodCall, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Call, call, nArgs + 1, nRet + 1, methodCall));
        }

        public int EmitCallM(int call, int nArgs, int nRet, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.CallM, call, nArgs + 1, nRet + 1));
        }

        /// <summary>
        /// C holds count + 1, and B is left at 0.
        /// </summary>
        public int EmitVarArg(int reg, int count, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.VarArg, reg, 0, count + 1));
        }

        public int EmitReturn0(Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Return0, 0, 0, 0));
        }

        public int EmitClosure(int reg, int funcId, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.EncodeABx(OpCode.Closure, reg, funcId));
        }
        public int EmitClose(int reg, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Close, reg, 0, 0));
        }
        public int EmitTBC(int reg, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.TBC, reg, 0, 0));
        }
        public int EmitSelf(int reg, int table, int index, bool valueIsK, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.Self, reg, table, index, valueIsK));
        }


        /// <summary>
        /// Bx starts at 0 and is filled with the forward distance when endLoop is resolved, since
        /// ResolveJumpRef patches ForPrep through ChangeBx instead of turning it into a Jmp.
        /// </summary>
        public int EmitForPrep(int reg, JumpReference endLoop, Position position)
        {
            ProcessPosition(position);
            int adr = AddCode(Instruction.EncodeABx(OpCode.ForPrep, reg, 0));
            endLoop.Instructions.Add(adr);
            return adr;
        }

        public int EmitForLoop(int reg, JumpReference startLoop, Position position)
        {
            ProcessPosition(position);
            // Bx is the unsigned backward distance from this instruction to startLoop, which must
            // already be resolved. With the loop start at 5 and ForLoop at 12, Bx = 12 - (5 - 1) =
            // 8.
            return AddCode(Instruction.EncodeABx(OpCode.ForLoop, reg, Function.Code.Count - (startLoop.Address - 1)));
        }

        /// <summary>
        /// This works like EmitForPrep, with Bx patched when iteratorCall is resolved.
        /// </summary>
        public int EmitIForPrep(int reg, JumpReference iteratorCall, Position position)
        {
            ProcessPosition(position);
            int adr = AddCode(Instruction.EncodeABx(OpCode.IForPrep, reg, 0));
            iteratorCall.Instructions.Add(adr);
            return adr;
        }
        public int EmitIForCall(int reg, int count, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.Encode(OpCode.IForCall, reg, 0, count));
        }

        /// <summary>
        /// This uses the same backward distance as EmitForLoop: Code.Count here is this
        /// instruction's own address.
        /// </summary>
        public int EmitIForLoop(int reg, JumpReference startLoop, Position position)
        {
            ProcessPosition(position);
            return AddCode(Instruction.EncodeABx(OpCode.IForLoop, reg, Function.Code.Count - (startLoop.Address - 1)));
        }
    }
}
