/*
 * Base for data models that stand for one element of the parent's indexed collection. Both
 * resolution paths go through the parent. Resolved reads the parent's resolved object with its
 * indexer, and ResolvedIdentifier has the script engine format the parent's identifier with Index.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Events;
using System;

namespace LANLETRA.ProRender.CADKit.Data.Model
{
    public abstract class IndexedDataModel : DataModel
    {
        public object Index { get; protected set; }

        public override object Resolved
        {
            get
            {
                var parentResolved = Parent.Resolved;
                // "Item" is the property name that C# gives a default indexer, so this reflection
                // call evaluates parentResolved[Index].
                return parentResolved.GetType().GetProperty("Item").GetValue(parentResolved, new object[] { Index });
            }
        }

        public override string ResolvedIdentifier => Scripting.FormatIndexer(Parent.ResolvedIdentifier, Index);

        public IndexedDataModel(object index, DataModel parent, ICommandService commands, IScriptEngine scripting, IEventAggregator events, string commandNamePrefix = "") :
            base(parent, commands, scripting, events, commandNamePrefix)
        {
            Index = index;
            // A parent is required because Resolved and ResolvedIdentifier both go through it.
            if (Parent == null)
            {
                throw new InvalidOperationException("Indexed data models must have a parent");
            }
        }
    }
}
