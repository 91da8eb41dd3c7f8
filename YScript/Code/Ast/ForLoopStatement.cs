/*
 * Abstract base shared by the counter and iterator for-loop nodes.
 */
namespace YScript.Code.Ast
{
    public abstract class ForLoopStatement : LoopStatement
    {
        protected ForLoopStatement()
        {
        }
    }
}
