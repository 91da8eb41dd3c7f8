/*
 * Node for an assignment statement, holding a list of targets and a list of values; the node
 * itself never requires the two lists to have the same length.
 */
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class AssignStatement: Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public bool IsLocal { get; set; }
        public List<AssignableExprNode> Targets { get; } = new List<AssignableExprNode>();
        public List<ExpressionNode> Values { get; } = new List<ExpressionNode>();
    }
}
