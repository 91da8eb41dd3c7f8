/*
 * Unary operation node that pairs one UnaryOperator with a single Operand expression.
 */
namespace YScript.Code.Ast
{
    public class UnaryExprNode : ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public UnaryOperator Operator { get; set; }
        public ExpressionNode Operand { get; set; }
    }
}
