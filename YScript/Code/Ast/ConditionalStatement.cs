/*
 * One branch of a conditional, holding its Condition and its block; Next links it to the following
 * branch, forming a chain.
 */
namespace YScript.Code.Ast
{
    public class ConditionalStatement : BlockStatement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public ExpressionNode Condition { get; set; }
        public ConditionalStatement Next { get; set; }
    }
}
