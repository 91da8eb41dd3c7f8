/*
 * Jump statement that stores only the name of its target label.
 */
namespace YScript.Code.Ast
{
    public class GotoStatement : Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public string Label { get; set; }
    }
}
