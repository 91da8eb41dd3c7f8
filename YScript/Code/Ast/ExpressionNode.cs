/*
 * Abstract base for every expression node, which keeps expressions separate from statements in the
 * tree.
 */
namespace YScript.Code.Ast
{
    public abstract class ExpressionNode : AstNode
    {
        protected ExpressionNode()
        {
        }
    }
}
