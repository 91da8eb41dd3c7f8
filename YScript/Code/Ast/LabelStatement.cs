/*
 * Statement that carries only a label name.
 */
namespace YScript.Code.Ast
{
    public class LabelStatement : Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public string Name { get; set; }
    }
}
