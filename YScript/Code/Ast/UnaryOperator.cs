/*
 * The four operators a unary expression node can carry.
 */
namespace YScript.Code.Ast
{
    public enum UnaryOperator
    {
        Neg, Len, BinNot, Not
    }
}
