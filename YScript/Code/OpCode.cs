/*
 * Instruction set as an enum with implicit values assigned in declaration order from 0, so Move is
 * 0, LoadNil is 1 and Add is 36. Inserting or reordering a member renumbers every opcode after it,
 * which changes any stored or serialized opcode numbers.
 */
namespace YScript.Code
{
    public enum OpCode
    {
        Move,
        LoadNil,
        LoadI,
        LoadK,
        LoadKX,
        LoadB,
        LoadSelf,
        LFalseSkip,
        GetUpVal,
        SetUpVal,
        GetTabUp,
        GetTable,
        GetI,
        GetField,
        GetK,
        SetTabUp,
        SetTable,
        SetI,
        SetK,
        SetField,
        NewTable,
        Self,
        SetList,
        AddI,
        AddK,
        SubK,
        MulK,
        DivK,
        ModK,
        PowK,
        IDivK,
        BAndK,
        BOrK,
        BXorK,
        ShrI,
        ShlI,
        Add, Sub, Mul, Div,
        Mod, Pow, IDiv,
        BAnd, BOr, BXor,
        Shl, Shr,
        Neg, BNot, Not,
        Len, Concat,
        Close,
        TBC,
        Jmp,
        Eq,
        Lt,
        Le,
        /// <summary>
        /// EqK through GeI are suffixed comparison opcodes, separate from the plain Eq, Lt and Le
        /// just above.
        /// </summary>
        EqK,
        EqI,
        LtI,
        LeI,
        GtI,
        GeI,
        Test,
        TestSet,
        Call,
        CallM,
        Return,
        Return0,
        Return1,
        ForPrep,
        ForLoop,
        IForPrep,
        IForCall,
        IForLoop,
        Closure,
        VarArg,
        ExtraArg,
    }
}
