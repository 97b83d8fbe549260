using LANLETRA.ProRender.CADKit.Scripting;

namespace LANLETRA.ProRender.CADKit.Commands
{
    /// <summary>
    /// A command made of two method calls: one that does the change and one that reverts it.
    /// </summary>
    public class CallMethodCommand : Command
    {
        private readonly CommandMethod _execute;
        private readonly CommandMethod _undo;

        public CallMethodCommand(string name, CommandMethod execute, CommandMethod undo)
            : base(name)
        {
            _execute = execute;
            _undo = undo;
        }

        /// <summary>
        /// The data model records a call only after checking that its batch changed something.
        /// </summary>
        public override bool HasEffect => true;

        public override void Execute()
        {
            _execute.Invoke();
        }

        public override void Undo()
        {
            _undo.Invoke();
        }

        public override void Record(IScriptEngine scripting)
        {
            _execute.Record(scripting);
        }

        /// <summary>
        /// A later call of the same methods on the same target folds into one command: the other's
        /// call does the change and this one's undo reverts it. This suits the setter-like methods
        /// that a merged batch (a slider drag) repeats, such as SetSize or SetResolution.
        /// </summary>
        public override Command Merge(Command other)
        {
            var call = other as CallMethodCommand;

            if (call == null || !_execute.IsSameMethod(call._execute) || !_undo.IsSameMethod(call._undo))
            {
                return null;
            }

            return new CallMethodCommand(Name, call._execute, _undo);
        }
    }
}
