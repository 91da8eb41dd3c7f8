/*
 * Named variable reference usable as an assignment target, with flags for to-be-closed and
 * constant variables.
 */
namespace YScript.Code.Ast
{
    public class VariableNode : AssignableExprNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public string Name { get; set; }
        public bool IsToBeClosed { get; set; }
        public bool IsConst { get; set; }
    }
}
