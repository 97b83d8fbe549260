namespace LANLETRA.ProRender.CADKit.Commands
{
    /// <summary>
    /// Published by the command service whenever its undo or redo stack changes; no payload, the
    /// receiver reads CanUndo, UndoName and the rest from the service.
    /// </summary>
    public class CommandsChanged
    {
    }
}
