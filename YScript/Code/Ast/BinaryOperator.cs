/*
 * Operators a binary expression node can carry, grouped as arithmetic, bitwise, concatenation,
 * comparison and logical.
 */
namespace YScript.Code.Ast
{
    public enum BinaryOperator
    {
        Add, Sub, Mul, Div, IDiv, Mod, Pow,
        BinAnd, BinOr, BinXor, Shl, Shr,
        Concat,
        Eq, Lt, Le, Ne, Gt, Ge,
        And, Or
    }
}
