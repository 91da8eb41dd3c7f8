/*
 * The operations IScript.Arith accepts: twelve members from Add to Shr, then Neg and BinNot, which
 * share their names with UnaryOperator members.
 */
namespace YScript
{
    public enum OpeArith
    {
        Add,
        Sub,
        Mul,
        Div,
        IDiv,
        Mod,
        Pow,
        BinAnd,
        BinOr,
        BinXor,
        Shl,
        Shr,
        Neg,
        BinNot
    }
}
