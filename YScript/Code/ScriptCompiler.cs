/*
 * Turns a parsed script tree into register-based instructions for a ScriptFunction, with one
 * nested ScriptFunction for each function literal. Expression visits push an ExprState describing
 * where a value can be found: a literal, a local's register, a table slot, an instruction whose
 * target is still open, or a set of pending jumps. Callers force that value into a register only
 * when they must. CompileContext objects form a chain of blocks and functions holding locals,
 * labels, loop targets and upvalue lookup, while each FunctionContext owns one function's register
 * counter and CodeGenerator. Compile sets up the root context, whose only upvalue is _ENV, then
 * visits the script and closes that context. Most statements reset the register counter
 * afterwards, so temporaries never outlive them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YScript.Code.Ast;
using YScript.Locales;

namespace YScript.Code;

public class ScriptCompiler : IAstVisitor
{
    /// <summary>
    /// Name of the upvalue through which globals are read and written. Compile makes it upvalue 0
    /// of the script function, and CompileVariable fetches it with GetUpValue from any nesting
    /// depth.
    /// </summary>
    public const string EnvName = "_ENV";
    /// <summary>
    /// Result or argument count meaning "all values". SetReturns writes returns + 1 into the C
    /// operand, so -1 is encoded as 0 and exactly one result as 2.
    /// </summary>
    public const int MultiReturns = -1;
    /// <summary>
    /// Marks the absence of a register. NewLocalVar reserves a fresh register when given it, and
    /// PatchTestReg turns a TestSet into a plain Test when it is the destination.
    /// </summary>
    protected const int NoRegister = -1;
    /// <summary>
    /// Every expression visit pushes exactly one state here, and CompileExpression pops it right
    /// after Accept, so the depth is the same before and after any expression.
    /// </summary>
    protected Stack<ExprState> ExprStates { get; } = new();
    /// <summary>
    /// Left operands whose values are not yet in registers while their right operand compiles.
    /// DischargePreviousStates loads them before the right side takes a register, so a left operand
    /// always ends up below its right operand.
    /// </summary>
    protected Stack<ExprState> PreviousStates { get; } = new();

    /// <summary>
    /// Innermost open block. OpenFunctionContext and OpenBlockContext replace it with a child, and
    /// CloseContext sets it back to Previous.
    /// </summary>
    protected CompileContext Current { get; private set; }
    protected CompileContext RootContext { get; private set; }

    /// <summary>
    /// Reentry guard: DischargePreviousStates calls DischargeExprToAnyReg, which calls
    /// ReserveRegister, which would call DischargePreviousStates again; the flag makes that nested
    /// call do nothing.
    /// </summary>
    private bool dischargePrevious = true;

    /// <summary>
    /// How an ExprState's value can currently be reached. Nil through String are literals held in
    /// the state's fields, with no code emitted yet, which lets folding and constant operands use
    /// them directly.
    /// </summary>
    protected enum ExprKind
    {
        Void,        // Expression doesn't produce a value.
        Register,    // Value is located in a fixed register.
        Const,       // Value is constant.
        Nil, True, False, Integer, Number, String,
        /// <summary>
        /// UpValue keeps the upvalue index in Info. Jump keeps the address of a conditional jump in
        /// Info. Reloc means the instruction at Info was emitted with A = 0 and gets its
        /// destination later; Register then holds how many registers it fills. Indexed holds a
        /// table register in IndTbl and a key register in IndIdx.
        /// </summary>
        UpValue, Jump, Reloc, Indexed,
        Local,       // local variable.
        IndexedUP,   // indexed upvalue.
        IndexedStr,  // string indexed.
        IndexedK,    // indexed with constant.
        IndexedI,    // indexed with int constant.
        Method,      // of form obj.<name>.
        MethodK,     // method indexed by constant, of form obj.<k>.
        Call,        // <call> k.
        VarArgs,     // <vararg>

        // Special
        Self,        // `self` variable.
    }

    /// <summary>
    ///     Identify the type of a variable.
    /// </summary>
    public enum VarKind
    {
        Local,
        UpValue,
        Global
    }

    /// <summary>
    ///     Contains informations on an expression state.
    /// </summary>
    protected class ExprState
    {
        public Position Position { get; set; }
        public ExprKind Kind { get; set; } = ExprKind.Void;
        /// <summary>
        /// For Register and Local kinds this is the register itself; for Reloc it is the number of
        /// registers the pending instruction writes (2 for a self lookup); for Call it is the
        /// register of the called function.
        /// </summary>
        public int Register { get; set; } = NoRegister;
        public long IntValue { get; set; }
        public double NumValue { get; set; }
        public string StrValue { get; set; }
        /// <summary>
        /// Jumps taken when the expression is true (TJumps) or false (FJumps). They stay open until
        /// AssignExprToRegister or a Goto helper patches them.
        /// </summary>
        public CodeGenerator.JumpReference TJumps { get; set; }
        public CodeGenerator.JumpReference FJumps { get; set; }
        /// <summary>
        /// Meaning depends on Kind: constant index for Const, upvalue index for UpValue,
        /// instruction address for Reloc, Call, VarArgs and Jump, and local id for Local. During an
        /// assignment it holds the source register of a Local target.
        /// </summary>
        public int Info { get; set; }
        /// <summary>
        /// Table register for the Indexed kinds and for Method kinds, but an upvalue index for
        /// IndexedUP.
        /// </summary>
        public int IndTbl { get; set; }
        /// <summary>
        /// Key register for Indexed and Method, constant index for IndexedStr, IndexedK and
        /// MethodK, and the raw integer key for IndexedI.
        /// </summary>
        public int IndIdx { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Copied from a local declared const; CompileAssign rejects any plain assignment to a
        /// state that carries it.
        /// </summary>
        public bool IsConst { get; set; }

        /// <summary>
        /// Creates the reference lazily, unresolved and at address 0, and then records the jump at
        /// addr as one more jump to be patched.
        /// </summary>
        public void AddTrueJump(int addr)
        {
            TJumps ??= new CodeGenerator.JumpReference {Address = 0, Resolved = false};
            TJumps.Instructions.Add(addr);
        }

        public void AddFalseJump(int addr)
        {
            FJumps ??= new CodeGenerator.JumpReference {Address = 0, Resolved = false};
            FJumps.Instructions.Add(addr);
        }

        /// <summary>
        /// A missing reference counts as having no jumps, so a state that never branched returns
        /// false.
        /// </summary>
        public bool HasJumps() => TJumps?.Instructions.Count > 0 || FJumps?.Instructions.Count > 0;
    }

    /// <summary>
    ///     Contains informations on a variable.
    /// </summary>
    protected class VarInfos
    {
        /// <summary>
        ///     Gets or sets the kind of variable (local, upvalue, global, etc).
        /// </summary>
        public VarKind Kind { get; set; }

        /// <summary>
        ///     Gets or sets the name of the variable.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets the id of the variable.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        ///     Gets or sets the level where the variable is defined.
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Register that holds the local's value; only meaningful for locals.
        /// </summary>
        public int Register { get; set; }

        /// <summary>
        ///     Number of closures that owns this variable.
        /// </summary>
        public int UvCount { get; set; }

        /// <summary>
        /// Set for locals declared const; FindVariable passes it on to CompileVariable.
        /// </summary>
        public bool IsConst { get; set; }
    }

    /// <summary>
    ///     Contains information about a label.
    /// </summary>
    protected class LabelInfos
    {
        /// <summary>
        ///     Gets or sets the label name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets the jump reference.
        /// </summary>
        public CodeGenerator.JumpReference Jump { get; set; }

        /// <summary>
        ///     Gets or sets the label position.
        /// </summary>
        public Position Position { get; set; }

        /// <summary>
        ///     Gets or sets the block that holds the label, or the pending gotos.
        /// </summary>
        public CompileContext Block { get; set; }

        /// <summary>
        ///     Gets or sets the entry of the same name that this one hides until its block closes.
        /// </summary>
        public LabelInfos Outer { get; set; }
    }

    /// <summary>
    ///     Contains informations about a function.
    /// </summary>
    protected class FunctionContext
    {
        /// <summary>
        /// Each function gets its own CodeGenerator that writes into func, so nested functions
        /// never mix their code.
        /// </summary>
        public FunctionContext(ScriptFunction func)
        {
            Function = func;
            CodeGenerator = new CodeGenerator(func);
        }

        /// <summary>
        ///     Gets the function being defined in this context.
        /// </summary>
        public ScriptFunction Function { get; }

        /// <summary>
        ///     Gets or sets the nesting level of this function; the script's own function is at 0.
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        ///     Gets the <see cref="Code.CodeGenerator" /> for this function.
        /// </summary>
        public CodeGenerator CodeGenerator { get; }

        /// <summary>
        ///     Gets or set the next free register index.
        /// </summary>
        public int Register { get; set; }

        /// <summary>
        ///     Gets or sets the number of registers held by locals; FreeRegister releases no register below it.
        /// </summary>
        public int LocalRegs { get; set; }

        /// <summary>
        ///     Gets the labels visible in the current block of this function, and the gotos that wait for theirs.
        /// </summary>
        public Dictionary<string, LabelInfos> Labels { get; } = new();

        /// <summary>
        ///     Reserves registers in this context.
        ///     <param name="count">Number of registers to be reserved.</param>
        ///     <returns>Returns base register index.</returns>
        /// </summary>
        public int ReserveRegisters(int count = 1)
        {
            // Hands out count consecutive registers from the top. Example: with Register 3 and
            // count 2 it returns 3, Register becomes 5, and the function's frame size grows to at
            // least 5.
            var baseReg = Register;
            Register += count;
            Function.Registers = Math.Max(Function.Registers, Register);
            return baseReg;
        }

        /// <summary>
        /// Only the topmost register can be released, and never one held by a local. Example: with
        /// Register 5 and LocalRegs 2, freeing 4 makes Register 4, but freeing 3 first changes
        /// nothing. Callers therefore free the higher register first.
        /// </summary>
        public void FreeRegister(int reg)
        {
            if (reg >= LocalRegs && Register - 1 == reg)
            {
                Register--;
            }
        }

        /// <summary>
        /// Linear search by name in this function's own upvalue list. The returned VarInfos has the
        /// list index as Id and this function's level; null means this function has no such upvalue
        /// yet.
        /// </summary>
        public VarInfos FindUpValue(string name)
        {
            var upValues = Function.UpValues;
            for (int i = 0, il = upValues.Count; i < il; i++)
            {
                if (upValues[i].Name == name)
                {
                    return new VarInfos {Kind = VarKind.UpValue, Id = i, Name = name, Level = Level};
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the entry currently visible for the name, which may be a defined label or a goto
        /// still waiting for its label, or null.
        /// </summary>
        public LabelInfos FindLabel(string name)
        {
            if (Labels.TryGetValue(name, out var label))
            {
                return label;
            }

            return null;
        }

        /// <summary>
        /// A label entry is created either by its definition or by a forward goto. Re-adding the
        /// same name hides the previous entry until the block closes.
        /// </summary>
        public LabelInfos NewLabel(string name, CodeGenerator.JumpReference jRef, Position position, CompileContext block)
        {
            // Outer keeps the entry of the same name that the new one hides, so CloseContext can
            // put it back when this block ends.
            var label = new LabelInfos {Name = name, Jump = jRef, Position = position, Block = block, Outer = FindLabel(name)};
            Labels[label.Name] = label;
            // The block remembers the name, so its CloseContext visits this entry.
            block.Labels.Add(name);
            return label;
        }
    }

    /// <summary>
    ///     Contains informations about compile step.
    /// </summary>
    protected class CompileContext
    {
        /// <summary>
        /// Enclosing block, which may belong to an outer function; null only for the root.
        /// </summary>
        public CompileContext Previous { get; set; }
        public FunctionContext Function { get; set; }
        /// <summary>
        /// Block depth counted from the root, raised by both block and function contexts. It
        /// differs from Function.Level, which counts functions only.
        /// </summary>
        public int Level { get; set; }
        /// <summary>
        /// Creates values and syntax errors; the same object is passed down to every child context.
        /// </summary>
        public IScriptCode ScriptCode { get; set; }
        /// <summary>
        /// Locals of this block in declaration order; FindVariable searches them newest first.
        /// </summary>
        public List<VarInfos> Variables { get; } = new();
        /// <summary>
        ///     Names of the labels defined in this block, and of the gotos that wait in it; labels
        ///     stop being visible when it closes, and waiting gotos move to the enclosing block.
        /// </summary>
        public List<string> Labels { get; } = new();
        /// <summary>
        /// True for the outermost block of a function. Only that block looks in the function's
        /// upvalues, and its closing checks labels and skips the close instruction.
        /// </summary>
        public bool FunctionBlock { get; set; }
        public bool IsLoop { get; set; }
        /// <summary>
        /// Targets of continue (LoopBegin) and break (LoopEnd) for a loop block.
        /// </summary>
        public CodeGenerator.JumpReference LoopBegin { get; set; }
        public CodeGenerator.JumpReference LoopEnd { get; set; }

        /// <summary>
        ///     Gets or sets the number of locals this block created, each of which raised the function's local register base.
        /// </summary>
        public int LocalRegs { get; set; }

        /// <summary>
        /// With reg &lt; 0 the next register is reserved and counted in both the function's and
        /// this block's LocalRegs, so FreeRegister will not release it until the block closes. With
        /// an explicit reg nothing is counted. Id is the index in the function's LocalVars, and
        /// StartPC starts at the current code size; callers may move it later.
        /// </summary>
        public VarInfos NewLocalVar(string name, int reg = ScriptCompiler.NoRegister, bool isConst = false)
        {
            var r = reg < 0 ? Function.ReserveRegisters() : reg;
            var locVar = new LocalVar {Name = name, StartPC = Function.Function.Code.Count};

            var varInfo = new VarInfos
            {
                Kind = VarKind.Local, Id = Function.Function.LocalVars.Count, Register = r, Name = name, Level = Function.Level, IsConst = isConst
            };
            if (reg < 0)
            {
                Function.LocalRegs++;
                LocalRegs++;
            }

            Function.Function.LocalVars.Add(locVar);
            Variables.Add(varInfo);

            return varInfo;
        }

        /// <summary>
        /// Resolves a name among upvalues only, never locals; it is used for _ENV. If the name is
        /// found only in an outer function, each function level in between gets its own upvalue
        /// pointing to the level above. Example: a level-2 function asking for _ENV makes level 1
        /// add {InStack false, Index 0} and level 2 add an entry that points to level 1's index.
        /// </summary>
        public VarInfos GetUpValue(string name)
        {
            var uv = Function.FindUpValue(name);
            if (uv != null)
            {
                return uv;
            }

            // At the root there is no Previous, so an unknown name gives null.
            uv = Previous?.GetUpValue(name);

            if (uv == null)
            {
                return null;
            }

            // Found in an earlier block of this same function, so no new upvalue is needed.
            if (uv.Level == Function.Level)
            {
                return uv;
            }

            // The outer result is at a lower level; it is chained as an upvalue of an upvalue
            // (InStack false, Index = its Id in the outer function).
            var uvs = Function.Function.UpValues;

            var uDef = new UpValueDef {Name = uv.Name, InStack = false, Index = uv.Id};

            uv = new VarInfos
            {
                Kind = VarKind.UpValue,
                Id = uvs.Count,
                Name = uv.Name,
                Level = Function.Level
            };
            uvs.Add(uDef);

            return uv;
        }

        /// <summary>
        /// Search order is: innermost local first (Reverse makes shadowing locals win), then outer
        /// blocks, then, from the function's own block, this function's upvalues and the enclosing
        /// function. Anything still unresolved becomes a global.
        /// </summary>
        public VarInfos FindVariable(string name)
        {
            // An upvalue found by the function block stops the search, so a second reference to an
            // already captured name reuses that upvalue instead of adding a duplicate.
            var var = Variables.Reverse<VarInfos>().FirstOrDefault(v => v.Name == name) ??
                      (FunctionBlock ? Function.FindUpValue(name) : null) ??
                      Previous?.FindVariable(name) ??
                      new VarInfos {Kind = VarKind.Global, Name = name};
            // A result from another function level must be reached through an upvalue. Globals are
            // left as they are, since their kind matches neither case below.
            if (var.Level != Function.Level)
            {
                UpValueDef up = null;
                switch (var.Kind)
                {
                    case VarKind.Local:
                        // A local of the directly enclosing function is captured from its stack
                        // register, and UvCount marks its block so closing it emits a close.
                        // Example: local x in register 3 at level 0, used at level 2, becomes
                        // {InStack true, Index 3} in level 1, then an upvalue of that upvalue in
                        // level 2.
                        up = new UpValueDef {Name = name, InStack = true, Index = var.Register};
                        var.UvCount++;
                        break;
                    case VarKind.UpValue:
                        up = new UpValueDef {Name = name, InStack = false, Index = var.Id};
                        break;
                }

                if (up != null)
                {
                    var = new VarInfos
                    {
                        Kind = VarKind.UpValue, Id = Function.Function.UpValues.Count, Name = up.Name, Level = Function.Level
                    };
                    // The new upvalue's Id is its index before it is added, so Id and list
                    // position match.
                    Function.Function.UpValues.Add(up);
                }
            }

            return var;
        }

        /// <summary>
        /// Walks outward only through blocks of the same function, so break and continue never
        /// reach a loop in an enclosing function; null means no loop is open.
        /// </summary>
        public CompileContext FindCurrentLoop()
        {
            // Don't search further than current function. This allow separation between functions.
            var level = Function.Level;
            for (var c = this; c != null && c.Function.Level == level; c = c.Previous)
            {
                if (c.IsLoop)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Ends this block: hands its locals' registers back to FreeRegister, settles its labels,
        /// closes the function's labels if this is a function block, sets each local's EndPC, and
        /// emits a close when a local was captured.
        /// </summary>
        public void CloseContext(Position closePosition)
        {
            // Lowers the base below which FreeRegister refuses to release, so the registers of
            // this block's locals can be reused.
            Function.LocalRegs -= LocalRegs;
            // Gotos still waiting move to the enclosing block, joining those that wait there; a
            // label of this block gives back the entry it hid.
            foreach (var label in Labels.Select(name => Function.Labels[name]))
            {
                // A defined label of this block stops being visible, and at a function block even
                // waiting gotos stop here. The hidden entry is restored, or the name is dropped if
                // nothing was hidden. An unresolved entry with nothing to restore stays, so the
                // check below reports it.
                if (label.Jump.Resolved || FunctionBlock)
                {
                    if (label.Outer != null)
                        Function.Labels[label.Name] = label.Outer;
                    else if (label.Jump.Resolved)
                        Function.Labels.Remove(label.Name);
                }
                else if (label.Outer?.Block == Previous)
                {
                    // The enclosing block already has gotos waiting for this name, so these jumps
                    // join them and one entry remains.
                    label.Outer.Jump.Instructions.AddRange(label.Jump.Instructions);
                    Function.Labels[label.Name] = label.Outer;
                }
                else
                {
                    // Otherwise the waiting goto entry simply moves up one block, where a later
                    // label of that name can still resolve it.
                    label.Block = Previous;
                    Previous.Labels.Add(label.Name);
                }
            }

            if (FunctionBlock)
            {
                // Function being closed.

                // Validate that all labels are properly closed.
                foreach (var label in Function.Labels.Values.Where(l => !l.Jump.Resolved))
                {
                    // Reports the first goto whose label was never defined anywhere it could see.
                    throw MakeSyntaxError(string.Format(SR.Err_Syntax_NonVisibleLabel, label.Name, "goto", label.Position.Line), closePosition);
                }
            }

            // Code size at closing marks where this block's locals go out of scope.
            var pc = Function.Function.Code.Count;

            // Set the end of scope for each local variable.
            var vars = Function.Function.LocalVars;
            foreach (var vi in Variables.Where(v => v.Kind == VarKind.Local))
            {
                // Set End PC.
                vars[vi.Id].EndPC = pc;
            }

            // Emit 'OP_CLOSE'
            // A function's own block needs no close, because returning already leaves the frame.
            // Other blocks close even after a trailing return, which may be conditional. The close
            // starts at the lowest local register of this block.
            if (!FunctionBlock &&
                Variables.Where(v => v.UvCount > 0).ToArray().Length > 0)
            {
                var slevel = Variables.Min(v => v.Register);
                Function.CodeGenerator.EmitClose(slevel, closePosition);
            }
        }

        /// <summary>
        /// Builds the error through ScriptCode with the current function's source and the given
        /// position.
        /// </summary>
        public SyntaxError MakeSyntaxError(string message, Position? position) =>
            ScriptCode.MakeSyntaxError(message, null, Function.Function.Source, position);
    }

    /// <summary>
    /// Follows Current, so it switches to the nested function's generator while a function literal
    /// compiles.
    /// </summary>
    protected CodeGenerator CodeGenerator => Current.Function.CodeGenerator;

    /// <summary>
    ///     Reserves a register. Discharge previous expression to a register.
    /// </summary>
    /// <returns>New register index.</returns>
    protected int ReserveRegister()
    {
        // Pending left operands are loaded first, so they take lower registers than the one
        // returned here; this keeps operands in source order, which Concat and calls depend on.
        DischargePreviousStates();
        return Current.Function.ReserveRegisters();
    }

    /// <summary>
    /// Also called before an operand that branches (comparison, and/or), so the loads of pending
    /// left operands never land on only one of its paths.
    /// </summary>
    protected void DischargePreviousStates()
    {
        // A left operand loaded here is no longer pending, since its ExprState is changed in place
        // to Register.
        if (dischargePrevious && PreviousStates.Count > 0)
        {
            dischargePrevious = false;

            // A Stack enumerates newest first, so Reverse loads the outermost pending operand
            // first and gives it the lowest register.
            foreach (var state in PreviousStates.Reverse())
            {
                DischargeExprToAnyReg(state);
            }

            dischargePrevious = true;
        }
    }

    protected void FreeRegister(int reg)
    {
        Current.Function.FreeRegister(reg);
    }

    /// <summary>
    /// Frees the higher register first, since FreeRegister only releases the top. Example: with
    /// Register 6, freeing 5 then 4 brings Register to 4, while the other order only releases 5.
    /// </summary>
    protected void FreeRegisters(int regA, int regB)
    {
        if (regA > regB)
        {
            FreeRegister(regA);
            FreeRegister(regB);
        }
        else
        {
            FreeRegister(regB);
            FreeRegister(regA);
        }
    }

    /// <summary>
    /// Only Register kinds hold a temporary that can be released; other kinds are returned
    /// unchanged.
    /// </summary>
    protected ExprState FreeRegister(ExprState state)
    {
        if (state.Kind == ExprKind.Register)
        {
            FreeRegister(state.Register);
        }

        return state;
    }

    /// <summary>
    /// Frees the register-held operands of a pair, higher register first; FreeRegister ignores any
    /// state that is not in a register.
    /// </summary>
    protected void FreeRegisters(ExprState expA, ExprState expB)
    {
        if (expA.Kind == ExprKind.Register && expA.Kind == ExprKind.Register)
        {
            if (expA.Register > expB.Register)
            {
                FreeRegister(expA);
                FreeRegister(expB);
            }
            else
            {
                FreeRegister(expB);
                FreeRegister(expA);
            }
        }
        else if (expA.Kind == ExprKind.Register)
        {
            FreeRegister(expA);
        }
        else
        {
            FreeRegister(expB);
        }
    }

    /// <summary>
    ///     Compiles an expression and returns its current state.
    /// </summary>
    /// <param name="expr"><see cref="ExpressionNode" /> to be compiled.</param>
    /// <param name="prev">Compile state of the previous expression in list (if any).</param>
    protected ExprState CompileExpression(ExpressionNode expr, ExprState prev = null)
    {
        if (prev != null)
        {
            PreviousStates.Push(prev);
        }
        expr.Accept(this);
        if (prev != null)
        {
            PreviousStates.Pop();
        }
        // The state pushed by the visitor is popped here, so ExprStates keeps the same depth
        // across the call.
        return ExprStates.Pop();
    }

    protected int RegisterConstant(long value) => CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(value));

    protected int RegisterConstant(double value) => CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(value));

    protected int RegisterConstant(string value) => CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(value));

    /// <summary>
    /// Marks the state as the instruction at pc with its A operand still open and one result
    /// register.
    /// </summary>
    protected ExprState RelocExpr(ExprState state, int pc)
    {
        state.Info = pc;
        state.Kind = ExprKind.Reloc;
        state.Register = 1;
        return state;
    }

    /// <summary>
    /// Turns variable and indexing kinds into values: a local becomes its own register, and the
    /// others emit their load with A = 0 and become Reloc. Table and key temporaries are freed
    /// before the load, so the result can reuse them. Example: table in register 5 and key in 6
    /// with Register 7: both are freed, Register drops to 5, and the later destination is 5. Kinds
    /// not listed are left unchanged.
    /// </summary>
    protected void DischargeVariable(ExprState expr)
    {
        switch (expr.Kind)
        {
            case ExprKind.Local:
                expr.Kind = ExprKind.Register;
                break;
            case ExprKind.UpValue:
                // The 0 in A is a placeholder, patched by DischargeExprToReg once a destination is
                // known.
                expr.Info = CodeGenerator.EmitGetUpVal(0, expr.Info, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.Indexed:
                FreeRegisters(expr.IndTbl, expr.IndIdx);
                expr.Info = CodeGenerator.EmitGetTable(0, expr.IndTbl, expr.IndIdx, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.IndexedStr:
                FreeRegister(expr.IndTbl);
                expr.Info = CodeGenerator.EmitGetField(0, expr.IndTbl, expr.IndIdx, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.IndexedUP:
                // IndTbl here is an upvalue index, not a register, so nothing is freed.
                expr.Info = CodeGenerator.EmitGetTabUp(0, expr.IndTbl, expr.IndIdx, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.IndexedK:
                FreeRegister(expr.IndTbl);
                expr.Info = CodeGenerator.EmitGetK(0, expr.IndTbl, expr.IndIdx, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.IndexedI:
                FreeRegister(expr.IndTbl);
                expr.Info = CodeGenerator.EmitGetI(0, expr.IndTbl, expr.IndIdx, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.Method:
                FreeRegisters(expr.IndTbl, expr.IndIdx);
                expr.Info = CodeGenerator.EmitSelf(0, expr.IndTbl, expr.IndIdx, false, expr.Position);
                // A self lookup writes two consecutive registers (the method and its object),
                // hence 2.
                expr.Register = 2;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.MethodK:
                FreeRegister(expr.IndTbl);
                expr.Info = CodeGenerator.EmitSelf(0, expr.IndTbl, expr.IndIdx, true, expr.Position);
                expr.Register = 2;
                expr.Kind = ExprKind.Reloc;
                break;
            case ExprKind.Call:
            case ExprKind.VarArgs:
                // Used as a single value, a call or ... keeps only its first result.
                SetReturnsOne(expr);
                break;

            case ExprKind.Self:
                expr.Info = CodeGenerator.EmitLoadSelf(0, expr.Position);
                expr.Register = 1;
                expr.Kind = ExprKind.Reloc;
                break;
        }
    }

    /// <summary>
    /// Places the value in reg. Literals emit a load, Reloc patches its A operand, a register is
    /// moved only when it differs, and a Jump is left alone. Every kind except Jump ends as
    /// Register at reg.
    /// </summary>
    protected void DischargeExprToReg(ExprState expr, int reg)
    {
        DischargeVariable(expr);
        switch (expr.Kind)
        {
            case ExprKind.Nil:
                CodeGenerator.EmitLoadNil(reg, 1, expr.Position);
                break;
            case ExprKind.Integer:
                // Integers are loaded by LoadI with the value itself, not through the constant
                // table.
                CodeGenerator.EmitLoadI(reg, Current.ScriptCode.CreateValue(expr.IntValue), expr.Position);
                break;
            case ExprKind.Number:
                CodeGenerator.EmitLoadK(reg, RegisterConstant(expr.NumValue), expr.Position);
                break;
            case ExprKind.String:
                CodeGenerator.EmitLoadK(reg, RegisterConstant(expr.StrValue), expr.Position);
                break;
            case ExprKind.True:
                CodeGenerator.EmitLoadB(reg, true, expr.Position);
                break;
            case ExprKind.False:
                CodeGenerator.EmitLoadB(reg, false, expr.Position);
                break;
            case ExprKind.Const:
                CodeGenerator.EmitLoadK(reg, expr.Info, expr.Position);
                break;
            case ExprKind.Reloc:
                CodeGenerator.SetInstruction(expr.Info, i => i.ChangeA(reg));

                // reg was reserved by the caller; a two-register result (self lookup) needs the
                // next one too. Example: reserved 4, the instruction writes 4 and 5, so Register
                // becomes 6.
                if (expr.Register > 1)
                {
                    Current.Function.ReserveRegisters(expr.Register - 1);
                }

                break;
            case ExprKind.Register:
                if (reg != expr.Register)
                {
                    CodeGenerator.EmitMove(reg, expr.Register, expr.Position);
                }

                break;
            case ExprKind.Jump:
                // A Jump has no register value yet; AssignExprToRegister builds it from the jump
                // lists.
                return;
        }

        expr.Kind = ExprKind.Register;
        expr.Register = reg;
    }

    /// <summary>
    /// Kinds whose discharge frees the table or key registers, which the result may take over.
    /// </summary>
    protected static bool FreesRegisterOnDischarge(ExprKind k)
        => k == ExprKind.Indexed || k == ExprKind.IndexedStr || k == ExprKind.IndexedK || k == ExprKind.IndexedI ||
           k == ExprKind.Method || k == ExprKind.MethodK;

    /// <summary>
    ///     Discharge the expression in a single register and always set it as the next available register (from top).
    /// </summary>
    protected bool DischargeExprToAnyReg(ExprState expr)
    {
        // Ensures the value is in a register and returns true, or returns false when it already
        // was. Calls, ... and indexed values are discharged first. If their result is on the
        // topmost register, no new register is needed: a call's result sits in its function
        // register, which CompileCall leaves as the top. Everything else, locals included, gets a
        // fresh register.
        if (expr.Kind != ExprKind.Register)
        {
            if (IsMultiReturns(expr.Kind) || FreesRegisterOnDischarge(expr.Kind))
            {
                DischargeVariable(expr);
                if (expr.Kind == ExprKind.Register && expr.Register == Current.Function.Register - 1)
                {
                    return true;
                }
            }

            int reg = ReserveRegister();
            DischargeExprToReg(expr, reg);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    ///     If <paramref name="state" /> has pending jumps, materializes the expression value via reloc/assignment.
    ///     Used before compound operations (arithmetic, etc.) to prevent later discharge from overwriting the value.
    /// </summary>
    protected void MaterializeIfJumps(ExprState state)
    {
        // Values with pending jumps are built into a register before another operation uses them;
        // without jumps the state is left as it is.
        if (!state.HasJumps())
        { // no pending jumps
            return;
        }

        AssignExprToNextRegister(state);
    }

    /// <summary>
    /// True if some jump is not governed by a TestSet. Those jumps carry no value, so explicit
    /// true/false loads are needed. A null list needs none.
    /// </summary>
    protected bool NeedValue(CodeGenerator.JumpReference jumps)
    {
        if (jumps == null)
        {
            return false;
        }

        foreach (var jump in jumps.Instructions)
        {
            // The controlling instruction is the test just before the jump, when there is one.
            var (instr, _) = GetJumpControl(jump);
            if (instr.OpCode != OpCode.TestSet)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Tries to patch an instruction by putting its destination register in its A argument.
    ///     If destination register is <see cref="NoRegister" /> or equals B, the tested register, turns the instruction into <see cref="OpCode.Test" />.
    ///     <param name="pc">Program counter to be patched.</param>
    ///     <param name="reg">Destination register.</param>
    ///     <returns>Returns <c>true</c> if an instruction was patched.</returns>
    /// </summary>
    protected bool PatchTestReg(int pc, int reg)
    {
        // Returns false without change for jumps not governed by a TestSet.
        var (instr, address) = GetJumpControl(pc);

        if (instr.OpCode != OpCode.TestSet)
        {
            return false;
        }

        // A different destination becomes TestSet's A. When no destination is wanted, or the value
        // is already in the tested register, the copy is dropped by re-encoding as Test with the
        // tested register in A and the same K.
        if (reg != NoRegister && reg != instr.B)
        {
            CodeGenerator.SetInstruction(address, i => i.ChangeA(reg));
        }
        else
        {
            CodeGenerator.SetInstruction(address, i => Instruction.Encode(OpCode.Test, instr.B, 0, 0, instr.K));
        }

        return true;
    }

    /// <summary>
    ///     Patches multiple jumps in a <see cref="CodeGenerator.JumpReference" /> by providing a value address and a final address.
    /// </summary>
    /// <param name="jRef">jump reference hosting a list of jump instruction addresses.</param>
    /// <param name="vAddress">Value address.</param>
    /// <param name="reg">Destination register.</param>
    /// <param name="tAddress">Destination address.</param>
    protected void ResolveJump(CodeGenerator.JumpReference jRef, int? vAddress, int reg, int? tAddress)
    {
        // Each jump is patched by its kind. TestSet jumps, which copy the value themselves, go to
        // tAddress; the others go to vAddress, where the value is loaded. null addresses are
        // passed on to ResolveJumpRef unchanged.
        CodeGenerator.ResolveJumpRef(jRef, tAddress, (pc, instr) =>
        {
            if (PatchTestReg(pc, reg))
            {
                return tAddress;
            }
            else
            {
                return vAddress;
            }
        });
    }

    /// <summary>
    ///     Converts any expression into a value and discharges it into a register.
    /// </summary>
    protected void AssignExprToRegister(ExprState state, int reg)
    {
        // Builds any expression, jump lists included, into reg; afterwards the state is a plain
        // Register with no jumps.
        DischargeExprToReg(state, reg);
        if (state.Kind == ExprKind.Jump)
        {
            // A comparison's own jump is taken when it holds, so it joins the true list.
            state.AddTrueJump(state.Info);
        }

        if (state.HasJumps())
        {
            int? valAddress = null;
            int? trueAddress = null;

            // Layout when loads are needed: an optional jump over them, then a LoadFalse that
            // skips the next instruction (valAddress), then LoadTrue (trueAddress). False jumps
            // land on the first load and true jumps on the second.
            if (NeedValue(state.TJumps) || NeedValue(state.FJumps))
            {
                CodeGenerator.JumpReference jFalse = null;
                // A value already placed in reg must jump past both loads. A pure comparison has
                // no such value: falling through means false, so it runs straight into the false
                // load.
                if (state.Kind != ExprKind.Jump)
                {
                    jFalse = CodeGenerator.CreateJumpRef(false);
                    // Jump if a valid state is false
                    CodeGenerator.EmitJmp(jFalse, state.Position);
                }

                valAddress = CodeGenerator.EmitLoadFalseAndSkip(reg, state.Position);
                trueAddress = CodeGenerator.EmitLoadB(reg, true, state.Position);

                CodeGenerator.ResolveJumpRef(jFalse);
            }

            // TestSet jumps get reg as destination and skip the loads; other jumps land on the
            // matching load.
            ResolveJump(state.FJumps, valAddress, reg, null);
            ResolveJump(state.TJumps, trueAddress, reg, null);
        }

        state.Kind = ExprKind.Register;
        state.Register = reg;
        state.FJumps = null;
        state.TJumps = null;
    }

    /// <summary>
    ///     Converts an expression into a value and discharges it into the next register.
    /// </summary>
    protected void AssignExprToNextRegister(ExprState state)
    {
        // The value's own temporary is freed before reserving, so a value already on top is reused
        // in place. Example: a Reloc whose instruction result is wanted in 7 when Register is 7
        // gets register 7 and no move.
        DischargeVariable(state);
        FreeRegister(state);
        var reg = ReserveRegister();
        AssignExprToRegister(state, reg);
    }

    /// <summary>
    /// Writes the value in reg to the place target describes: an upvalue, a table slot or a local's
    /// register. Self cannot be assigned.
    /// </summary>
    protected void StoreToVariable(ExprState target, int reg)
    {
        switch (target.Kind)
        {
            case ExprKind.IndexedUP:
                CodeGenerator.EmitSetTabUp(target.IndTbl, target.IndIdx, reg, false, target.Position);
                break;
            case ExprKind.UpValue:
                CodeGenerator.EmitSetUpVal(target.Info, reg, target.Position);
                break;
            case ExprKind.Indexed:
                CodeGenerator.EmitSetTable(target.IndTbl, target.IndIdx, reg, false, target.Position);
                break;
            case ExprKind.IndexedStr:
                CodeGenerator.EmitSetField(target.IndTbl, target.IndIdx, reg, false, target.Position);
                break;
            case ExprKind.IndexedK:
                CodeGenerator.EmitSetK(target.IndTbl, target.IndIdx, reg, false, target.Position);
                break;
            case ExprKind.IndexedI:
                CodeGenerator.EmitSetI(target.IndTbl, target.IndIdx, reg, false, target.Position);
                break;
            case ExprKind.Local:
                // For a local the value is moved into the local's own register.
                CodeGenerator.EmitMove(target.Register, reg, target.Position);
                break;
            case ExprKind.Self:
                throw Current.MakeSyntaxError(SR.Err_CantAssignToSelf, target.Position);
        }
    }

    /// <summary>
    /// Folds a binary operation on two literals into state and returns true, or returns false to
    /// leave it to run time. Integer rules run first: 2 + 3 stays Integer 5. With a float involved,
    /// integers are widened: 2 + 1.5 gives Number 3.5. Division always widens, so 6 / 3 gives
    /// Number 2.0.
    /// </summary>
    protected bool OptimizeExprStates(ExprState state, ExprState other, BinaryOperator op)
    {
        bool IsInteger() => state.Kind == ExprKind.Integer && other.Kind == ExprKind.Integer;

        // Widens integer operands to Number in place when at least one side is numeric on both
        // sides; the states keep that kind even if no fold follows.
        bool IsNumber()
        {
            if (state.Kind == ExprKind.Number && other.Kind == ExprKind.Number)
            {
                return true;
            }
            else if (state.Kind == ExprKind.Number && other.Kind == ExprKind.Integer)
            {
                other.NumValue = other.IntValue;
                other.Kind = ExprKind.Number;
                return true;
            }
            else if (state.Kind == ExprKind.Integer && other.Kind == ExprKind.Number)
            {
                state.NumValue = state.IntValue;
                state.Kind = ExprKind.Number;
                return true;
            }
            else if (state.Kind == ExprKind.Integer && other.Kind == ExprKind.Integer)
            {
                state.NumValue = state.IntValue;
                state.Kind = ExprKind.Number;
                other.NumValue = other.IntValue;
                other.Kind = ExprKind.Number;
                return true;
            }

            return false;
        }

        bool IsString() => state.Kind == ExprKind.String && other.Kind == ExprKind.String;

        bool IsBool() => (state.Kind == ExprKind.True || state.Kind == ExprKind.False) &&
                         (other.Kind == ExprKind.True || other.Kind == ExprKind.False);

        // Tries integer arithmetic first and falls back to floating point, so two integers never
        // widen for add, sub or mul.
        bool Operate(Func<long, long, long> intOp, Func<double, double, double> numOp) => OperateInt(intOp) || OperateNum(numOp);

        bool OperateInt(Func<long, long, long> intOp)
        {
            if (IsInteger())
            {
                state.IntValue = intOp(state.IntValue, other.IntValue);
                return true;
            }

            return false;
        }

        bool OperateNum(Func<double, double, double> numOp)
        {
            if (IsNumber())
            {
                state.NumValue = numOp(state.NumValue, other.NumValue);
                return true;
            }

            return false;
        }

        bool OperateStr(Func<string, string, string> strOp)
        {
            if (IsString())
            {
                state.StrValue = strOp(state.StrValue, other.StrValue);
                return true;
            }

            return false;
        }

        bool OperateBool(Func<bool, bool, bool> boolOp)
        {
            if (IsBool())
            {
                // Bitwise operators on two boolean literals fold to a boolean: true & false gives
                // False.
                state.Kind = boolOp(state.Kind == ExprKind.True, other.Kind == ExprKind.True) ? ExprKind.True : ExprKind.False;
                return true;
            }

            return false;
        }

        switch (op)
        {
            case BinaryOperator.Add:
                return Operate((a, b) => a + b, (a, b) => a + b);
            case BinaryOperator.Sub:
                return Operate((a, b) => a - b, (a, b) => a - b);
            case BinaryOperator.Mul:
                return Operate((a, b) => a * b, (a, b) => a * b);
            case BinaryOperator.Div:
                // A zero divisor is never folded, so 1 / 0 is computed at run time.
                if (other.Kind == ExprKind.Integer && other.IntValue == 0 || other.Kind == ExprKind.Number && other.NumValue == 0d)
                {
                    return false;
                }

                return OperateNum((a, b) => a / b);
            case BinaryOperator.Pow:
                return OperateNum((a, b) => Math.Pow(a, b));
            case BinaryOperator.BinAnd:
                return OperateInt((a, b) => a & b) || OperateBool((a, b) => a & b);
            case BinaryOperator.BinXor:
                return OperateInt((a, b) => a ^ b) || OperateBool((a, b) => a ^ b);
            case BinaryOperator.BinOr:
                return OperateInt((a, b) => a | b) || OperateBool((a, b) => a | b);
            case BinaryOperator.Concat:
                // Only two string literals fold: "a" .. "b" becomes "ab".
                return OperateStr((a, b) => a + b);
        }

        // Floor division, modulo and shifts are left to run time: C#'s operators round, sign and
        // mask differently, and a zero divisor must fail where the VM fails, not at load.
        return false;
    }

    /// <summary>
    /// Checks s2 first. If only s1 matches and flipping is allowed, the references are swapped so
    /// the matching state is always s2, and flipped tells the caller the operand order changed.
    /// Example: for 5 &lt; x, s1 is 5, so afterwards s1 is x, s2 is 5 and flipped is true.
    /// </summary>
    protected bool IsOneOfKind(ExprKind kind, ref ExprState s1, ref ExprState s2, bool canFlip, out bool flipped)
    {
        flipped = false;
        if (s2.Kind == kind)
        {
            return true;
        }
        else if (canFlip && s1.Kind == kind)
        {
            flipped = true;
            (s1, s2) = (s2, s1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves a numeric literal into the constant table and returns true, when its index fits a C
    /// operand. Integers are moved only when includeInt is set.
    /// </summary>
    protected bool NumberToConstant(ExprState state, bool includeInt)
    {
        if (includeInt && state.Kind == ExprKind.Integer && RegisterConstant(state.IntValue) <= Instruction.MaxC)
        {
            state.Info = RegisterConstant(state.IntValue);
            state.Kind = ExprKind.Const;
            return true;
        }
        else if (state.Kind == ExprKind.Number && RegisterConstant(state.NumValue) <= Instruction.MaxC)
        {
            state.Info = RegisterConstant(state.NumValue);
            state.Kind = ExprKind.Const;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Kinds whose number of values is known only at run time.
    /// </summary>
    protected bool IsMultiReturns(ExprKind k) => k == ExprKind.Call || k == ExprKind.VarArgs;

    /// <summary>
    /// Patches C to returns + 1: 0 keeps no result (C = 1), and MultiReturns keeps all (C = 0). A
    /// call's results start at its function register, while ... also needs A, taken from reg or a
    /// newly reserved register.
    /// </summary>
    protected void SetReturns(ExprState state, int returns, int reg)
    {
        if (state.Kind == ExprKind.Call)
        {
            CodeGenerator.SetInstruction(state.Info, i => i.ChangeC(returns + 1));
        }
        else
        {
            if (reg < 0)
            {
                reg = ReserveRegister();
            }

            CodeGenerator.SetInstruction(state.Info, i => i.ChangeC(returns + 1).ChangeA(reg));
        }
    }

    protected void SetMultiReturns(ExprState state) => SetReturns(state, MultiReturns, NoRegister);

    /// <summary>
    /// A call's single result lands in its function register (its A operand), so the state becomes
    /// a Register there. A ... still needs a destination, so it becomes Reloc.
    /// </summary>
    protected void SetReturnsOne(ExprState state)
    {
        if (state.Kind == ExprKind.Call)
        {
            CodeGenerator.SetInstruction(state.Info, i => i.ChangeC(2));
            state.Kind = ExprKind.Register;
            state.Register = CodeGenerator.GetInstruction(state.Info).A;
        }
        else if (state.Kind == ExprKind.VarArgs)
        {
            CodeGenerator.SetInstruction(state.Info, i => i.ChangeC(2));
            state.Kind = ExprKind.Reloc;
            state.Register = 1;
        }
    }

    /// <summary>
    /// The new FunctionContext starts its register count at 0 and is one function level deeper; the
    /// new block is its function block.
    /// </summary>
    protected CompileContext OpenFunctionContext(ScriptFunction func)
    {
        Current = new CompileContext
        {
            Previous = Current,
            Function = new FunctionContext(func)
            {
                Level = Current.Function.Level + 1
            },
            ScriptCode = Current.ScriptCode,
            Level = Current.Level + 1,
            FunctionBlock = true
        };
        return Current;
    }

    /// <summary>
    /// Shares the current FunctionContext, so registers and labels continue from the enclosing
    /// block.
    /// </summary>
    protected CompileContext OpenBlockContext()
    {
        Current = new CompileContext
        {
            Previous = Current,
            Function = Current.Function,
            ScriptCode = Current.ScriptCode,
            Level = Current.Level + 1
        };
        return Current;
    }

    /// <summary>
    /// Closes the innermost block and returns to its parent, in that order, since closing uses the
    /// block's own Previous.
    /// </summary>
    protected void CloseContext(Position closePosition)
    {
        Current.CloseContext(closePosition);
        Current = Current.Previous;
    }

    /// <summary>
    /// Every expression visitor below pushes exactly one state; CompileExpression pops it.
    /// </summary>
    protected void ProcessCompileExpr<T>(Func<T, ExprState> compiler, T expr) where T : ExpressionNode => ExprStates.Push(compiler(expr));

    void IAstVisitor.Visit(TableConstructNode expr) => ProcessCompileExpr(CompileTableConstruct, expr);

    void IAstVisitor.Visit(ValueNode expr) => ProcessCompileExpr(CompileValue, expr);

    void IAstVisitor.Visit(VarArgsNode expr) => ProcessCompileExpr(CompileVarArgs, expr);

    void IAstVisitor.Visit(CallExprNode expr) => ProcessCompileExpr(CompileCall, expr);

    void IAstVisitor.Visit(ParenExprNode expr) => ProcessCompileExpr(CompileParen, expr);

    void IAstVisitor.Visit(VariableNode expr) => ProcessCompileExpr(CompileVariable, expr);

    void IAstVisitor.Visit(IndexedExprNode expr) => ProcessCompileExpr(CompileIndexed, expr);

    void IAstVisitor.Visit(BinaryExprNode expr) => ProcessCompileExpr(CompileBinary, expr);

    void IAstVisitor.Visit(UnaryExprNode expr) => ProcessCompileExpr(CompileUnary, expr);

    void IAstVisitor.Visit(FunctionNode func) => ProcessCompileExpr(CompileFunction, func);

    /// <summary>
    /// The VarArg instruction is emitted with A and C at 0; SetReturns or SetReturnsOne fill them
    /// in once the number of values wanted is known.
    /// </summary>
    protected ExprState CompileVarArgs(VarArgsNode value) => new()
    {
        Kind = ExprKind.VarArgs,
        Info = CodeGenerator.EmitVarArg(0, 0, value.Position),
        Position = value.Position,
    };

    /// <summary>
    /// Parentheses cut a call or ... down to one value; other expressions pass through unchanged.
    /// </summary>
    protected ExprState CompileParen(ParenExprNode expr)
    {
        var state = CompileExpression(expr.Inner);
        if (IsMultiReturns(state.Kind))
        {
            SetReturnsOne(state);
        }

        return state;
    }

    /// <summary>
    /// The function goes to the next register and the arguments fill the following ones in order. A
    /// final call or ... passes all its values (argCount -1). Otherwise argCount is the number of
    /// registers after the function. Example: function in 3 and two arguments in 4 and 5 leave
    /// Register 6, so argCount = 6 - 4 = 2.
    /// </summary>
    protected ExprState CompileCall(CallExprNode expr)
    {
        var funcState = CompileExpression(expr.Call);
        AssignExprToNextRegister(funcState);

        CompileListOfExpressions(expr.Args, out var lastState);

        int argCount;
        if (IsMultiReturns(lastState.Kind))
        {
            SetMultiReturns(lastState);
            argCount = MultiReturns;
        }
        else
        {
            if (lastState.Kind != ExprKind.Void)
            {
                AssignExprToNextRegister(lastState);
            }

            argCount = Current.Function.Register - (funcState.Register + 1);
        }

        // The form of call depends on the IndexedExprNode flags: SelfAccess without SelfMethod
        // emits CallM, and any other call emits Call with SelfMethod as its flag.
        bool selfAccess = expr.Call is IndexedExprNode indexed && indexed.SelfAccess && !indexed.SelfMethod;

        bool methodCall = expr.Call is IndexedExprNode indexed2 ? indexed2.SelfMethod : false;

        var state = new ExprState
        {
            Kind = ExprKind.Call,
            Register = funcState.Register,
            Info = selfAccess
                ? CodeGenerator.EmitCallM(funcState.Register, argCount, 0, expr.Position)
                : CodeGenerator.EmitCall(funcState.Register, argCount, 0, methodCall, expr.Position),
        };

        // Argument registers are released and only the function register stays reserved, which is
        // where the first result lands.
        Current.Function.Register = funcState.Register + 1;

        return state;
    }

    /// <summary>
    /// Creates the table in a new register, then stores keyed fields one by one and batches
    /// positional items through SetList.
    /// </summary>
    protected ExprState CompileTableConstruct(TableConstructNode expr)
    {
        var state = new ExprState
            {Position = expr.Position, Register = ReserveRegister(), Kind = ExprKind.Register};
        CodeGenerator.EmitNewTable(state.Register, expr.Position);
        // Array-style items collect in consecutive registers starting here, and are flushed by
        // one SetList for every 50 of them, so a long list never runs out of registers.
        var firstReg = Current.Function.Register;
        // elemCount counts positional items not yet flushed, and stored counts those already
        // flushed, which is passed to SetList as the starting offset.
        var elemCount = 0;
        var stored = 0;
        // Each positional item is held back one step, so the last one can still expand to all its
        // values if it is a call or ....
        var lastExpr = new ExprState{Kind = ExprKind.Void};
        foreach (var tableField in expr.Fields)
        {
            if (lastExpr.Kind != ExprKind.Void)
            {
                AssignExprToNextRegister(lastExpr);
                lastExpr = new ExprState{Kind = ExprKind.Void};
                // Example with 120 positional items: flushes happen with stored 0 and then 50, and
                // the final SetList stores 20 items from offset 100.
                if (Current.Function.Register - firstReg == 50)
                {
                    CodeGenerator.EmitSetList(state.Register, stored, 50, expr.Position);
                    stored += 50;
                    elemCount -= 50;
                    Current.Function.Register = firstReg;
                }
            }

            // A field without an index is positional.
            if (tableField.Index == null)
            {
                lastExpr = CompileExpression(tableField.Value);
                elemCount++;
            }
            else
            {
                var indexExpr = CompileExpression(tableField.Index);
                MaterializeIfJumps(indexExpr);
                // The key becomes a constant for strings and floats, stays raw for integers that
                // fit the B operand, becomes a constant for larger integers, and goes to a
                // register in any other case.
                switch (indexExpr.Kind)
                {
                    case ExprKind.Number:
                        indexExpr.Info = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(indexExpr.NumValue));
                        indexExpr.Kind = ExprKind.Const;
                        break;
                    case ExprKind.String:
                        indexExpr.Info = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(indexExpr.StrValue));
                        indexExpr.Kind = ExprKind.Const;
                        break;
                    case ExprKind.Integer:
                        if (Instruction.IsBValue(indexExpr.IntValue))
                        {
                            break;
                        }
                        indexExpr.Info = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(indexExpr.IntValue));
                        indexExpr.Kind = ExprKind.Const;
                        break;
                    case ExprKind.Const:
                        break;
                    default:
                        DischargeExprToAnyReg(indexExpr);
                        break;
                }
                // Constants past the B and C operands go through registers.
                if (indexExpr.Kind == ExprKind.Const && indexExpr.Info > Instruction.MaxB)
                    DischargeExprToAnyReg(indexExpr);

                var valueExpr = CompileExpression(tableField.Value);
                // A value with jumps is built into a register. Literals become constants so the
                // store can take them as a K operand, and anything else goes to a register.
                if (valueExpr.HasJumps())
                {
                    AssignExprToNextRegister(valueExpr);
                }
                else
                {
                    switch (valueExpr.Kind)
                    {
                        case ExprKind.Const:
                            break;
                        case ExprKind.True:
                            valueExpr.Info = CodeGenerator.RegisterConstant(ScriptValue.True);
                            valueExpr.Kind = ExprKind.Const;
                            break;
                        case ExprKind.False:
                            valueExpr.Info = CodeGenerator.RegisterConstant(ScriptValue.False);
                            valueExpr.Kind = ExprKind.Const;
                            break;
                        case ExprKind.Integer:
                            valueExpr.Info = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(valueExpr.IntValue));
                            valueExpr.Kind = ExprKind.Const;
                            break;
                        case ExprKind.Number:
                            valueExpr.Info = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(valueExpr.NumValue));
                            valueExpr.Kind = ExprKind.Const;
                            break;
                        case ExprKind.String:
                            valueExpr.Info = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(valueExpr.StrValue));
                            valueExpr.Kind = ExprKind.Const;
                            break;
                        default:
                            DischargeExprToAnyReg(valueExpr);
                            break;
                    }
                }

                if (valueExpr.Kind == ExprKind.Const && valueExpr.Info > Instruction.MaxC)
                    DischargeExprToAnyReg(valueExpr);
                // kComp tells the store whether valIndex is a constant index or a register.
                var kComp = valueExpr.Kind == ExprKind.Const;
                var valIndex = kComp ? valueExpr.Info : valueExpr.Register;

                switch (indexExpr.Kind)
                {
                    case ExprKind.Const:
                        // Keys that came from a string literal keep StrValue, which selects
                        // SetField; other constants use SetK.
                        if (indexExpr.StrValue != null)
                        {
                            CodeGenerator.EmitSetField(state.Register, indexExpr.Info, valIndex, kComp, indexExpr.Position);
                        }
                        else
                        {
                            CodeGenerator.EmitSetK(state.Register, indexExpr.Info, valIndex, kComp, indexExpr.Position);
                        }

                        break;
                    case ExprKind.Integer:
                        // A small integer key is encoded directly in the instruction.
                        CodeGenerator.EmitSetI(state.Register, (int)indexExpr.IntValue, valIndex, kComp, indexExpr.Position);
                        break;
                    default:
                        // A key already in a register, including a constant that was too large for
                        // B, uses SetTable.
                        DischargeExprToAnyReg(indexExpr);
                        CodeGenerator.EmitSetTable(state.Register, indexExpr.Register, valIndex, kComp, indexExpr.Position);
                        break;
                }

                // Key and value temporaries are released before the next field, so keyed fields do
                // not use up registers.
                FreeRegisters(indexExpr, valueExpr);
            }
        }

        // Flushes what remains. Nothing is emitted when every positional item was already flushed
        // or none existed.
        if (elemCount > 0)
        {
            int itemCount;
            if (IsMultiReturns(lastExpr.Kind))
            {
                SetMultiReturns(lastExpr);
                // 0 is passed for a trailing call or ..., whose number of values is known only at
                // run time.
                itemCount = 0;
            }
            else
            {
                if (lastExpr.Kind != ExprKind.Void)
                {
                    AssignExprToNextRegister(lastExpr);
                }

                itemCount = Current.Function.Register - firstReg;
            }

            CodeGenerator.EmitSetList(state.Register, stored, itemCount, expr.Position);
            // The item registers are released once SetList has consumed them.
            Current.Function.Register = firstReg;
        }

        return state;
    }

    /// <summary>
    /// nil, booleans, numbers and strings stay as literal states with no code, so folding and
    /// constant operands can use them. Any other value goes straight to the constant table.
    /// </summary>
    protected ExprState CompileValue(ValueNode value)
    {
        ExprState state;
        var scriptValue = value.Value;
        var position = value.Position;
        if (scriptValue == ScriptValue.Nil)
        {
            state = new ExprState {Kind = ExprKind.Nil, Position = position};
        }
        else if (scriptValue == ScriptValue.True)
        {
            state = new ExprState {Kind = ExprKind.True, Position = position};
        }
        else if (scriptValue == ScriptValue.False)
        {
            state = new ExprState {Kind = ExprKind.False, Position = position};
        }
        else if (scriptValue.IsInt())
        {
            state = new ExprState
                {Kind = ExprKind.Integer, IntValue = scriptValue.AsInt().Value, Position = position};
        }
        else if (scriptValue.IsFloat())
        {
            state = new ExprState
                {Kind = ExprKind.Number, NumValue = scriptValue.AsFloat().Value, Position = position};
        }
        else if (scriptValue.IsString())
        {
            state = new ExprState
                {Kind = ExprKind.String, StrValue = scriptValue.AsString(), Position = position};
        }
        else
        {
            state = new ExprState
            {
                Kind = ExprKind.Const,
                Info = CodeGenerator.RegisterConstant(scriptValue),
                Position = position,
            };
        }

        return state;
    }

    /// <summary>
    /// A name resolves to a local register, an upvalue, or, when neither exists, a field of _ENV.
    /// An unresolved self becomes the Self kind; inside a method self is a declared local and
    /// resolves as Local.
    /// </summary>
    protected ExprState CompileVariable(VariableNode variable)
    {
        var state = new ExprState();
        var v = Current.FindVariable(variable.Name);
        switch (v.Kind)
        {
            case VarKind.Local:
                state.Kind = ExprKind.Local;
                state.Register = v.Register;
                state.Info = v.Id;
                state.Position = variable.Position;
                state.Name = v.Name;
                state.IsConst = v.IsConst;
                break;
            case VarKind.UpValue:
                state.Kind = ExprKind.UpValue;
                state.Info = v.Id;
                state.Position = variable.Position;
                break;
            case VarKind.Global:
            default:
                if (v.Name == "self")
                {
                    state.Kind = ExprKind.Self;
                }
                else
                {
                    // _ENV is looked up through upvalues at every reference, so nested functions
                    // gain the chain of upvalues they need.
                    var envUv = Current.GetUpValue(EnvName);
                    state.Kind = ExprKind.IndexedUP;
                    state.IndTbl = envUv.Id;
                    state.IndIdx = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(v.Name));
                    // A name past the C operand indexes _ENV from a register, by a key in a
                    // register.
                    if (state.IndIdx > Instruction.MaxC)
                    {
                        // Both the _ENV table and the key are loaded into fresh registers, turning
                        // the access into a plain Indexed one.
                        state.IndTbl = ReserveRegister();
                        CodeGenerator.EmitGetUpVal(state.IndTbl, envUv.Id, variable.Position);
                        int key = ReserveRegister();
                        CodeGenerator.EmitLoadK(key, state.IndIdx, variable.Position);
                        state.IndIdx = key;
                        state.Kind = ExprKind.Indexed;
                    }
                }

                state.Position = variable.Position;
                break;
        }

        return state;
    }

    /// <summary>
    /// The table is always placed in a newly reserved register, even when it is a local, and the
    /// key is then sorted into the cheapest form of access.
    /// </summary>
    protected ExprState CompileIndexed(IndexedExprNode expr)
    {
        var tableState = CompileExpression(expr.Table);
        DischargeVariable(tableState);
        FreeRegister(tableState);
        var tableReg = ReserveRegister();
        AssignExprToRegister(tableState, tableReg);
        tableState.IndTbl = tableReg;
        tableState.Kind = ExprKind.Indexed;

        var indexState = CompileExpression(expr.Index);
        MaterializeIfJumps(indexState);

        if (indexState.Kind == ExprKind.String)
        {
            tableState.IndIdx = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(indexState.StrValue));
            tableState.Kind = ExprKind.IndexedStr;
        }
        else if (indexState.Kind == ExprKind.Const)
        {
            tableState.IndIdx = indexState.Info;
            tableState.Kind = ExprKind.IndexedK;
        }
        else if (indexState.Kind == ExprKind.Number)
        {
            tableState.IndIdx = CodeGenerator.RegisterConstant(Current.ScriptCode.CreateValue(indexState.NumValue));
            tableState.Kind = ExprKind.IndexedK;
        }
        else if (indexState.Kind == ExprKind.Integer && Instruction.IsBValue(indexState.IntValue))
        {
            // Integer keys that fit the 8-bit operand are kept raw, to be encoded directly in the
            // get or set instruction.
            tableState.IndIdx = (int)indexState.IntValue;
            tableState.Kind = ExprKind.IndexedI;
        }
        else
        {
            DischargeExprToAnyReg(indexState);
            tableState.IndIdx = indexState.Register;
        }

        // A constant key past the C operand goes through a register as well.
        if ((tableState.Kind == ExprKind.IndexedStr || tableState.Kind == ExprKind.IndexedK) && tableState.IndIdx > Instruction.MaxC)
        {
            // indexState is still the string or float literal here, so it is loaded from the
            // constant table into a register.
            DischargeExprToAnyReg(indexState);
            tableState.IndIdx = indexState.Register;
            tableState.Kind = ExprKind.Indexed;
        }

        // Method forms: a constant key becomes MethodK and a register key becomes Method; an
        // IndexedI key keeps its kind.
        if (expr.SelfMethod || expr.SelfAccess)
        {
            tableState.Kind = tableState.Kind == ExprKind.IndexedK || tableState.Kind == ExprKind.IndexedStr
                ? ExprKind.MethodK
                : tableState.Kind == ExprKind.Indexed
                    ? ExprKind.Method
                    : tableState.Kind;
        }

        return tableState;
    }

    /// <summary>
    /// The right side compiles with the left as pending, so the left value is placed before any
    /// register the right side reserves. That puts the two in consecutive registers for Concat,
    /// which writes its result over the left one. Example: a .. "x" with local a copies a to r,
    /// loads "x" into r+1, concatenates into r and frees r+1.
    /// </summary>
    protected ExprState CompileConcat(BinaryExprNode expr)
    {
        var state = CompileExpression(expr.OpeA);
        MaterializeIfJumps(state);
        var state2 = CompileExpression(expr.OpeB, prev: state);
        MaterializeIfJumps(state2);
        if (OptimizeExprStates(state, state2, BinaryOperator.Concat))
        {
            return state;
        }

        DischargeExprToAnyReg(state);
        DischargeExprToAnyReg(state2);
        FreeRegister(state2);
        CodeGenerator.EmitConcat(state.Register, 2, expr.Position);
        return state;
    }

    /// <summary>
    /// Produces a Jump state: the comparison followed by a jump taken when the relation holds.
    /// Small integer constants use immediate forms, equality with a constant uses EqK, and
    /// everything else compares two registers.
    /// </summary>
    protected ExprState CompileRelational(BinaryExprNode expr)
    {
        // Pending left operands are loaded before any comparison code, so they are set on both
        // paths.
        DischargePreviousStates();
        var exprA = CompileExpression(expr.OpeA);
        DischargeVariable(exprA);
        MaterializeIfJumps(exprA);
        var exprB = exprA.Kind == ExprKind.Integer || exprA.Kind == ExprKind.Number || exprA.Kind == ExprKind.Const
            ? CompileExpression(expr.OpeB) // Unable to chain with inline constants
            : CompileExpression(expr.OpeB, exprA);
        MaterializeIfJumps(exprB);

        var op = expr.Operator;

        bool hasBeenOptimized = false;

        // Applies when either side is an integer literal that fits the signed immediate; after
        // IsOneOfKind that literal is always exprB.
        if (IsOneOfKind(ExprKind.Integer, ref exprA, ref exprB, true, out var flipped) && Instruction.IsSBValue(exprB.IntValue))
        {
            DischargeExprToAnyReg(exprA);
            var coOp = OpCode.EqI;
            // Here jumpIfTrue = true means the condition jumps when the comparison holds. ~= uses false
            // to invert that.
            var jumpIfTrue = true;
            switch (op)
            {
                case BinaryOperator.Eq:
                    coOp = OpCode.EqI;
                    jumpIfTrue = true;
                    break;
                case BinaryOperator.Ne:
                    coOp = OpCode.EqI;
                    jumpIfTrue = false;
                    break;
                case BinaryOperator.Lt:
                    // When the literal was on the left the relation is mirrored: 5 < x becomes x >
                    // 5, so GtI.
                    coOp = flipped ? OpCode.GtI : OpCode.LtI;
                    jumpIfTrue = true;
                    break;
                case BinaryOperator.Le:
                    coOp = flipped ? OpCode.GeI : OpCode.LeI;
                    jumpIfTrue = true;
                    break;
                case BinaryOperator.Gt:
                    coOp = flipped ? OpCode.LtI : OpCode.GtI;
                    jumpIfTrue = true;
                    break;
                case BinaryOperator.Ge:
                    coOp = flipped ? OpCode.LeI : OpCode.GeI;
                    jumpIfTrue = true;
                    break;
            }

            CodeGenerator.EmitRelI(coOp, exprA.Register, (int)exprB.IntValue, jumpIfTrue, expr.Position);
            hasBeenOptimized = true;
        }
        else if (flipped)
        {
            (exprB, exprA) = (exprA, exprB);
        }

        // constant equality check: x ==/~= 5
        if (!hasBeenOptimized && (expr.Operator == BinaryOperator.Eq || expr.Operator == BinaryOperator.Ne))
        {
            // Each check may swap the literal to the right; for == and ~= operand order does not
            // matter.
            if (IsOneOfKind(ExprKind.Integer, ref exprA, ref exprB, true, out _) ||
                IsOneOfKind(ExprKind.Number, ref exprA, ref exprB, true, out _) ||
                IsOneOfKind(ExprKind.Const, ref exprA, ref exprB, true, out _))
            {
                DischargeExprToAnyReg(exprA);
                // Only when the literal becomes a constant whose index fits the C operand is EqK
                // emitted; otherwise the register compare below runs.
                if (NumberToConstant(exprB, true))
                {
                    bool jumpIfTrue = expr.Operator == BinaryOperator.Eq;
                    CodeGenerator.EmitEqK(exprA.Register, exprB.Info, jumpIfTrue, expr.Position);
                    hasBeenOptimized = true;
                }
            }
        }

        // both operands must be on registers. The right side is discharged first, so a table or
        // key temporary it holds is released before a constant left side takes a register.
        if (!hasBeenOptimized)
        {
            DischargeVariable(exprB);
            DischargeExprToAnyReg(exprA);
            if (exprB.Kind != ExprKind.Register)
            {
                DischargeExprToAnyReg(exprB);
            }

            bool jumpIfTrue = true;
            switch (op)
            {
                case BinaryOperator.Eq:
                    CodeGenerator.EmitEq(exprA.Register, exprB.Register, jumpIfTrue, expr.Position);
                    break;
                case BinaryOperator.Ne:
                    jumpIfTrue = false;
                    CodeGenerator.EmitEq(exprA.Register, exprB.Register, jumpIfTrue, expr.Position);
                    break;
                case BinaryOperator.Lt:
                    CodeGenerator.EmitLt(exprA.Register, exprB.Register, jumpIfTrue, expr.Position);
                    break;
                case BinaryOperator.Le:
                    CodeGenerator.EmitLe(exprA.Register, exprB.Register, jumpIfTrue, expr.Position);
                    break;
                // a > b is emitted as b < a, and a >= b as b <= a.
                case BinaryOperator.Gt:
                    CodeGenerator.EmitLt(exprB.Register, exprA.Register, jumpIfTrue, expr.Position);
                    break;
                case BinaryOperator.Ge:
                    CodeGenerator.EmitLe(exprB.Register, exprA.Register, jumpIfTrue, expr.Position);
                    break;
            }
        }

        // Operand temporaries are released, since the comparison has already read them.
        FreeRegisters(exprA, exprB);

        var jRef = CodeGenerator.CreateJumpRef(false);
        // The state now stands for the jump just emitted; Info is its address and TJumps is its
        // reference.
        exprA.Kind = ExprKind.Jump;
        exprA.Info = CodeGenerator.EmitJmp(jRef, expr.Position);
        exprA.TJumps = jRef;
        exprA.Position = expr.Position;
        return exprA;
    }

    /// <summary>
    /// Returns the instruction that decides a jump along with its address. That is the test just
    /// before the jump when the previous instruction is a test, otherwise the jump itself.
    /// </summary>
    protected (Instruction instruction, int address) GetJumpControl(int pc)
    {
        if (pc > 0)
        {
            var instrP = CodeGenerator.GetInstruction(pc - 1);
            if (InstructionDefinition.GetDefinition(instrP).IsTest)
            {
                return (instrP, pc - 1);
            }
        }

        return (CodeGenerator.GetInstruction(pc), pc);
    }

    /// <summary>
    ///     negate condition: change jump behavior (jump on false or on true)
    /// </summary>
    protected void NegateCondition(ExprState state)
    {
        // Flips K on the deciding instruction, so the jump is taken on the opposite outcome.
        var (_, address) = GetJumpControl(state.Info);
        CodeGenerator.SetInstruction(address, i => i.FlipK());
    }

    /// <summary>
    ///     Generates a test instruction followed by a jump.
    ///     <param name="op">Operator.</param>
    ///     <param name="reg">Tested register of Test, or destination register of TestSet.</param>
    ///     <param name="set">Tested register of TestSet, copied to reg when the jump is taken.</param>
    ///     <param name="cond">Truth value of the tested register on which the jump is taken.</param>
    ///     <param name="pos">Position.</param>
    /// </summary>
    protected int MakeConditionalJump(OpCode op, int reg, int set, bool cond, Position pos)
    {
        CodeGenerator.EmitTest(op, reg, set, cond, pos);
        return CodeGenerator.EmitJmp(0, pos);
    }

    /// <summary>
    ///     Generates a jump release if expression is true or false depending on <paramref name="cond" />.
    ///     If the expression is not a jump or a constant, this method try to optimize by switching an <see cref="OpCode.Not" />
    ///     instruction
    ///     with a regular <see cref="OpCode.Test" /> instruction.
    /// </summary>
    protected int JumpCondition(ExprState state, bool cond)
    {
        // If the value is a just-emitted not x, that instruction is removed and x is tested
        // directly with the condition inverted, saving the Not.
        if (state.Kind == ExprKind.Reloc)
        {
            var instr = CodeGenerator.GetInstruction(state.Info);
            if (instr.OpCode == OpCode.Not)
            { // code optimization
                CodeGenerator.RemoveLastInstruction();
                return MakeConditionalJump(OpCode.Test, instr.B, 0, !cond, state.Position);
            }
        }

        // The tested register is freed at once, since TestSet only reads it; its A operand is 0
        // until PatchTestReg sets a destination or turns it into Test.
        DischargeExprToAnyReg(state);
        FreeRegister(state.Register);
        return MakeConditionalJump(OpCode.TestSet, 0, state.Register, cond, state.Position);
    }

    /// <summary>
    /// Continues into the following code when the value is true and jumps away when it is false;
    /// the jump joins FJumps. Used by and, if and while.
    /// </summary>
    protected ExprState GotoNextIfTrue(ExprState state)
    {
        DischargeVariable(state);

        int addr;
        switch (state.Kind)
        {
            case ExprKind.Jump:
                // A comparison jumps when it holds, so it is negated to jump when it fails.
                NegateCondition(state);
                addr = state.Info;
                break;
            case ExprKind.True:
            case ExprKind.String:
            case ExprKind.Integer:
            case ExprKind.Number:
                // Literals that are always true never jump; -1 makes the check below add nothing.
                addr = NoRegister;
                break;
            case ExprKind.Const:
                if (!Current.Function.Function.Constants[state.Info].IsFalse())
                {
                    addr = NoRegister;
                }
                else
                {
                    addr = JumpCondition(state, false);
                }

                break;
            default:
                addr = JumpCondition(state, false);
                break;
        }

        // Only real jump addresses are recorded; -1 means no jump was needed.
        if (addr > 0)
        {
            state.AddFalseJump(addr);
        }

        // True jumps already collected land on the code that follows, with no value copied.
        ResolveJump(state.TJumps, null, NoRegister, null);
        state.TJumps = null;
        return state;
    }

    /// <summary>
    /// Mirror of GotoNextIfTrue for or: falls through when false and jumps, through TJumps, when
    /// true. A comparison already jumps when it holds, so it is kept as is.
    /// </summary>
    protected ExprState GotoNextIfFalse(ExprState state)
    {
        DischargeVariable(state);

        int addr;
        switch (state.Kind)
        {
            case ExprKind.Jump:
                addr = state.Info;
                break;
            case ExprKind.Nil:
            case ExprKind.False:
                addr = NoRegister;
                break;
            case ExprKind.Const:
                if (Current.Function.Function.Constants[state.Info].IsFalse())
                {
                    addr = NoRegister;
                }
                else
                {
                    addr = JumpCondition(state, true);
                }

                break;
            default:
                addr = JumpCondition(state, true);
                break;
        }

        if (addr > 0)
        {
            state.AddTrueJump(addr);
        }

        ResolveJump(state.FJumps, null, NoRegister, null);
        state.FJumps = null;
        return state;
    }

    /// <summary>
    /// Either side may be null; otherwise the source jumps are appended into target, which is
    /// returned.
    /// </summary>
    protected CodeGenerator.JumpReference MergeJumps(CodeGenerator.JumpReference target, CodeGenerator.JumpReference source)
    {
        if (source == null)
        {
            return target;
        }
        else if (target == null)
        {
            return source;
        }
        else
        {
            target.Instructions.AddRange(source.Instructions);
            return target;
        }
    }

    /// <summary>
    /// For a and b, A's false jumps skip B; for a or b, A's true jumps do. The returned state is B
    /// carrying A's jumps, so assigning it later patches every path into one register. Example: in
    /// x and y, a false x jumps past y by TestSet, which copies x into the result register.
    /// </summary>
    protected ExprState CompileLogical(BinaryExprNode expr)
    {
        DischargePreviousStates();
        // discharge operand A
        var exprA = CompileExpression(expr.OpeA);

        exprA = expr.Operator == BinaryOperator.And ? GotoNextIfTrue(exprA) : GotoNextIfFalse(exprA);

        var exprB = CompileExpression(expr.OpeB);
        // A call or `...` gives one value here, as the jumps of the left side carry one. A local
        // stays one, so that a folded `(nil or v) .. x` still copies it next to its right operand.
        if (exprB.Kind != ExprKind.Local)
            DischargeVariable(exprB);

        if (expr.Operator == BinaryOperator.And)
        {
            exprB.FJumps = MergeJumps(exprB.FJumps, exprA.FJumps);
        }
        else
        {
            exprB.TJumps = MergeJumps(exprB.TJumps, exprA.TJumps);
        }

        return exprB;
    }

    /// <summary>
    ///     Compiles a binary operation.
    /// </summary>
    protected ExprState CompileBinary(BinaryExprNode expr)
    {
        // Literal kinds that can become an immediate or a K operand.
        bool IsBinaryOperand(ExprKind k) => k == ExprKind.Integer || k == ExprKind.Number || k == ExprKind.Const;
        bool IsTargetReg(ExprKind k) => k == ExprKind.Register || k == ExprKind.Reloc;
        if (expr.Operator == BinaryOperator.Concat)
        {
            return CompileConcat(expr);
        }

        if (expr.Operator == BinaryOperator.Eq || expr.Operator == BinaryOperator.Ne || expr.Operator == BinaryOperator.Lt || expr.Operator == BinaryOperator.Le ||
            expr.Operator == BinaryOperator.Gt || expr.Operator == BinaryOperator.Ge)
        {
            return CompileRelational(expr);
        }

        if (expr.Operator == BinaryOperator.And || expr.Operator == BinaryOperator.Or)
        {
            return CompileLogical(expr);
        }

        var exprA = CompileExpression(expr.OpeA);
        DischargeVariable(exprA);
        MaterializeIfJumps(exprA);

        ExprState exprB = null;
        var op = expr.Operator;
        exprB = IsBinaryOperand(exprA.Kind)
            ? CompileExpression(expr.OpeB) // Unable to chain with inline constants
            : CompileExpression(expr.OpeB, prev: exprA);
        MaterializeIfJumps(exprB);

        // Folded: exprA now holds the literal result and no code was emitted.
        if (OptimizeExprStates(exprA, exprB, op))
        {
            return exprA;
        }

        bool lReverseKOrder;
        int pc;
        switch (op)
        {
            // lReverseKOrder is true when the integer literal was the left operand; the swap
            // leaves it in exprB either way.
            case BinaryOperator.Add when IsOneOfKind(ExprKind.Integer, ref exprA, ref exprB, true, out lReverseKOrder):
            {
                // An integer whose constant would be past the C operand is added from a register.
                if (!Instruction.IsSCValue(exprB.IntValue) && RegisterConstant(exprB.IntValue) > Instruction.MaxC)
                {
                    // The swap is undone so the general path sees the operands in source order.
                    if (lReverseKOrder)
                        (exprA, exprB) = (exprB, exprA);
                    goto default;
                }
                // The operand's register is freed when it is a temporary (also an and/or already
                // placed in one); FreeRegister never releases a local's register.
                DischargeExprToAnyReg(exprA);
                FreeRegister(exprA);

                // The instruction is emitted with A = 0, and RelocExpr lets its result go wherever
                // the caller wants.
                return RelocExpr(exprA,
                    CodeGenerator.EmitAddI(0, exprA.Register, Current.ScriptCode.CreateValue(exprB.IntValue), lReverseKOrder,
                        expr.Position));
            }
            // Shifts are not commutative, so lReverseKOrder is passed to tell 1 << x apart from x
            // << 1.
            case BinaryOperator.Shl when IsOneOfKind(ExprKind.Integer, ref exprA, ref exprB, true, out lReverseKOrder):
            {
                // An integer past the sC operand is shifted from a register.
                if (!Instruction.IsSCValue(exprB.IntValue))
                {
                    if (lReverseKOrder)
                        (exprA, exprB) = (exprB, exprA);
                    goto default;
                }
                DischargeExprToAnyReg(exprA);
                FreeRegister(exprA);

                return RelocExpr(exprA,
                    CodeGenerator.EmitShlI(0, exprA.Register, (int)exprB.IntValue, lReverseKOrder, expr.Position));
            }
            case BinaryOperator.Shr when IsOneOfKind(ExprKind.Integer, ref exprA, ref exprB, true, out lReverseKOrder):
            {
                // An integer past the sC operand is shifted from a register.
                if (!Instruction.IsSCValue(exprB.IntValue))
                {
                    if (lReverseKOrder)
                        (exprA, exprB) = (exprB, exprA);
                    goto default;
                }
                DischargeExprToAnyReg(exprA);
                FreeRegister(exprA);

                return RelocExpr(exprA,
                    CodeGenerator.EmitShrI(0, exprA.Register, (int)exprB.IntValue, lReverseKOrder, expr.Position));
            }
            default:
                // all the other operations:
                NumberToConstant(exprA, true);
                NumberToConstant(exprB, true);

                // The right side already holds code or a register, while a constant left side has
                // emitted nothing yet, so the right side is placed first.
                bool srcInReg = IsTargetReg(exprB.Kind) && IsBinaryOperand(exprA.Kind);

                // can apply konstant optimization (x + k)?
                bool kConstant = op != BinaryOperator.Shl && op != BinaryOperator.Shr;

                bool flip = false; // represents reverseKOrder

                // local methods
                void DischargeAll(ExprState a, ExprState b)
                {
                    DischargeVariable(a);
                    DischargeVariable(b);
                    if (a.Kind != ExprKind.Register)
                    {
                        DischargeExprToAnyReg(a);
                    }

                    if (b.Kind != ExprKind.Register)
                    {
                        DischargeExprToAnyReg(b);
                    }
                }

                // Uses the K form when the right operand is a constant and a K form exists,
                // passing flip for the operand order; otherwise both operands come from registers.
                int CodeBinary(Func<int, int, int, Position, int> mth, Func<int, int, int, bool, Position, int> mthK) =>
                    mthK != null && exprB.Kind == ExprKind.Const
                        ? mthK(0, exprA.Register, exprB.Info, flip, expr.Position)
                        : mth(0, exprA.Register, exprB.Register, expr.Position);

                // can code a K constant?
                if (kConstant && IsOneOfKind(ExprKind.Const, ref exprA, ref exprB, true, out flip))
                {
                    DischargeExprToAnyReg(exprA);
                    srcInReg = false;
                }
                else if (srcInReg)
                {
                    DischargeAll(exprB, exprA);
                }
                else
                {
                    DischargeAll(exprA, exprB);
                }

                pc = -1;
                switch (op)
                {
                    case BinaryOperator.Add:
                        pc = CodeBinary(CodeGenerator.EmitAdd, CodeGenerator.EmitAddK);
                        break;
                    case BinaryOperator.Sub:
                        pc = CodeBinary(CodeGenerator.EmitSub, CodeGenerator.EmitSubK);
                        break;
                    case BinaryOperator.Mul:
                        pc = CodeBinary(CodeGenerator.EmitMul, CodeGenerator.EmitMulK);
                        break;
                    case BinaryOperator.Div:
                        pc = CodeBinary(CodeGenerator.EmitDiv, CodeGenerator.EmitDivK);
                        break;
                    case BinaryOperator.IDiv:
                        pc = CodeBinary(CodeGenerator.EmitIDiv, CodeGenerator.EmitIDivK);
                        break;
                    case BinaryOperator.Mod:
                        pc = CodeBinary(CodeGenerator.EmitMod, CodeGenerator.EmitModK);
                        break;
                    case BinaryOperator.Pow:
                        pc = CodeBinary(CodeGenerator.EmitPow, CodeGenerator.EmitPowK);
                        break;
                    case BinaryOperator.BinAnd:
                        pc = CodeBinary(CodeGenerator.EmitBAnd, CodeGenerator.EmitBAndK);
                        break;
                    case BinaryOperator.BinXor:
                        pc = CodeBinary(CodeGenerator.EmitBXor, CodeGenerator.EmitBXorK);
                        break;
                    case BinaryOperator.BinOr:
                        pc = CodeBinary(CodeGenerator.EmitBOr, CodeGenerator.EmitBOrK);
                        break;
                    case BinaryOperator.Shl:
                        pc = CodeBinary(CodeGenerator.EmitShl, null);
                        break;
                    case BinaryOperator.Shr:
                        pc = CodeBinary(CodeGenerator.EmitShr, null);
                        break;
                }

                // Operand temporaries are freed, so the result may reuse them.
                FreeRegisters(exprA, exprB);
                return RelocExpr(exprA, pc);
        }
    }

    /// <summary>
    /// Folds unary operators on literals: not true is false, -5 is -5, ~0 is -1, and not of any
    /// number is false. Otherwise the operand goes to a register and the operator instruction waits
    /// as Reloc for its destination.
    /// </summary>
    protected ExprState CompileUnary(UnaryExprNode expr)
    {
        var exprRight = CompileExpression(expr.Operand);

        DischargeVariable(exprRight);
        MaterializeIfJumps(exprRight);

        var hasBeenOptimized = false;

        switch (exprRight.Kind)
        {
            case ExprKind.True:
                if (expr.Operator == UnaryOperator.Not)
                {
                    exprRight.Kind = ExprKind.False;
                    hasBeenOptimized = true;
                }

                break;
            case ExprKind.False:
                if (expr.Operator == UnaryOperator.Not)
                {
                    exprRight.Kind = ExprKind.True;
                    hasBeenOptimized = true;
                }

                break;
            case ExprKind.Integer:
                switch (expr.Operator)
                {
                    case UnaryOperator.Neg:
                        exprRight.IntValue = -exprRight.IntValue;
                        hasBeenOptimized = true;
                        break;
                    case UnaryOperator.BinNot:
                        exprRight.IntValue = ~exprRight.IntValue;
                        hasBeenOptimized = true;
                        break;
                    case UnaryOperator.Not:
                        // Every number is true, so `not` of a number literal is false.
                        exprRight.Kind = ExprKind.False;
                        hasBeenOptimized = true;
                        break;
                }

                break;
            case ExprKind.Number:
                switch (expr.Operator)
                {
                    case UnaryOperator.Neg:
                        exprRight.NumValue = -exprRight.NumValue;
                        hasBeenOptimized = true;
                        break;
                    case UnaryOperator.Not:
                    {
                        exprRight.Kind = ExprKind.False;
                        hasBeenOptimized = true;
                        break;
                    }
                }

                break;
        }

        if (!hasBeenOptimized)
        {
            DischargeExprToAnyReg(exprRight);
            int pc = 0;
            switch (expr.Operator)
            {
                case UnaryOperator.Neg:
                    pc = CodeGenerator.EmitNeg(0, exprRight.Register, expr.Position);
                    break;
                case UnaryOperator.Len:
                    pc = CodeGenerator.EmitLen(0, exprRight.Register, expr.Position);
                    break;
                case UnaryOperator.BinNot:
                    pc = CodeGenerator.EmitBNot(0, exprRight.Register, expr.Position);
                    break;
                case UnaryOperator.Not:
                    pc = CodeGenerator.EmitNot(0, exprRight.Register, expr.Position);
                    break;
            }

            // The operand's temporary is freed, so the result may land in the same register.
            FreeRegister(exprRight);
            exprRight.Kind = ExprKind.Reloc;
            exprRight.Info = pc;
            exprRight.Register = 1; // unary operators always returns a single result.
        }

        return exprRight;
    }

    /// <summary>
    /// Puts every expression except the last into consecutive registers in order and returns the
    /// last one untouched, so the caller can expand a trailing call or .... The count is the number
    /// of expressions; an empty list gives a Void last state.
    /// </summary>
    protected int CompileListOfExpressions(IEnumerable<ExpressionNode> expressions, out ExprState lastExpr)
    {
        int count = 0;
        lastExpr = null;

        foreach (var expression in expressions)
        {
            if (lastExpr != null)
            {
                // Force discharge of local variable expressions.
                if (lastExpr.Kind == ExprKind.Local)
                {
                    // The local's value is copied into a fresh register, so the list occupies
                    // consecutive registers.
                    DischargeExprToAnyReg(lastExpr);
                }

                AssignExprToNextRegister(lastExpr);
            }

            lastExpr = CompileExpression(expression);
            count++;
        }

        lastExpr ??= new ExprState {Kind = ExprKind.Void};

        return count;
    }

    /// <summary>
    /// Compiles the body straight into the already open function context, then adds Return0 unless
    /// every path ends in a return.
    /// </summary>
    protected void CompileFunctionBody(FunctionNode function)
    {
        CompileBlock(function.Body, false);

        // Auto return if none is declared.
        if (!BlockAlwaysReturns(function.Body))
        {
            CodeGenerator.EmitReturn0(function.EndPosition);
        }
    }

    /// <summary>
    /// Looks only at the last statement: a return, a do block that always returns, or an if chain
    /// where every branch returns and an else exists. Example: if c then return 1 end gives false,
    /// since there is no else.
    /// </summary>
    private static bool BlockAlwaysReturns(BlockStatement block)
    {
        // Check if the last statement of the block isReturn
        if (block.Statements.Count == 0)
        {
            return false;
        }

        switch (block.Statements[block.Statements.Count - 1])
        {
            case ReturnStatement:
                return true;
            case DoStatement doStat:
                return BlockAlwaysReturns(doStat);
            case ConditionalStatement branch:
            {
                for (var stat = branch; stat != null; stat = stat.Next)
                {
                    if (!BlockAlwaysReturns(stat))
                    {
                        return false;
                    }

                    if (stat.Condition == null)
                    {
                        // Else statement exits, we can break
                        return true;
                    }
                }

                return false;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// The new ScriptFunction is added to the parent's function list, and its index there is what
    /// the Closure instruction refers to. Parameters become the first locals, in registers 0, 1,
    /// and so on; a method puts self in register 0 and counts it as a parameter. The Closure is
    /// emitted after CloseContext, so it goes into the parent's code.
    /// </summary>
    protected ExprState CompileFunction(FunctionNode function)
    {
        var script = new ScriptFunction
        {
            Id = Guid.NewGuid().ToString(),
            Name = function.Name,
            IsVarArgs = function.IsVarArgs,
            StartLine = function.Position.Line,
            EndLine = function.EndPosition.Line,
            Source = Current.Function.Function.Source,
            ParamsCount = function.Parameters.Count,
        };

        // Add function into parent function
        Current.Function.Function.Functions.Add(script);

        // Pending left operands are loaded here, not in the nested function's code.
        DischargePreviousStates();
        OpenFunctionContext(script);

        //Add self into params if function is a method.
        if (function.IsMethod)
        {
            Current.NewLocalVar("self");
            script.ParamsCount++;
        }

        // Add parameters.
        foreach (var pName in function.Parameters)
        {
            Current.NewLocalVar(pName);
        }
        // Compile body
        CompileFunctionBody(function);

        CloseContext(function.EndPosition);
        // Create loader instruction.
        return new ExprState
        {
            Kind = ExprKind.Reloc,
            Register = 1,
            Info = CodeGenerator.EmitClosure(0, Current.Function.Function.Functions.IndexOf(script), function.Position),
            Position = function.Position
        };
    }

    /// <summary>
    /// Compiles plain and local assignments. Values are paired with targets; a local target can
    /// receive its value directly, while other targets take temporaries stored at the end in
    /// reverse order. Extra targets get the rest of a trailing call, or nil, and extra values are
    /// evaluated and dropped. The register count is reset at the end.
    /// </summary>
    protected void CompileAssign(AssignStatement stat)
    {
        List<VarInfos> names = new();

        // Create local variables first.
        if (stat.IsLocal)
        {
            foreach (var node in stat.Targets)
            {
                var variable = (VariableNode)node;
                names.Add(Current.NewLocalVar(variable.Name, NoRegister, variable.IsConst));
            }
        }

        // The new locals stay hidden from the values, so `local x = x` reads the outer x; only a
        // local function sees itself.
        bool hide = stat.IsLocal && !(stat.Values.Count == 1 && stat.Values[0] is FunctionNode { Name: not null });
        // Compiles target i with its name briefly restored, so the target itself resolves to the
        // new local.
        ExprState CompileTarget(int i)
        {
            if (hide) names[i].Name = ((VariableNode)stat.Targets[i]).Name;
            var target = CompileExpression(stat.Targets[i]);
            if (hide) names[i].Name = null;
            return target;
        }
        if (hide) names.ForEach(n => n.Name = null);

        // Emit "ToBeClosed" for TBC variables
        HashSet<int> tbcRegisters = null;
        // Emits the to-be-closed mark for a register if one of the declared locals is marked so.
        void EmitTBCIfNeeded(int register)
        {
            if (tbcRegisters != null && tbcRegisters.Contains(register))
            {
                CodeGenerator.EmitTBC(register, stat.Position);
            }
        }

        if (stat.IsLocal)
        {
            // Check if any variables have <toBeClosed> attribute
            for (int i = 0; i < stat.Targets.Count; i++)
            {
                if (stat.Targets[i] is VariableNode v && v.IsToBeClosed)
                {
                    tbcRegisters ??= new HashSet<int>();
                    tbcRegisters.Add(names[i].Register);
                    // Counted like a capture, so leaving the block emits a close for it.
                    names[i].UvCount++;
                }
            }
        }

        // Locals declared above already have registers below this point, so resetting to it at the
        // end releases only temporaries.
        var baseReg = Current.Function.Register;
        var stack = new Stack<ExprState>();
        var targetCount = stat.Targets.Count;
        var valueCount = stat.Values.Count;
        ExprState lastTarget = null;
        ExprState lastValue = null;
        // Pairs targets and values up to the shorter list.
        for (int i = 0, c = targetCount < valueCount ? targetCount : valueCount; i < c; i++)
        {
            var target = CompileTarget(i);
            var value = CompileExpression(stat.Values[i]);

            // A trailing call or ... feeding the last target is held back, so it can return as
            // many values as targets remain.
            if (i == valueCount - 1 && IsMultiReturns(value.Kind) && !value.HasJumps())
            {
                lastTarget = target;
                lastValue = value;
            }
            else if (target.Kind == ExprKind.Local && (stat.IsLocal || targetCount == 1))
            {
                // Avoid useless temporary &  directly assign to targets if possible. With several
                // targets every value must be evaluated before any local changes.
                if (!stat.IsLocal && target.IsConst)
                {
                    throw Current.MakeSyntaxError(string.Format(SR.Err_Syntax_AssignToConstVariable, target.Name), target.Position);
                }

                AssignExprToRegister(value, target.Register);
                EmitTBCIfNeeded(target.Register);
            }
            else
            {
                // The value goes to a temporary. A Local target keeps that source register in
                // Info, because its Register is the local's own; other targets keep it in
                // Register.
                AssignExprToNextRegister(value);
                if (target.Kind == ExprKind.Local)
                {
                    target.Info = value.Register;
                }
                else
                {
                    target.Register = value.Register;
                }

                stack.Push(target);
            }
        }

        // Runs when targets outnumber values, or when the last value is a held-back call or ....
        if (targetCount > valueCount || targetCount == valueCount && lastTarget != null)
        {
            if (stat.IsLocal && lastTarget == null)
            {
                // Remaining local variables are initialized to nil.
                for (int i = valueCount; i < targetCount; i++)
                {
                    // CompileTarget gives the local's state, whose Register receives the nil.
                    var variable = CompileTarget(i);
                    CodeGenerator.EmitLoadNil(variable.Register, 1, stat.Position);
                    EmitTBCIfNeeded(variable.Register);
                }
            }
            else
            {
                // Disable optimization of last value if not eligible to multi-assignment.
                if (lastValue != null)
                {
                    // A call's register is released so the reserve below starts at the same
                    // register, where its results will land; Kind is restored so SetReturns still
                    // sees a call or ....
                    var vKind = lastValue.Kind;
                    DischargeVariable(lastValue);
                    FreeRegister(lastValue);
                    lastValue.Kind = vKind; // Restore kind to not bother stack state.
                }

                // Example: a, b, c = f() has 3 targets and 1 value, so assignCount = 3 - 1 + 1 =
                // 3, and the results land in three consecutive registers for a, b and c.
                int assignCount = targetCount - valueCount + (lastTarget != null ? 1 : 0);
                var targetReg = Current.Function.ReserveRegisters(assignCount);

                // Reserve locals targetCount - valueCount for future assignment.
                if (lastValue != null)
                {
                    SetReturns(lastValue, assignCount, targetReg);
                    if (lastTarget.Kind == ExprKind.Local)
                    {
                        lastTarget.Info = targetReg++;
                    }
                    else
                    {
                        lastTarget.Register = targetReg++;
                    }

                    stack.Push(lastTarget);
                }
                else
                {
                    // Without a trailing call the extra targets get nil. Example: a, b, c = 1
                    // loads nil into two registers for b and c.
                    CodeGenerator.EmitLoadNil(targetReg, assignCount, stat.Position);
                }

                for (int i = valueCount; i < targetCount; i++)
                {
                    var target = CompileTarget(i);
                    if (target.Kind == ExprKind.Local)
                    {
                        target.Info = targetReg++;
                    }
                    else
                    {
                        target.Register = targetReg++;
                    }

                    stack.Push(target);
                }
            }
        }
        else if (targetCount < valueCount)
        {
            // Evaluate the extra values.
            for (int i = targetCount; i < valueCount; i++)
            {
                var value = CompileExpression(stat.Values[i]);
                if (value.Kind == ExprKind.Local)
                {
                    DischargeExprToAnyReg(value);
                }

                AssignExprToNextRegister(value);
            }
        }

        // assign from stack to targets. Popping from stack reverses it!
        while (stack.Count > 0)
        {
            var target = stack.Pop();
            // The source register is in Info for a Local target and in Register otherwise, as set
            // above.
            var reg = target.Kind == ExprKind.Local ? target.Info : target.Register;

            if (!stat.IsLocal && target.Kind == ExprKind.Local && target.IsConst)
            {
                throw Current.MakeSyntaxError(string.Format(SR.Err_Syntax_AssignToConstVariable, target.Name), target.Position);
            }

            // Stores happen only after every value has been computed, so a swap like a, b = b, a
            // reads both old values.
            StoreToVariable(target, reg);
            if (target.Kind == ExprKind.Local)
            {
                EmitTBCIfNeeded(target.Register);
            }
        }

        // Pseudo-Update locals position on virtual machine (prevent GC from collecting wrong items).
        int pc = Current.Function.Function.Code.Count;

        foreach (var vi in names)
        {
            Current.Function.Function.LocalVars[vi.Id].StartPC = pc;
            vi.Name = Current.Function.Function.LocalVars[vi.Id].Name;
        }

        // We must unlock used registers faster otherwise we will be able to quickly reach the 255 registers limit.
        Current.Function.Register = baseReg;
    }

    /// <summary>
    /// A do block gets its own block context, so its locals end with it.
    /// </summary>
    protected void CompileDo(DoStatement stat)
    {
        CompileBlock(stat, true);
    }

    /// <summary>
    /// A call used as a statement keeps no results: SetReturns with 0 writes C = 1.
    /// </summary>
    protected void CompileCall(CallStatement stat)
    {
        var bReg = Current.Function.Register;

        var cState = CompileExpression(stat.Call);
        SetReturns(cState, 0, NoRegister);

        // Unlock.
        Current.Function.Register = bReg;
    }

    /// <summary>
    /// An unresolved entry from this same block is a forward goto and gets resolved here. A
    /// resolved entry visible from any enclosing block is a duplicate definition. Any other case
    /// defines a new label, which hides a waiting entry from another block.
    /// </summary>
    protected void CompileLabel(LabelStatement stat)
    {
        var li = Current.Function.FindLabel(stat.Name);
        if (li != null && (li.Jump.Resolved || li.Block == Current))
        {
            // A label that is already resolved was defined before, so defining it again is an
            // error. An unresolved entry came from a forward goto of this block and is resolved here.
            if (li.Jump.Resolved)
            {
                throw Current.MakeSyntaxError(string.Format(SR.Err_SyntaxtLabelAlreadyDefine, stat.Name, li.Position.Line), stat.Position);
            }
            else
            {
                CodeGenerator.ResolveJumpRef(li.Jump, null);
                li.Position = stat.Position;
            }
        }
        else
        {
            // A backward label: its reference is created as already bound to the current address.
            // Gotos of an enclosing block cannot see it and keep waiting.
            var jRef = CodeGenerator.CreateJumpRef(true, stat.Name);
            Current.Function.NewLabel(stat.Name, jRef, stat.Position, Current);
        }

        // A goto that lands here may have left blocks without their close, so the label closes
        // the captured and to-be-closed locals above its own.
        CodeGenerator.EmitClose(Current.Function.Register, stat.Position);
    }

    /// <summary>
    /// Jumps to a visible defined label, or joins this block's waiting gotos for the name.
    /// Otherwise it opens a new waiting entry in this block; that entry may hide one from another
    /// block, which CloseContext merges back later.
    /// </summary>
    protected void CompileGoto(GotoStatement stat)
    {
        var li = Current.Function.FindLabel(stat.Label);
        if (li == null || !li.Jump.Resolved && li.Block != Current)
        {
            var jRef = CodeGenerator.CreateJumpRef(false, stat.Label);
            li = Current.Function.NewLabel(stat.Label, jRef, stat.Position, Current);
        }

        CodeGenerator.EmitJmp(li.Jump, stat.Position);
    }

    /// <summary>
    /// Layout: jBegin is bound before the condition. A false condition jumps past the loop, the
    /// body follows with continue going to jBegin and break to jEnd, and a jump back to jBegin
    /// closes the loop. The exit jumps are resolved after that.
    /// </summary>
    protected void CompileWhile(WhileStatement stat)
    {
        var jBegin = CodeGenerator.CreateJumpRef(true, "_while");
        var jEnd = CodeGenerator.CreateJumpRef(false, "_endwhile");

        var condState = CompileExpression(stat.Condition);
        condState = GotoNextIfTrue(condState);

        CompileLoopBlock(stat, jBegin, jEnd);

        CodeGenerator.EmitJmp(jBegin, stat.EndPosition);
        CodeGenerator.ResolveJumpRef(jEnd);

        ResolveJump(condState.FJumps, null, NoRegister, null);
    }

    /// <summary>
    /// continue goes to jCont, which CompileLoopBlock binds just before the until condition. A
    /// false condition jumps back to jBegin at the top; break goes to jEnd.
    /// </summary>
    protected void CompileRepeat(RepeatStatement stat)
    {
        var jBegin = CodeGenerator.CreateJumpRef(true, "_repeat");
        var jEnd = CodeGenerator.CreateJumpRef(false, "_endrepeat");
        var jCont = CodeGenerator.CreateJumpRef(false, "_repeatcont");

        var condState = CompileLoopBlock(stat, jCont, jEnd, stat.Condition);

        CodeGenerator.ResolveJumpRef(jEnd);

        // Both value jumps and TestSet jumps go back to the start, and NoRegister turns TestSet
        // into Test, since no value is kept.
        ResolveJump(condState.FJumps, jBegin.Address, NoRegister, jBegin.Address);
    }

    /// <summary>
    /// Looks up the innermost loop of this function, closes captured locals of every block being
    /// left, then jumps to the loop's continue or break target.
    /// </summary>
    protected void CompileLoopBreak(LoopBreakStatement stat)
    {
        var loop = Current.FindCurrentLoop();
        if (loop == null)
        {
            throw Current.MakeSyntaxError(string.Format(SR.Err_Syntax_LoopBreakOutsideLoop,
                stat.IsContinue ? "continue" : "break",
                stat.Position.Line), stat.Position);
        }

        // Jumping out of the body skips the close at its end, so captured and to-be-closed locals
        // of the blocks being left are closed here.
        var captured = new List<VarInfos>();
        // Walks from the current block up to and including the loop's own block.
        for (var c = Current; c != loop.Previous; c = c.Previous)
        {
            captured.AddRange(c.Variables.Where(v => v.UvCount > 0));
        }

        if (captured.Count > 0)
        {
            CodeGenerator.EmitClose(captured.Min(v => v.Register), stat.Position);
        }

        if (stat.IsContinue)
        {
            CodeGenerator.EmitJmp(loop.LoopBegin, stat.Position);
        }
        else
        {
            CodeGenerator.EmitJmp(loop.LoopEnd, stat.Position);
        }
    }

    /// <summary>
    /// Each branch compiles its condition so a false result jumps past the branch, then its block,
    /// then a jump to the end unless it is the last branch. The branch's false jumps are resolved
    /// at the start of the next branch.
    /// </summary>
    protected void CompileCondStat(ConditionalStatement stat)
    {
        var jEnd = CodeGenerator.CreateJumpRef(false, "_endif");

        for (var branch = stat; branch != null; branch = branch.Next)
        {
            var name = branch == stat ? "_if" : branch.Condition != null ? "_elseif" : "_else";
            CodeGenerator.CreateJumpRef(true, name);

            ExprState exState = null;

            if (branch.Condition != null)
            {
                exState = CompileExpression(branch.Condition);
                exState = GotoNextIfTrue(exState);
            }


            CompileBlock(branch, true);

            if (branch.Next != null)
            {
                // No jump to the end is needed after the last branch.
                CodeGenerator.EmitJmp(jEnd, branch.EndPosition);
            }

            if (exState != null)
            {
                ResolveJump(exState.FJumps, null, NoRegister, null);
            }
        }

        CodeGenerator.ResolveJumpRef(jEnd);
    }

    /// <summary>
    /// Start, limit and step sit in three hidden consecutive locals, with the counter in the next
    /// register. ForPrep jumps to jEnd and ForLoop jumps back to jIn, right after ForPrep. continue
    /// goes to jLoop, just before ForLoop.
    /// </summary>
    protected void CompileForCounter(ForCounterLoopStatement stat)
    {
        var baseReg = Current.Function.Register;

        // Must enter a new block context to define variables.
        var cc = OpenBlockContext();

        // For counter uses 3 registers.
        // The loop keeps start, limit and step in three hidden consecutive locals. ForPrep and
        // ForLoop address them through the first register, so they are reserved before any
        // expression takes a temporary.
        var state = cc.NewLocalVar("(for state)");
        var stop = cc.NewLocalVar("(for state)");
        var step = cc.NewLocalVar("(for state)");

        // Init expression
        var exStart = CompileExpression(stat.Init);
        // Each bound is written straight into its hidden local's register.
        AssignExprToRegister(exStart, state.Register);

        // Limit expression
        var exStop = CompileExpression(stat.Limit);
        AssignExprToRegister(exStop, stop.Register);

        // Step expression
        var exStep = CompileExpression(stat.Increment);
        AssignExprToRegister(exStep, step.Register);
        // A call result can leave its temporary behind; the counter must come right after.
        Current.Function.Register = step.Register + 1;

        // Define jump references.
        var jEnd = CodeGenerator.CreateJumpRef(false, "_endfor");
        var jLoop = CodeGenerator.CreateJumpRef(false, "_forloop");

        // Prepare loop.
        int addr = CodeGenerator.EmitForPrep(state.Register, jEnd, stat.Position);

        var jIn = CodeGenerator.CreateJumpRef(true, "_for");

        // Update locals positions.
        // Defined here to prevent the stack unbalancing.
        Current.Function.Function.LocalVars[state.Id].StartPC = addr;
        Current.Function.Function.LocalVars[stop.Id].StartPC = addr;
        Current.Function.Function.LocalVars[step.Id].StartPC = addr;

        {
            // Create a new block context
            var cb = OpenBlockContext();
            // The counter goes in the register right after step, inside the body's block.
            cb.NewLocalVar(stat.Counter.Name); // The counter.
            cb.IsLoop = true;
            cb.LoopBegin = jLoop;
            cb.LoopEnd = jEnd;
            CompileBlock(stat, false);
            CloseContext(stat.EndPosition);
        }

        CodeGenerator.ResolveJumpRef(jLoop);

        CodeGenerator.EmitForLoop(state.Register, jIn, stat.EndPosition);

        CodeGenerator.ResolveJumpRef(jEnd);

        // Close context.
        CloseContext(stat.EndPosition);

        // Unlock registers.
        Current.Function.Register = baseReg;
    }

    /// <summary>
    /// Needs four consecutive hidden registers filled from the expression list. A trailing call
    /// asks for 4 - (expCount - 1) results, and a short list is padded with nil. Example: for k, v
    /// in pairs(t) asks the call for 4 results, which land in baseReg through baseReg + 3.
    /// </summary>
    protected void CompileForIterator(ForIteratorLoopStatement stat)
    {
        var baseReg = Current.Function.Register;
        var cc = OpenBlockContext();

        // For iterator uses 4 registers.
        int expCount = CompileListOfExpressions(stat.Expressions, out var lastExp);

        if (IsMultiReturns(lastExp.Kind))
        {
            // Handle a tail with multiple expressions.
            // We can handle it using a multi-return call on remaining registers.
            int reqSize = Math.Max(0, 4 - (expCount - 1));
            // The call's results start at its own slot in the list, baseReg + expCount - 1.
            SetReturns(lastExp, reqSize, baseReg + expCount - 1);
            // Decrement and remove local value from stack.
            expCount += reqSize - 1;
            FreeRegister(lastExp);
        }
        else
        {
            if (lastExp.Kind == ExprKind.Local)
            {
                DischargeExprToAnyReg(lastExp);
            }

            AssignExprToNextRegister(lastExp);

            if (expCount < 4)
            {
                // fill-up for loop registers.
                var sz = 4 - expCount;
                CodeGenerator.EmitLoadNil(cc.Function.ReserveRegisters(sz), sz, stat.Position);
            }
        }

        // Force the register state to move next the 4 last allocated. (see fillup).
        Current.Function.Register = baseReg;

        // Explicitly reserve space for 'state' variables.
        var state = cc.NewLocalVar("(for state)");
        state.UvCount++; // Prevent var closing state.
        var ctrl = cc.NewLocalVar("(for state)");
        var iter = cc.NewLocalVar("(for state)");
        var tov = cc.NewLocalVar("(for state)");

        // Prepare loop references.
        var jEnd = CodeGenerator.CreateJumpRef(false, "_endifor");
        var jLoop = CodeGenerator.CreateJumpRef(false, "_ifor_loop");

        // IForPrep jumps to jLoop, where IForCall and IForLoop run, and IForLoop jumps back to
        // jIn, right after IForPrep.
        int addr = CodeGenerator.EmitIForPrep(state.Register, jLoop, stat.Position);

        var jIn = CodeGenerator.CreateJumpRef(true, "_ifor");

        // Update position of locals.
        Current.Function.Function.LocalVars[state.Id].StartPC = addr;
        Current.Function.Function.LocalVars[ctrl.Id].StartPC = addr;
        Current.Function.Function.LocalVars[iter.Id].StartPC = addr;
        Current.Function.Function.LocalVars[tov.Id].StartPC = addr;

        // Build loop block and define local variables.
        // Define loop variable registers **within** the loop context.
        List<VarInfos> names;
        {
            var cb = OpenBlockContext();
            cb.IsLoop = true;
            cb.LoopBegin = jLoop;
            cb.LoopEnd = jEnd;
            // Loop variables are declared in the body's block, right after the four hidden
            // registers, and start one instruction after IForPrep.
            names = stat.Variables.Select(v =>
                    cb.NewLocalVar(v.Name)).ToList(); // Add all variables into block context.
            foreach (var vi in names)
            {
                Current.Function.Function.LocalVars[vi.Id].StartPC = addr + 1;
            }

            CompileBlock(stat, false);
            CloseContext(stat.EndPosition);
        }

        CodeGenerator.ResolveJumpRef(jLoop);
        CodeGenerator.EmitIForCall(state.Register, names.Count, stat.EndPosition);
        CodeGenerator.EmitIForLoop(state.Register, jIn, stat.EndPosition);

        CodeGenerator.ResolveJumpRef(jEnd);

        // Close context.
        CloseContext(stat.EndPosition);

        // Unlock registers.
        Current.Function.Register = baseReg;
    }

    /// <summary>
    /// Return values fill consecutive registers from baseReg. A trailing call or ... returns all
    /// its values (count -1); no values emits Return0. Example: return a, b with locals copies them
    /// to baseReg and baseReg + 1 and emits Return(baseReg, 2).
    /// </summary>
    protected void CompileReturn(ReturnStatement stat)
    {
        var baseReg = Current.Function.Register;

        int expCount = CompileListOfExpressions(stat.Returns, out var lastExp);

        int returnCount;
        if (IsMultiReturns(lastExp.Kind))
        {
            SetMultiReturns(lastExp);
            returnCount = MultiReturns;
        }
        else
        {
            if (lastExp.Kind != ExprKind.Void)
            {
                if (lastExp.Kind == ExprKind.Local)
                {
                    DischargeExprToAnyReg(lastExp);
                }

                AssignExprToNextRegister(lastExp);
            }

            returnCount = Current.Function.Register - baseReg;
        }

        if (returnCount != 0)
        {
            CodeGenerator.EmitReturn(baseReg, returnCount, stat.Position);
        }
        else
        {
            CodeGenerator.EmitReturn0(stat.Position);
        }

        // Reset this register!
        Current.Function.Register = baseReg;
    }

    /// <summary>
    /// openContext is false where the caller has already opened the block (function and loop
    /// bodies); only with true does this method reset the register count itself.
    /// </summary>
    protected void CompileBlock(BlockStatement block, bool openContext)
    {
        var baseReg = openContext ? Current.Function.Register : 0;
        if (openContext)
        {
            OpenBlockContext();
        }

        foreach (var stat in block.Statements)
        {
            stat.Accept(this);
        }

        if (openContext)
        {
            CloseContext(block.EndPosition);

            // Unlock registers!
            Current.Function.Register = baseReg;
        }
    }

    /// <summary>
    /// Opens the loop block, compiles the body in it and, for repeat, compiles the until condition
    /// inside that same block. begin is bound just before the condition, so continue re-checks it.
    /// Returns the condition state, or null without until.
    /// </summary>
    protected ExprState CompileLoopBlock(LoopStatement block, CodeGenerator.JumpReference begin, CodeGenerator.JumpReference end, ExpressionNode until = null)
    {
        var baseReg = Current.Function.Register;
        var cc = OpenBlockContext();
        cc.IsLoop = true;
        cc.LoopBegin = begin;
        cc.LoopEnd = end;

        foreach (var stat in block.Statements)
        {
            stat.Accept(this);
        }

        // The `until` condition is compiled in the body's scope, so it sees the body's locals.
        ExprState condState = null;
        if (until != null)
        {
            CodeGenerator.ResolveJumpRef(begin);
            condState = GotoNextIfTrue(CompileExpression(until));
            if (cc.Variables.Any(v => v.UvCount > 0))
            {
                // The close emitted by CloseContext is on the exit path only, so going round
                // again closes the body's captured locals on its own.
                var jExit = CodeGenerator.CreateJumpRef();
                CodeGenerator.EmitJmp(jExit, block.EndPosition);
                ResolveJump(condState.FJumps, null, NoRegister, null);
                CodeGenerator.EmitClose(cc.Variables.Min(v => v.Register), block.EndPosition);
                condState.FJumps = null;
                condState.AddFalseJump(CodeGenerator.EmitJmp(0, block.EndPosition));
                CodeGenerator.ResolveJumpRef(jExit);
            }
        }

        CloseContext(block.EndPosition);

        // Unlock registers!
        Current.Function.Register = baseReg;
        return condState;
    }

    /// <summary>
    /// The script is compiled as the body of the root function, in the context Compile opened.
    /// </summary>
    protected void CompileScript(ScriptNode script)
    {
        CompileFunctionBody(script);
    }

    void IAstVisitor.Visit(DoStatement stat) => CompileDo(stat);

    void IAstVisitor.Visit(CallStatement stat) => CompileCall(stat);

    void IAstVisitor.Visit(AssignStatement stat) => CompileAssign(stat);

    void IAstVisitor.Visit(LabelStatement stat) => CompileLabel(stat);

    void IAstVisitor.Visit(GotoStatement stat) => CompileGoto(stat);

    void IAstVisitor.Visit(WhileStatement stat) => CompileWhile(stat);

    void IAstVisitor.Visit(RepeatStatement stat) => CompileRepeat(stat);

    void IAstVisitor.Visit(LoopBreakStatement stat) => CompileLoopBreak(stat);

    void IAstVisitor.Visit(ConditionalStatement stat) => CompileCondStat(stat);

    void IAstVisitor.Visit(ForCounterLoopStatement stat) => CompileForCounter(stat);

    void IAstVisitor.Visit(ForIteratorLoopStatement stat) => CompileForIterator(stat);

    void IAstVisitor.Visit(ReturnStatement stat) => CompileReturn(stat);

    void IAstVisitor.Visit(BlockStatement block) => CompileBlock(block, false);

    void IAstVisitor.Visit(ScriptNode script) => CompileScript(script);

    /// <summary>
    ///     Process the ast for a script code and apply it to a script function.
    /// </summary>
    public ScriptFunction Compile(ScriptNode sNode, IScriptCode scriptCode)
    {
        if (sNode == null)
        {
            throw new ArgumentNullException(nameof(sNode));
        }
        if (scriptCode == null)
        {
            throw new ArgumentNullException(nameof(scriptCode));
        }

        // Create script function
        var function = new ScriptFunction
        {
            Id = Guid.NewGuid().ToString(),
            Name = sNode.Name,
            IsVarArgs = sNode.IsVarArgs,
            Source = sNode.ScriptName,
            StartLine = 0,
            EndLine = sNode.EndPosition.Line
        };

        // Define top context.
        function.UpValues.Add(new UpValueDef {Name = EnvName, InStack = true, Index = 0});

        // Create context.
        var fContext = new FunctionContext(function);

        // The root context is the script function's own block at level 0.
        RootContext = new CompileContext
        {
            Previous = null,
            Function = fContext,
            ScriptCode = scriptCode,
            Level = 0,
            FunctionBlock = true,
        };

        Current = RootContext; // Set current context.

        // Visit the script
        sNode.Accept(this);

        // Closing function.
        Current.CloseContext(sNode.EndPosition);

        return function;
    }
}
