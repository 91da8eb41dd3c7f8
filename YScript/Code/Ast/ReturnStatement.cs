/*
 * Return statement holding zero or more result expressions; the node accepts an empty Returns
 * list.
 */
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class ReturnStatement: Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public List<ExpressionNode> Returns { get; } = new List<ExpressionNode>();
    }
}
