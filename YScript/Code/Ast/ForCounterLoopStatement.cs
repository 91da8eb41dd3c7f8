/*
 * Counter for-loop node: a Counter variable with Init, Limit and Increment expressions, while the
 * body statements come from the inherited block list.
 */
namespace YScript.Code.Ast
{
    public class ForCounterLoopStatement: ForLoopStatement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public VariableNode Counter { get; set; }
        public ExpressionNode Init { get; set; }
        public ExpressionNode Limit { get; set; }
        public ExpressionNode Increment{ get; set; }
    }
}
