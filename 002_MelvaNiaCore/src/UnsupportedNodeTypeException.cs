namespace MelvaNia.Core;

/// <summary>Thrown when stored JSON names a node kind this version cannot read.</summary>
public sealed class UnsupportedNodeTypeException : Exception
{
    public UnsupportedNodeTypeException(string nodeTypeName)
        : base($"Unsupported node type '{nodeTypeName}'.")
    {
        NodeTypeName = nodeTypeName;
    }

    public string NodeTypeName { get; }
}
