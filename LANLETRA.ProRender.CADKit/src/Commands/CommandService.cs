using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.CADKit.Commands
{
    /// <summary>
    /// Undo and redo stacks of the commands the data models add. A command is added after its
    /// change is made, so adding never executes it. Each command reaching the undo stack is
    /// recorded in the script engine; undo and redo are recorded as calls of this service, which
    /// the script engine knows as "Commands". Every change of the stacks publishes
    /// CommandsChanged.
    /// </summary>
    public class CommandService : ICommandService
    {
        /// <summary>
        /// The name of this service in the script engine.
        /// </summary>
        public const string ScriptName = "Commands";

        private readonly IScriptEngine _scripting;
        private readonly IEventAggregator _events;

        private readonly Stack<Command> _undoStack = new Stack<Command>();
        private readonly Stack<Command> _redoStack = new Stack<Command>();

        private int _pauseDepth;

        private int _batchDepth;
        private List<Command> _batch;
        private string _batchName;
        private bool _batchMerged;

        private readonly object _replayLock = new object();
        private Replay _replay;

        public CommandService(IScriptEngine scripting, IEventAggregator events)
        {
            _scripting = scripting;
            _events = events;

            _scripting.SetValue(ScriptName, this);
        }

        public bool CanUndo => _undoStack.Count > 0;

        public bool CanRedo => _redoStack.Count > 0;

        /// <summary>
        /// Name of the command Undo would revert, or null when there is none.
        /// </summary>
        public string UndoName => CanUndo ? _undoStack.Peek().Name : null;

        public string RedoName => CanRedo ? _redoStack.Peek().Name : null;

        /// <summary>
        /// Ignored while paused and for commands without effect. Inside a batch the command joins
        /// the batch; in a merged batch it first tries to merge into the batch's last command.
        /// Otherwise it goes on the undo stack and clears the redo stack.
        /// </summary>
        public void AddCommand(Command command)
        {
            if (_pauseDepth > 0 || !command.HasEffect)
            {
                return;
            }

            if (_batchDepth > 0)
            {
                AddToBatch(command);
                return;
            }

            Commit(command);
        }

        /// <summary>
        /// Pauses nest: commands are accepted again after as many Resume calls.
        /// </summary>
        public void Pause()
        {
            _pauseDepth++;
        }

        public void Resume()
        {
            if (_pauseDepth > 0)
            {
                _pauseDepth--;
            }
        }

        /// <summary>
        /// Groups the commands added until the matching EndBatch into one undo step with this
        /// name. A batch opened inside another only joins the outer one.
        /// </summary>
        public void BeginBatch(string name)
        {
            OpenBatch(name, false);
        }

        /// <summary>
        /// Like BeginBatch, but repeated changes of one property (or repeated calls of one method)
        /// fold into a single command, as a slider drag makes them. The step takes the name of its
        /// first command.
        /// </summary>
        public void BeginMergedBatch()
        {
            OpenBatch(null, true);
        }

        /// <summary>
        /// Closing the outermost batch puts its commands on the undo stack as one step; an empty
        /// batch adds nothing. A call with no open batch is ignored.
        /// </summary>
        public void EndBatch()
        {
            if (_batchDepth <= 0)
            {
                return;
            }

            if (--_batchDepth > 0)
            {
                return;
            }

            var commands = _batch;
            var name = _batchName;
            _batch = null;
            _batchName = null;

            if (commands.Count == 0)
            {
                return;
            }

            Commit(commands.Count == 1 && name == null ? commands[0] : new BatchCommand(name ?? commands[0].Name, commands));
        }

        /// <summary>
        /// Reverts the last command and moves it to the redo stack. Commands the models add while
        /// reverting are ignored.
        /// </summary>
        public void Undo()
        {
            if (!CanUndo)
            {
                return;
            }

            var command = _undoStack.Pop();

            Pause();
            try
            {
                command.Undo();
            }
            finally
            {
                Resume();
            }

            _redoStack.Push(command);
            _scripting.RecordMethodCall(ScriptName, nameof(Undo));

            Changed();
        }

        public void Redo()
        {
            if (!CanRedo)
            {
                return;
            }

            var command = _redoStack.Pop();

            Pause();
            try
            {
                command.Execute();
            }
            finally
            {
                Resume();
            }

            _undoStack.Push(command);
            _scripting.RecordMethodCall(ScriptName, nameof(Redo));

            Changed();
        }

        /// <summary>
        /// Replays a recorded script: its lines are run in the script engine one by one, rate
        /// lines per second (all without delay for a rate of 0 or less). Blank lines and comments
        /// are skipped. Lines run on the synchronization context of the calling thread when it has
        /// one (the UI thread), otherwise on a timer thread. An error stops the replay and is
        /// logged. A replay already running is stopped first.
        /// </summary>
        public void StartReplay(string path, int rate)
        {
            StopReplay();

            var lines = File.ReadAllLines(path)
                .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"));

            var replay = new Replay
            {
                Path = path,
                Lines = new Queue<string>(lines),
                Interval = rate > 0 ? 1000 / rate : 0,
                Context = SynchronizationContext.Current
            };

            lock (_replayLock)
            {
                _replay = replay;
                replay.Timer = new Timer(OnReplayTimer, replay, replay.Interval, Timeout.Infinite);
            }
        }

        public void StopReplay()
        {
            lock (_replayLock)
            {
                if (_replay == null)
                {
                    return;
                }

                _replay.Timer.Dispose();
                _replay = null;
            }
        }

        private void OpenBatch(string name, bool merged)
        {
            if (_batchDepth++ > 0)
            {
                return;
            }

            _batch = new List<Command>();
            _batchName = name;
            _batchMerged = merged;
        }

        private void AddToBatch(Command command)
        {
            if (_batchMerged && _batch.Count > 0)
            {
                var merged = _batch[_batch.Count - 1].Merge(command);

                if (merged != null)
                {
                    _batch.RemoveAt(_batch.Count - 1);

                    // A drag that ends where it started leaves nothing to undo.
                    if (merged.HasEffect)
                    {
                        _batch.Add(merged);
                    }

                    return;
                }
            }

            _batch.Add(command);
        }

        private void Commit(Command command)
        {
            command.Record(_scripting);

            _undoStack.Push(command);
            _redoStack.Clear();

            Changed();
        }

        private void Changed()
        {
            _events.Publish(new CommandsChanged());
        }

        private void OnReplayTimer(object state)
        {
            var replay = (Replay)state;

            if (replay.Context != null)
            {
                replay.Context.Post(_ => RunNextReplayLine(replay), null);
            }
            else
            {
                RunNextReplayLine(replay);
            }
        }

        private void RunNextReplayLine(Replay replay)
        {
            string line;

            lock (_replayLock)
            {
                // Stopped, or replaced by another replay, since the timer fired.
                if (_replay != replay)
                {
                    return;
                }

                if (replay.Lines.Count == 0)
                {
                    StopReplay();
                    return;
                }

                line = replay.Lines.Dequeue();
            }

            try
            {
                _scripting.Execute(line);
            }
            catch (Exception e)
            {
                Log.Error($"CommandService::Replay(): '{replay.Path}' stopped at '{line}' due to '{e.Message}'.", e);
                StopReplay();
                return;
            }

            lock (_replayLock)
            {
                if (_replay != replay)
                {
                    return;
                }

                if (replay.Lines.Count == 0)
                {
                    StopReplay();
                    return;
                }

                replay.Timer.Change(replay.Interval, Timeout.Infinite);
            }
        }

        private class Replay
        {
            public string Path;
            public Queue<string> Lines;
            public int Interval;
            public SynchronizationContext Context;
            public Timer Timer;
        }

        /// <summary>
        /// The commands of one batch as one undo step: executed in order, undone in reverse.
        /// </summary>
        private class BatchCommand : Command
        {
            private readonly List<Command> _commands;

            public BatchCommand(string name, List<Command> commands) : base(name)
            {
                _commands = commands;
            }

            public override bool HasEffect => _commands.Any(c => c.HasEffect);

            public override void Execute()
            {
                foreach (var command in _commands)
                {
                    command.Execute();
                }
            }

            public override void Undo()
            {
                for (int i = _commands.Count - 1; i >= 0; i--)
                {
                    _commands[i].Undo();
                }
            }

            public override void Record(IScriptEngine scripting)
            {
                foreach (var command in _commands)
                {
                    command.Record(scripting);
                }
            }

            public override Command Merge(Command other)
            {
                return null;
            }
        }
    }
}
