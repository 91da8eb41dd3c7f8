/*
 * Assignable indexing expression made of a Table expression and an Index expression, plus the
 * SelfAccess and SelfMethod flags for consumers to read.
 */
using System;

namespace YScript.Code.Ast
{
    public class IndexedExprNode: AssignableExprNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public ExpressionNode Table { get; set; }
        public ExpressionNode Index { get; set; }
        public bool SelfAccess { get; set; }
        public bool SelfMethod { get; set; }
    }
}
