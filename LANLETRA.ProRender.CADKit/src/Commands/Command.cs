/*
 * Abstract base for a scene change: subclasses apply it with Execute, reverse it with Undo, write
 * it to a script engine with Record, and combine it with another command through Merge.
 */
using LANLETRA.ProRender.CADKit.Scripting;
using System;

namespace LANLETRA.ProRender.CADKit.Commands
{
    /// <summary>
    /// An abstract class encapsulating a modification to a scene.
    /// </summary>
    public abstract class Command
    {
        public Command(String name)
        {
            Name = name;
        }

        /// <summary>
        /// Set only by the constructor; it has no setter.
        /// </summary>
        public string Name { get; }
        public abstract bool HasEffect { get; } 

        public abstract void Execute();
        public abstract void Undo();
        public abstract void Record(IScriptEngine scripting);
        public abstract Command Merge(Command other);
    }
}
