/*
 * Function definition expression: a name, parameter names, vararg and method flags, and a body
 * block created together with the node.
 */
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class FunctionNode: ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public string Name { get; set; }
        /// <summary>
        /// Reads Body, which is get-only and set when the node is created, so this never sees a
        /// null body.
        /// </summary>
        public Position EndPosition => Body.EndPosition;
        public bool IsVarArgs { get; set; }
        public bool IsMethod { get; set; }
        public List<string> Parameters { get; } = new List<string>();
        public BlockStatement Body { get; } = new BlockStatement();
    }
}
