namespace MelvaNia.Core;

/// <summary>
/// A tree node represents a particular point in time that the decision maker has to make decisions at.
/// </summary>
public abstract record TreeNode(string Name)
{
    /// <summary>
    /// The value of this node considering any techniques that are availible with the decision maker.
    /// </summary>
    public abstract double ExpectedValue { get; }
    
    /// <summary>
    /// Iterates and collapses the branch of the tree that starts from this node.
    /// </summary>
    public abstract RollbackResult Rollback();

    /// <returns>The new child node</returns>
    public virtual TreeNode CreateChild() => throw new NotSupportedException();
}
