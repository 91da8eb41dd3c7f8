/*
 * Vararg expression node with no fields, only its type and its inherited Position.
 */
namespace YScript.Code.Ast
{
    public class VarArgsNode: ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
