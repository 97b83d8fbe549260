/*
 * Contract to register and remove subscriber objects and to publish event objects.
 */
namespace LANLETRA.ProRender.Framework.Events
{
    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        void Unsubscribe(object subscriber);
        void Publish(object eventData);
    }
}
