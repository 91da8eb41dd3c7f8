/*
 * Abstract base for the expression nodes that may appear as assignment targets.
 */
namespace YScript.Code.Ast
{
    public abstract class AssignableExprNode: ExpressionNode
    {
        protected AssignableExprNode()
        {
        }
    }
}
