namespace MelvaNia.ExcelAddIn;

/// <summary>
/// Undo and redo history of one tree, each state the model's JSON. A new saved state clears the
/// redo history.
/// </summary>
internal sealed class UndoManager
{
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Records the model as it is before an edit.</summary>
    public void SaveState(string json)
    {
        _undo.Push(json);
        _redo.Clear();
    }

    /// <summary>Returns the previous state, keeping <paramref name="currentJson"/> for Redo; null when there is none.</summary>
    public string? Undo(string currentJson)
    {
        if (_undo.Count == 0) return null;
        _redo.Push(currentJson);
        return _undo.Pop();
    }

    /// <summary>Returns the state last undone, keeping <paramref name="currentJson"/> for Undo; null when there is none.</summary>
    public string? Redo(string currentJson)
    {
        if (_redo.Count == 0) return null;
        _undo.Push(currentJson);
        return _redo.Pop();
    }
}
