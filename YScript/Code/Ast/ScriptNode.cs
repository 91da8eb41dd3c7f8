/*
 * Top-level script node: a function node with an added ScriptName, dispatched to its own Visit
 * overload.
 */
namespace YScript.Code.Ast
{
    public class ScriptNode: FunctionNode
    {
        public string ScriptName { get; set; }

        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
