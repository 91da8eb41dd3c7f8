/*
 * Wraps a call expression so that it can stand alone as a statement.
 */
namespace YScript.Code.Ast
{
    public class CallStatement : Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public CallExprNode Call { get; set; }
    }
}
