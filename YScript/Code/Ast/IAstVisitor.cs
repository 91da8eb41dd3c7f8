/*
 * Visitor contract for the syntax tree: each concrete node overrides Accept to call the overload
 * for its own type, so an implementer writes one method per node kind. There are no overloads for
 * the abstract bases or for TableField.
 */
namespace YScript.Code.Ast
{
    public interface IAstVisitor
    {
        void Visit(TableConstructNode table);
        void Visit(ValueNode expr);
        void Visit(VarArgsNode expr);
        void Visit(CallExprNode expr);
        void Visit(ParenExprNode expr);
        void Visit(VariableNode expr);
        void Visit(IndexedExprNode expr);
        void Visit(BinaryExprNode expr);
        void Visit(UnaryExprNode expr);

        void Visit(DoStatement stat);
        void Visit(AssignStatement stat);
        void Visit(CallStatement stat);
        void Visit(ReturnStatement stat);
        void Visit(LabelStatement stat);
        void Visit(GotoStatement stat);
        void Visit(WhileStatement stat);
        void Visit(RepeatStatement stat);
        void Visit(LoopBreakStatement stat);
        /// <summary>
        /// ConditionalStatement, DoStatement and the loop nodes override Accept, so they reach
        /// their own overloads rather than Visit(BlockStatement).
        /// </summary>
        void Visit(ConditionalStatement stat);
        void Visit(ForCounterLoopStatement stat);
        void Visit(ForIteratorLoopStatement stat);
        void Visit(BlockStatement block);
        void Visit(FunctionNode func);
        /// <summary>
        /// ScriptNode overrides Accept, so a script reaches this overload and not
        /// Visit(FunctionNode).
        /// </summary>
        void Visit(ScriptNode script);
    }
}
