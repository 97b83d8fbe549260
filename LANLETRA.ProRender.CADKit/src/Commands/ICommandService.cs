/*
 * Declares a command service that adds commands, groups them into named or merged batches, pauses
 * and resumes, undoes and redoes with names, and replays from a path.
 */
namespace LANLETRA.ProRender.CADKit.Commands
{
    public interface ICommandService
    {
        bool CanUndo { get; }

        bool CanRedo { get; }

        string UndoName { get; }

        string RedoName { get; }

        void AddCommand(Command command);

        void Pause();

        void Resume();

        void BeginBatch(string name);

        void BeginMergedBatch();

        void EndBatch();

        void Undo();

        void Redo();

        void StartReplay(string path, int rate);

        void StopReplay();
    }
}
