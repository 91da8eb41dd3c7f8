/*
 * Table constructor expression holding its fields in order. Each TableField has its own Position,
 * an Index expression and a Value expression. TableField is not an AstNode, so it has no Accept
 * and is reached only through Fields.
 */
using System;
using System.Collections.Generic;

namespace YScript.Code.Ast
{
    public class TableConstructNode : ExpressionNode
    {
        public override void Accept(IAstVisitor visitor)
        {
            visitor.Visit(this);
        }

        public List<TableField> Fields { get; } = new List<TableField>();
    }

    public class TableField
    {
        public Position Position { get; set; }
        public ExpressionNode Index { get; set; }
        public ExpressionNode Value { get; set; }
    }
}
