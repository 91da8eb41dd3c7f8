/*
 * Keeps a parenthesized expression as its own node wrapping Inner, so the grouping is preserved in
 * the tree.
 */
namespace YScript.Code.Ast
{
    public class ParenExprNode : ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public ExpressionNode Inner { get; set; }
    }
}
