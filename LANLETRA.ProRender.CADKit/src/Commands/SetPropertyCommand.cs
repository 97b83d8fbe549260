using System.Reflection;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.Scripting;

namespace LANLETRA.ProRender.CADKit.Commands
{
    /// <summary>
    /// A property set on a data model. Execute and Undo set the property of the target's resolved
    /// object to the new or the old value through its public setter.
    /// </summary>
    public class SetPropertyCommand : Command
    {
        public DataModel Target { get; }

        public string PropertyName { get; }

        public object NewValue { get; }

        public object OldValue { get; }

        public SetPropertyCommand(string name, DataModel target, string propertyName, object newValue, object oldValue)
            : base(name)
        {
            Target = target;
            PropertyName = propertyName;
            NewValue = newValue;
            OldValue = oldValue;
        }

        public override bool HasEffect => !Equals(NewValue, OldValue);

        public override void Execute()
        {
            SetValue(NewValue);
        }

        public override void Undo()
        {
            SetValue(OldValue);
        }

        public override void Record(IScriptEngine scripting)
        {
            scripting.RecordPropertySet(Target.ResolvedIdentifier, PropertyName, NewValue);
        }

        /// <summary>
        /// A later set of the same property on the same target folds into one command that goes
        /// from this command's old value to the other's new value. Anything else gives null.
        /// </summary>
        public override Command Merge(Command other)
        {
            var set = other as SetPropertyCommand;

            if (set == null ||
                set.PropertyName != PropertyName ||
                set.Target.ResolvedIdentifier != Target.ResolvedIdentifier)
            {
                return null;
            }

            return new SetPropertyCommand(Name, Target, PropertyName, set.NewValue, OldValue);
        }

        private void SetValue(object value)
        {
            object resolved = Target.Resolved;
            resolved.GetType().GetProperty(PropertyName, BindingFlags.Public | BindingFlags.Instance).SetValue(resolved, value);
        }
    }
}
