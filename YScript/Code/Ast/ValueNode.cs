/*
 * Literal expression node that holds a ready-made ScriptValue rather than source text.
 */
namespace YScript.Code.Ast
{
    public class ValueNode : ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public ScriptValue Value { get; set; }
    }
}
