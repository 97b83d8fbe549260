/*
 * Declares a target that exposes a resolved object and a string identifier naming it.
 */
namespace LANLETRA.ProRender.CADKit.Commands
{
    public interface ICommandTarget
    {
        object Resolved { get; }

        string ResolvedIdentifier { get; }
    }
}
