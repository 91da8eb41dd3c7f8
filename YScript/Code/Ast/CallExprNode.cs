/*
 * Call expression node holding the called expression, an argument list and a flag for method-style
 * calls; the parameterless constructor leaves Call null and Args empty.
 */
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class CallExprNode: ExpressionNode
    {
        public CallExprNode()
        {
        }

        /// <summary>
        /// Copies the arguments into Args with AddRange, so a null args sequence throws
        /// ArgumentNullException.
        /// </summary>
        public CallExprNode(ExpressionNode call, IEnumerable<ExpressionNode> args)
        {
            Call = call;
            Args.AddRange(args);
        }

        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public ExpressionNode Call { get; set; }
        public bool IsMethodCall { get; set; }
        public List<ExpressionNode> Args { get; } = new List<ExpressionNode>();
    }
}
