/*
 * Statement holding an ordered statement list and the position where the block ends; the
 * conditional, do and loop nodes derive from it, and FunctionNode uses it as its body.
 */
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class BlockStatement : Statement
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }
        public Position EndPosition { get; set; }
        public List<Statement> Statements { get; } = new List<Statement>();
    }
}
