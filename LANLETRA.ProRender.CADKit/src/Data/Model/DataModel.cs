/*
 * Base for data models whose edits are recorded as undoable commands. Each single property set
 * adds a SetPropertyCommand through PreSetProperty. Batch updates pause the command service and
 * capture undo state, and the outermost EndBatchUpdate adds one CallMethodCommand that re-runs the
 * named method. That command undoes through a given method or by restoring memento data. Each
 * Changed call also publishes DataModelChanged.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Model
{
    public abstract class DataModel : Model, ICommandTarget
    {
        /// <summary>
        /// Snapshot taken when the outermost batch begins, used as undo state when no undo method
        /// was named.
        /// </summary>
        private object _mementoData;
        private CommandMethod _undoMethod;

        public DataModel Parent { get; }

        public abstract object Resolved { get; }

        public abstract string ResolvedIdentifier { get; }

        protected ICommandService Commands { get; }

        protected IScriptEngine Scripting { get; }

        protected IEventAggregator Events { get; }

        protected string CommandNamePrefix { get; } = "";

        public DataModel(DataModel parent, ICommandService commands, IScriptEngine scripting, IEventAggregator events, 
            string commandNamePrefix = "")
        {
            Parent = parent;
            Commands = commands;
            Scripting = scripting;
            Events = events;
            CommandNamePrefix = commandNamePrefix;
        }

        /// <summary>
        /// Overrides return state that SetMementoData can restore; the default null means there is
        /// no snapshot.
        /// </summary>
        public virtual object GetMementoData()
        {
            return null;
        }

        public virtual void SetMementoData(object mementoData)
        {

        }

        /// <summary>
        /// A true result makes EndBatchUpdate record a command restored through SetMementoData when
        /// no undo method was named; the default false records none.
        /// </summary>
        public virtual bool CompareMementoData(object mementoData)
        {
            return false;
        }

        public void RefreshProperty(string name)
        {
            NotifyPropertyChanged(name);
        }

        public void RefreshProperties()
        {
            // A null property name tells listeners that every property may have changed.
            NotifyPropertyChanged(null);
        }

        protected override void BeginBatchUpdate()
        {
            // Only the outermost batch takes a snapshot and pauses the command service, so nested
            // batches fold into one undo step.
            if (_batchUpdateDepth <= 0)
            {
                _mementoData = GetMementoData();
                Commands.Pause();
            }

            base.BeginBatchUpdate();
        }

        /// <summary>
        /// The undo method and its arguments are fixed by the outermost call; names passed by
        /// nested calls are ignored.
        /// </summary>
        protected void BeginBatchUpdate(string undoMethodName, params object[] args)
        {
            if (_batchUpdateDepth <= 0)
            { 
                _undoMethod = new CommandMethod(this, undoMethodName, args);
            }

            BeginBatchUpdate();
        }

        protected void EndBatchUpdate(string executeMethodName, params object[] args)
        {
            EndBatchUpdate();

            // Inner ends only unwind the depth; the command is recorded once, at the outermost
            // end.
            if (_batchUpdateDepth > 0)
            {
                return;
            }

            Commands.Resume();

            // If a specific undo method was not specified, then check the memento data
            if (_undoMethod != null ? _undoMethod.MethodName != executeMethodName || !_undoMethod.ArgsEqual(args) : CompareMementoData(_mementoData))
            {
                // With a named undo method, nothing is recorded when undo would call the same
                // method with equal arguments, such as BeginBatchUpdate("Move", 1) ended by
                // EndBatchUpdate("Move", 1).
                var undoMethod = _undoMethod ?? (new CommandMethod(this, nameof(SetMementoData), _mementoData));

                Commands.AddCommand(new CallMethodCommand(
                    CommandNamePrefix + executeMethodName + "Command",
                    new CommandMethod(this, executeMethodName, args),
                    undoMethod
                ));
            }

            // Cleared so the next batch starts with no leftover undo state.
            _mementoData = null;
            _undoMethod = null;
        }

        protected override void PreSetProperty<T>(string propertyName, T newValue, T oldValue)
        {
            base.PreSetProperty(propertyName, newValue, oldValue);

            // Each change becomes a command holding both old and new values, named prefix +
            // property name + "Command".
            Commands.AddCommand(new SetPropertyCommand(
                CommandNamePrefix + propertyName + "Command",
                this,
                propertyName,
                newValue,
                oldValue
            ));
        }

        protected override void Changed()
        {
            base.Changed();

            Events.Publish(new DataModelChanged());
        }
    }
}
