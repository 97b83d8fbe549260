/*
 * Base for data models that stand for a named property of the parent, or for a root object when
 * there is no parent. Resolved climbs the parent chain and reads each named property by
 * reflection. ResolvedIdentifier joins the identifiers through the script engine, so both paths
 * end at the parent-less root.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Model
{
    public abstract class PropertyDataModel : DataModel
    {
        public string Identifier { get; }

        public override object Resolved
        {
            get
            {
                if (Parent == null)
                {
                    // A root resolves to the model itself, so the reflection chain for its
                    // descendants starts at this object.
                    return this;
                }
                var parentResolved = Parent.Resolved;
                // For example, a child named "Camera" under a root resolves to the value of the
                // root's Camera property.
                return parentResolved.GetType().GetProperty(Identifier).GetValue(parentResolved);
            }
        }

        public override string ResolvedIdentifier => Parent == null ? Identifier : Scripting.JoinIdentifiers(Parent.ResolvedIdentifier, Identifier);

        public PropertyDataModel(string identifier, DataModel parent, ICommandService commands, IScriptEngine scripting, IEventAggregator events, string commandNamePrefix = "") :
            base(parent, commands, scripting, events, commandNamePrefix)
        {
            Identifier = identifier;

            // For root (parent-less) data models with a property identifier, add them to the script environment
            if (parent == null)
            {
                // The registered name is the same as this root's ResolvedIdentifier, so the
                // identifiers built for its descendants start with a name the script engine knows.
                Scripting.SetValue(identifier, this);
            }
        }
    }
}
