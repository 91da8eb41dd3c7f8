/*
 * Builds a fixed table of instruction metadata, one entry per opcode, and answers lookups from it.
 * The static constructor registers every supported OpCode through the MakeDef* helpers, one helper
 * per operand layout. Each helper passes MakeDef a builder lambda that fills in only the operand
 * kinds and flags its layout uses. MakeDef applies the shared defaults, runs the builder and
 * stores the result under the opcode. GetDefinition then maps an Instruction to its entry by
 * OpCode, and Use lets callers ask whether an entry's format includes a given flag.
 */
using System;
using System.Collections.Generic;

namespace YScript.Code
{
    public class InstructionDefinition
    {
        public InstructionDefinition()
        {

        }

        /// <summary>
        /// Key under which this entry is stored in the static table; MakeDef sets it once.
        /// </summary>
        public OpCode OpCode { get; set; }
        /// <summary>
        /// Format flags for the operand fields this instruction encodes. It may combine several
        /// flags, as VarArg does with A | C, so query it through Use rather than by equality.
        /// </summary>
        public InstructionFormat Format { get; set; }
        /// <summary>
        /// Operand kind for each field. The builders assign only the fields named by the entry's
        /// format; every other field keeps the default value of InstrOperandType.
        /// </summary>
        public InstrOperandType A { get; set; }
        public InstrOperandType B { get; set; }
        public InstrOperandType SB { get; set; }
        public InstrOperandType C { get; set; }
        public InstrOperandType Bx { get; set; }
        public InstrOperandType SBx { get; set; }
        public InstrOperandType Ax { get; set; }
        public InstrOperandType SC { get; set; }
        /// <summary>
        /// Unlike the other operand fields, this one uses InstrKOperandType. Only the helpers whose
        /// format carries k assign it: Ak, ABk, AsBk, ABCk and ABsCk.
        /// </summary>
        public InstrKOperandType K { get; set; }
        public InstrOperandType SJ { get; set; }
        /// <summary>
        /// True for the comparison and test opcodes (Eq through GeI, Test and TestSet), whose
        /// descriptions end in a conditional pc++. It is false for every other opcode registered
        /// here.
        /// </summary>
        public bool IsTest { get; set; }
        /// <summary>
        /// MakeDef sets this to true by default. Helpers that take a setA argument override it, but
        /// MakeDefAk, MakeDefSJ and direct MakeDef calls leave it true, so Test, Jmp, Return0,
        /// VarArg and ExtraArg all keep true.
        /// </summary>
        public bool SetA { get; set; }
        /// <summary>
        /// Starts false. Only the AB, ABk, AsBk, ABC, ABCk and ABsCk helpers can change it, through
        /// their isMM argument. Here it is true for the arithmetic, bitwise, unary, length,
        /// concatenation and comparison opcodes.
        /// </summary>
        public bool MetaMethod { get; set; }
        /// <summary>
        /// Readable text of the operand semantics, stored as data; nothing in this class reads it
        /// back. It is null only if a registration passes none.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Uses Enum.HasFlag, so it returns true when every bit of format is also set in Format.
        /// For VarArg, whose Format is A | C, the queries Use(InstructionFormat.A),
        /// Use(InstructionFormat.C) and Use(A | C) are all true.
        /// </summary>
        public bool Use(InstructionFormat format)
        {
            return Format.HasFlag(format);
        }

        #region Static Stuff

        /// <summary>
        /// Table shared by all lookups, from opcode to definition. Its field initializer runs
        /// before the static constructor body, so the dictionary already exists when the MakeDef
        /// calls there start writing into it.
        /// </summary>
        private static Dictionary<OpCode, InstructionDefinition> _definitions = new Dictionary<OpCode, InstructionDefinition>();

