/*
 * Plain block statement with its own node type, so visitors can tell it apart from other blocks.
 */
namespace YScript.Code.Ast
{
    public class DoStatement : BlockStatement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
