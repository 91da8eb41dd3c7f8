/*
 * Abstract base for all statement nodes, kept separate from expressions.
 */
namespace YScript.Code.Ast
{
    public abstract class Statement:AstNode
    {
        protected Statement()
        {
        }
    }
}
