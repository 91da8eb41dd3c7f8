/*
 * Iterator for-loop node holding a list of loop variables and a list of expressions; neither list
 * is length-checked here, and the body comes from the inherited block list.
 */
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class ForIteratorLoopStatement: ForLoopStatement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public List<VariableNode> Variables { get; } = new List<VariableNode>();
        public List<ExpressionNode> Expressions { get; } = new List<ExpressionNode>();
    }
}
