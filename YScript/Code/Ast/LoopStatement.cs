/*
 * Abstract base for loop nodes, each of which is also a block of statements.
 */
namespace YScript.Code.Ast
{
    public abstract class LoopStatement: BlockStatement
    {
        protected LoopStatement()
        {
        }
    }
}
