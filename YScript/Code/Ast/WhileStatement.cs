/*
 * Loop node that pairs its inherited statement block with a Condition expression.
 */
namespace YScript.Code.Ast
{
    public class WhileStatement: LoopStatement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public ExpressionNode Condition { get; set; }
    }
}