        /// <summary>
        /// Common registration step behind every helper. The builder is optional; with none, the
        /// entry keeps only the defaults set here, as Return0 does. Registering the same opcode
        /// twice replaces the earlier entry, because the indexer assignment overwrites instead of
        /// throwing.
        /// </summary>
        private static void MakeDef(OpCode opcode, 
            InstructionFormat format,
            bool isTest,
            Action<InstructionDefinition> builder = null,
            string description = null
            ) {
            // Shared defaults come first: SetA starts true, while MetaMethod and every operand
            // kind start at their type defaults.
            var def = new InstructionDefinition()
            {
                OpCode = opcode,
                Format = format,
                IsTest = isTest,
                SetA = true,
                Description = description
            };
            // Runs after the defaults, so the builder's assignments take precedence over them. The
            // call is skipped when builder is null.
            builder?.Invoke(def);
            _definitions[opcode] = def;
        }

        /// <summary>
        /// Registers the single-operand A layout. The builder replaces the SetA default with the
        /// caller's value and records the kind of A.
        /// </summary>
        private static void MakeDefA(OpCode opcode, bool isTest, bool setA, InstrOperandType a, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.A,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.A = a;
                }, description);
        }

        /// <summary>
        /// Registers the Ak layout. The builder sets only A and K, so SetA keeps its true default
        /// and MetaMethod stays false; Test is the only opcode registered this way.
        /// </summary>
        private static void MakeDefAk(OpCode opcode, bool isTest, InstrOperandType a, InstrKOperandType k, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.Ak,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.A = a;
                    d.K = k;
                }, description);
        }

        /// <summary>
        /// Registers the AB layout, passing setA and isMM into SetA and MetaMethod along with the
        /// kinds of A and B.
        /// </summary>
        private static void MakeDefAB(OpCode opcode, bool isTest, bool setA, bool isMM, InstrOperandType a, InstrOperandType b, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.AB,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.MetaMethod = isMM;
                    d.A = a;
                    d.B = b;
                }, description);
        }

        /// <summary>
        /// Same as MakeDefAB plus a K kind, under the ABk format. Eq, Lt, Le, EqK and TestSet use
        /// it.
        /// </summary>
        private static void MakeDefABk(OpCode opcode, bool isTest, bool setA, bool isMM, InstrOperandType a, InstrOperandType b, InstrKOperandType k, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.ABk,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.MetaMethod = isMM;
                    d.A = a;
                    d.B = b;
                    d.K = k;
                }, description);
        }

        /// <summary>
        /// Same as MakeDefABk, except that the second operand is stored in SB and the format is
        /// AsBk. The immediate comparisons EqI through GeI use it.
        /// </summary>
        private static void MakeDefAsBk(OpCode opcode, bool isTest, bool setA, bool isMM, InstrOperandType a, InstrOperandType sb, InstrKOperandType k, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.AsBk,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.MetaMethod = isMM;
                    d.A = a;
                    d.SB = sb;
                    d.K = k;
                }, description);
        }

        /// <summary>
        /// Three-operand ABC layout without K. The table reads, the register arithmetic and bitwise
        /// opcodes, CallM and IForCall use it.
        /// </summary>
        private static void MakeDefABC(OpCode opcode, bool isTest, bool setA, bool isMM, InstrOperandType a, InstrOperandType b, InstrOperandType c, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.ABC,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.MetaMethod = isMM;
                    d.A = a;
                    d.B = b;
                    d.C = c;
                }, description);
        }

        /// <summary>
        /// ABCk layout: A, B and C plus a K kind. Table writes use RK, the constant arithmetic
        /// opcodes use Flip, SetList uses ExtraArg and Call uses Method.
        /// </summary>
        private static void MakeDefABCk(OpCode opcode, bool isTest, bool setA, bool isMM, InstrOperandType a, InstrOperandType b, InstrOperandType c, InstrKOperandType k, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.ABCk,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.MetaMethod = isMM;
                    d.A = a;
                    d.B = b;
                    d.C = c;
                    d.K = k;
                }, description);
        }

        /// <summary>
        /// Same as MakeDefABCk, but the third operand goes into SC under the ABsCk format. AddI,
        /// ShlI and ShrI use it.
        /// </summary>
        private static void MakeDefABsCk(OpCode opcode, bool isTest, bool setA, bool isMM, InstrOperandType a, InstrOperandType b, InstrOperandType sc, InstrKOperandType k, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.ABsCk,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.MetaMethod = isMM;
                    d.A = a;
                    d.B = b;
                    d.SC = sc;
                    d.K = k;
                }, description);
        }

        /// <summary>
        /// Registers the ABx layout, setting SetA, A and Bx. LoadK, ForPrep, ForLoop, IForPrep,
        /// IForLoop and Closure use it.
        /// </summary>
        private static void MakeDefABx(OpCode opcode, bool isTest, bool setA, InstrOperandType a, InstrOperandType bx, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.ABx,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.A = a;
                    d.Bx = bx;
                }, description);
        }

        /// <summary>
        /// Registers the AsBx layout, with the second operand stored in SBx. LoadI is the only
        /// opcode registered this way.
        /// </summary>
        private static void MakeDefAsBx(OpCode opcode, bool isTest, bool setA, InstrOperandType a, InstrOperandType sbx, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.AsBx,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SetA = setA;
                    d.A = a;
                    d.SBx = sbx;
                }, description);
        }

        /// <summary>
        /// Registers the sJ layout and sets only SJ. Since SetA is untouched, it keeps its true
        /// default; Jmp is the only opcode that uses this helper.
        /// </summary>
        private static void MakeDefSJ(OpCode opcode, bool isTest, InstrOperandType sj, string description = null)
        {
            MakeDef(opcode,
                InstructionFormat.sJ,
                isTest,
                (InstructionDefinition d) =>
                {
                    d.SJ = sj;
                }, description);
        }

        /// <summary>
        /// Runs once, before the first access to any static member, so GetDefinition never sees a
        /// partly filled table. Each opcode appears exactly once below, so no entry is overwritten.
        /// </summary>
        static InstructionDefinition()
        {
            MakeDefAB(OpCode.Move, false, true, false, InstrOperandType.Register, InstrOperandType.Register, "A B: R[A] := R[B]");
            MakeDefAB(OpCode.LoadNil, false, true, false, InstrOperandType.Register, InstrOperandType.Value, "A B: R[A], R[A+1], ..., R[A+B-1] := nil");
            MakeDefAsBx(OpCode.LoadI, false, true, InstrOperandType.Register, InstrOperandType.Value, "A sBx: R[A] := sBx");
            MakeDefABx(OpCode.LoadK, false, true, InstrOperandType.Register, InstrOperandType.Constant, "A Bx: R[A] := K[Bx]");
            // LoadKX records only A; its description takes the constant index from an extra
            // argument instead of an operand field.
            MakeDefA(OpCode.LoadKX, false, true, InstrOperandType.Register, "A: R[A] := K[extra arg]");
            MakeDefAB(OpCode.LoadB, false, true, false, InstrOperandType.Register, InstrOperandType.Value, "A B: R[A] := B ? 1 : 0");
            MakeDefA(OpCode.LFalseSkip, false, false, InstrOperandType.Register, "A: R[A] := false; pc++");
            MakeDefA(OpCode.LoadSelf, false, true, InstrOperandType.Register, "A: R[A] := 'self'");
            MakeDefAB(OpCode.GetUpVal, false, true, false, InstrOperandType.Register, InstrOperandType.UpValue, "A B: R[A] := UpValue[B]");
            MakeDefAB(OpCode.SetUpVal, false, false, false, InstrOperandType.UpValue, InstrOperandType.Register, "A B: UpValue[A] := R[B]");
            MakeDefABC(OpCode.GetTabUp, false, true, false, InstrOperandType.Register, InstrOperandType.UpValue, InstrOperandType.Constant, "A B C: R[A] := UpValue[B][K[C]:shortstring]");
            MakeDefABC(OpCode.GetTable, false, true, false, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B][R[C]]");
            MakeDefABC(OpCode.GetI, false, true, false, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Value, "A B C: R[A] := R[B][C]");
            MakeDefABC(OpCode.GetField, false, true, false, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, "A B C: R[A] := R[B][K[C]:shortstring]");
            MakeDefABC(OpCode.GetK, false, true, false, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, "A B C: R[A] := R[B][K[C]]");
            // Table stores pass setA false because the value goes into a table slot. C is
            // RegisterConst, paired with the K kind RK, which matches the RK(C) in each
            // description.
            MakeDefABCk(OpCode.SetTabUp, false, false, false, InstrOperandType.UpValue, InstrOperandType.Constant, InstrOperandType.RegisterConst, InstrKOperandType.RK, "A B C: UpValue[A][K[B]:shortstring] := RK(C)");
            MakeDefABCk(OpCode.SetTable, false, false, false, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.RegisterConst, InstrKOperandType.RK, "A B C: R[A][R[B]] := RK(C)");
            MakeDefABCk(OpCode.SetI, false, false, false, InstrOperandType.Register, InstrOperandType.Value, InstrOperandType.RegisterConst, InstrKOperandType.RK, "A B C: R[A][B] := RK(C)");
            MakeDefABCk(OpCode.SetK, false, false, false, InstrOperandType.Register, InstrOperandType.Constant, InstrOperandType.RegisterConst, InstrKOperandType.RK, "A B C: R[A][K[B]] := RK(C)");
            MakeDefABCk(OpCode.SetField, false, false, false, InstrOperandType.Register, InstrOperandType.Constant, InstrOperandType.RegisterConst, InstrKOperandType.RK, "A B C: R[A][K[B]:shortstring] := RK(C)");
            MakeDefA(OpCode.NewTable, false, true, InstrOperandType.Register, "A B C k: R[A] := {}");
            MakeDefABCk(OpCode.Self, false, true, false, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.RegisterConst, InstrKOperandType.RK, "A B C: R[A+1] := R[B]; R[A] := R[B][RK(C):string]");
            MakeDefABCk(OpCode.SetList, false, true, false, InstrOperandType.Register, InstrOperandType.Value, InstrOperandType.Value, InstrKOperandType.ExtraArg, "A B C k: R[A][C+i] := R[A+i], 1 <= i <= B");
            // These three keep their signed immediate in SC and mark K as Flip, the same K kind
            // used by the constant arithmetic opcodes that follow.
            MakeDefABsCk(OpCode.AddI, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Flip, "A B sC: R[A] := R[B] + sC");
            MakeDefABsCk(OpCode.ShlI, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Flip, "A B sC: R[A] := R[B] << sC");
            MakeDefABsCk(OpCode.ShrI, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Flip, "A B sC: R[A] := R[B] >> sC");
            MakeDefABCk(OpCode.AddK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] + K[C]:number");
            MakeDefABCk(OpCode.SubK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] - K[C]:number");
            MakeDefABCk(OpCode.MulK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] * K[C]:number");
            MakeDefABCk(OpCode.DivK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] / K[C]:number");
            MakeDefABCk(OpCode.ModK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] % K[C]:number");
            MakeDefABCk(OpCode.PowK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] ^ K[C]:number");
            MakeDefABCk(OpCode.IDivK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] // K[C]:number");
            MakeDefABCk(OpCode.BAndK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] & K[C]:number");
            MakeDefABCk(OpCode.BOrK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] | K[C]:number");
            MakeDefABCk(OpCode.BXorK, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Flip, "A B C: R[A] := R[B] ~ K[C]:number");
            MakeDefABC(OpCode.Add, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] + R[C]");
            MakeDefABC(OpCode.Sub, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] - R[C]");
            MakeDefABC(OpCode.Mul, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] * R[C]");
            MakeDefABC(OpCode.Div, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] / R[C]");
            MakeDefABC(OpCode.Mod, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] % R[C]");
            MakeDefABC(OpCode.Pow, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] ^ R[C]");
            MakeDefABC(OpCode.IDiv, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] // R[C]");
            MakeDefABC(OpCode.BAnd, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] & R[C]");
            MakeDefABC(OpCode.BOr, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] | R[C]");
            MakeDefABC(OpCode.BXor, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] ~ R[C]");
            MakeDefABC(OpCode.Shl, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] << R[C]");
            MakeDefABC(OpCode.Shr, false, true, true, InstrOperandType.Register, InstrOperandType.Register, InstrOperandType.Register, "A B C: R[A] := R[B] >> R[C]");
            MakeDefAB(OpCode.Neg, false, true, true, InstrOperandType.Register, InstrOperandType.Register, "A B: R[A] := -R[B]");
            MakeDefAB(OpCode.BNot, false, true, true, InstrOperandType.Register, InstrOperandType.Register, "A B: R[A] := ~R[B]");
            MakeDefAB(OpCode.Not, false, true, true, InstrOperandType.Register, InstrOperandType.Register, "A B: R[A] := not R[B]");
            MakeDefAB(OpCode.Len, false, true, true, InstrOperandType.Register, InstrOperandType.Register, "A B: R[A] := #R[B] (length operator)");
            MakeDefAB(OpCode.Concat, false, true, true, InstrOperandType.Register, InstrOperandType.Value, "A B: R[A] := R[A].. ... ..R[A + B - 1]");
            MakeDefA(OpCode.Close, false, false, InstrOperandType.Register, "A: close all upvalues >= R[A]");
            MakeDefA(OpCode.TBC, false, false, InstrOperandType.Register, "A: mark variable A \"to be closed\"");
            MakeDefSJ(OpCode.Jmp, false, InstrOperandType.Jump, "sJ: pc += sJ");
            // Comparisons are registered with isTest true, setA false and MetaMethod true. K has
            // kind Value and is checked against the comparison result, as the descriptions show.
            MakeDefABk(OpCode.Eq, true, false, true, InstrOperandType.Register, InstrOperandType.Register, InstrKOperandType.Value, "A B k: if ((R[A] == R[B]) ~= k) then pc++");
            MakeDefABk(OpCode.Lt, true, false, true, InstrOperandType.Register, InstrOperandType.Register, InstrKOperandType.Value, "A B k: if ((R[A] <  R[B]) ~= k) then pc++");
            MakeDefABk(OpCode.Le, true, false, true, InstrOperandType.Register, InstrOperandType.Register, InstrKOperandType.Value, "A B k: if ((R[A] <= R[B]) ~= k) then pc++");
            MakeDefABk(OpCode.EqK, true, false, true, InstrOperandType.Register, InstrOperandType.Constant, InstrKOperandType.Value, "A B k: if ((R[A] == K[B]) ~= k) then pc++");
            MakeDefAsBk(OpCode.EqI, true, false, true, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Value, "A sB k: if ((R[A] == sB) ~= k) then pc++");
            MakeDefAsBk(OpCode.LtI, true, false, true, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Value, "A sB k: if ((R[A] <  sB) ~= k) then pc++");
            MakeDefAsBk(OpCode.LeI, true, false, true, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Value, "A sB k: if ((R[A] <= sB) ~= k) then pc++");
            MakeDefAsBk(OpCode.GtI, true, false, true, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Value, "A sB k: if ((R[A] >  sB) ~= k) then pc++");
            MakeDefAsBk(OpCode.GeI, true, false, true, InstrOperandType.Register, InstrOperandType.Value, InstrKOperandType.Value, "A sB k: if ((R[A] >= sB) ~= k) then pc++");
            // Test goes through MakeDefAk, which has no setA parameter, so its SetA stays at the
            // MakeDef default of true. TestSet passes true explicitly.
            MakeDefAk(OpCode.Test, true, InstrOperandType.Register, InstrKOperandType.Value, "A k: if (not R[A] == k) then pc++");
            MakeDefABk(OpCode.TestSet, true, true, false, InstrOperandType.Register, InstrOperandType.Register, InstrKOperandType.Value, "A B k : if (not R[B] == k) then pc++ else R[A] := R[B]");
            // Call is the only opcode with the K kind Method. CallM has the same A, B and C kinds
            // but uses the ABC format and no K field.
            MakeDefABCk(OpCode.Call, false, true, false, InstrOperandType.Register, InstrOperandType.Value, InstrOperandType.Value, InstrKOperandType.Method, "A B C k: if(k) then 'self' := R[A+1]; endif  R[A], ... ,R[A+C-2] := R[A](R[A+1], ... ,R[A+B-1])");
            MakeDefABC(OpCode.CallM, false, true, false, InstrOperandType.Register, InstrOperandType.Value, InstrOperandType.Value, "A B C k: 'self' := R[A+1]; R[A], ... ,R[A+C-2] := R[A](R[A+2], ... ,R[A+B-1])");
            MakeDefAB(OpCode.Return, false, false, false, InstrOperandType.Register, InstrOperandType.Value, "A B: return R[A], ... ,R[A+B-2]");
            // Return0 has no operands: its format is None and it has no builder, so every operand
            // kind stays at its default.
            MakeDef(OpCode.Return0, InstructionFormat.None, false, null, "return");
            MakeDefA(OpCode.Return1, false, false, InstrOperandType.Register, "A: return R[A]");
            MakeDefABx(OpCode.ForPrep, false, true, InstrOperandType.Register, InstrOperandType.Jump, "A Bx: <check values and prepare counters>; if not to run then pc+=Bx;");
            MakeDefABx(OpCode.ForLoop, false, true, InstrOperandType.Register, InstrOperandType.Jump, "A Bx: update counters; if loop continues then pc-=Bx;");
            MakeDefABx(OpCode.IForPrep, false, false, InstrOperandType.Register, InstrOperandType.Jump, "A Bx: create upvalue for R[A + 3]; pc+=Bx;");
            // IForCall marks B as Unused, since its description reads only A and C.
            MakeDefABC(OpCode.IForCall, false, false, false, InstrOperandType.Register, InstrOperandType.Unused, InstrOperandType.Value, "A C: R[A+4], ... ,R[A+3+C] := R[A](R[A+1], R[A+2])");
            MakeDefABx(OpCode.IForLoop, false, true, InstrOperandType.Register, InstrOperandType.Jump, "A Bx: if R[A+2] ~= nil then { R[A]=R[A+2]; pc -= Bx }");
            MakeDefABx(OpCode.Closure, false, true, InstrOperandType.Register, InstrOperandType.Function, "A Bx: R[A] := closure(FUNC[Bx])");
            // No helper matches the A | C format, so MakeDef is called with an inline builder.
            // That builder sets only A and C, so SetA keeps its true default.
            MakeDef(OpCode.VarArg, InstructionFormat.A | InstructionFormat.C, false, 
                (InstructionDefinition d) => {
                    d.A = InstrOperandType.Register;
                    d.C = InstrOperandType.Value;
                }, "A C: R[A], R[A+1], ..., R[A+C-2] = vararg");
            // ExtraArg uses the Ax field alone, and its builder leaves SetA at true.
            MakeDef(OpCode.ExtraArg, InstructionFormat.Ax, false, 
                (InstructionDefinition d) => {
                    d.Ax = InstrOperandType.Value;
                }, "Ax: extra (larger) argument for previous opcode");
        }

        /// <summary>
        /// Looks up by instr.OpCode only; the instruction's operand values play no part. For an
        /// opcode missing from the table, the Dictionary indexer throws KeyNotFoundException
        /// instead of returning null.
        /// </summary>
        public static InstructionDefinition GetDefinition(Instruction instr)
        {
            return _definitions[instr.OpCode];
        }

        #endregion
    }
}
