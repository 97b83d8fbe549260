namespace LANLETRA.ProRender.Framework.Events
{
    /// <summary>
    /// Marker for every event handler; EventAggregator looks for the generic interfaces derived
    /// from it.
    /// </summary>
    public interface IEventHandler
    {
    }

    /// <summary>
    /// Typed handler; Handle receives messages of type T.
    /// </summary>
    public interface IEventHandler<T> : IEventHandler
    {
        void Handle(T message);
    }
}
