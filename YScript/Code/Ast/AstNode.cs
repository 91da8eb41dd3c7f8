/*
 * Root node type: each node has a source Position and an abstract Accept used for visitor
 * dispatch.
 */
namespace YScript.Code.Ast
{
    public abstract class AstNode
    {
        public abstract void Accept(IAstVisitor visitor);

        public Position Position { get; set; }
    }
}
