/*
 * One node type covers both loop exits, and IsContinue tells a continue apart from a break.
 */
namespace YScript.Code.Ast
{
    public class LoopBreakStatement: Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public bool IsContinue { get; set; }
    }
}
