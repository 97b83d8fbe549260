namespace LANLETRA.ProRender.Framework.Events
{
    /// <summary>
    /// Typed handler; Handle receives messages of type T.
    /// </summary>
    public interface IEventHandler<T> : IEventHandler
    {
        void Handle(T message);
    }
}
