/*
 * Binary operation node that pairs one BinaryOperator with two operand expressions, OpeA and OpeB,
 * and sends itself to the visitor's matching overload.
 */
namespace YScript.Code.Ast
{
    public class BinaryExprNode : ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public BinaryOperator Operator { get; set; }
        public ExpressionNode OpeA { get; set; }
        public ExpressionNode OpeB { get; set; }
    }
}
