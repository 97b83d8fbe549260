/*
 * Routes published event objects to subscribers by reflection. Subscribe finds the subscriber's
 * generic interfaces assignable to IEventHandler, records each one's Handle method keyed by its
 * first type argument, and holds the subscriber only through a weak reference. Publish snapshots
 * the handler list under a lock, invokes matching Handle methods outside it, and drops handlers
 * whose subscriber has been garbage-collected. The handler list is the only shared state, and
 * every access to it locks on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LANLETRA.ProRender.Framework.Events
{
    public class EventAggregator : IEventAggregator
    {
        public void Subscribe(object subscriber)
        {
            if(subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }

            // Initialize returns null when no matching handler interface exists, and such objects
            // are not registered. Subscribing the same object twice adds two handlers, so it is
            // then notified twice per event.
            var handler = Handler.Initialize(subscriber);
            if(handler != null)
            {
                lock(handlers)
                {
                    handlers.Add(handler);
                }
            }
        }

        public void Unsubscribe(object subscriber)
        {
            if(subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }

            lock(handlers)
            {
                // Removes every handler whose weak target is this exact instance, compared by
                // reference.
                handlers.RemoveAll(h => h.HasSubscriber(subscriber));
            }
        }

        public void Publish(object eventData)
        {
            if(eventData == null)
            {
                throw new ArgumentNullException(nameof(eventData));
            }

            Handler[] toNotify;
            lock(handlers)
            {
                // Copying under the lock lets Handle methods subscribe or unsubscribe while this
                // loop runs without altering the list being iterated.
                toNotify = handlers.ToArray();
            }

            foreach(var handler in toNotify)
            {
                // Handlers of collected subscribers are pruned here, during publishing, rather
                // than when collection happens.
                if(handler.IsAlive)
                {
                    handler.TryHandle(eventData);
                    continue;
                }

                lock(handlers)
                {
                    handlers.Remove(handler);
                }
            }
        }
        
        private class Handler
        {
            public static Handler Initialize(object subscriber)
            {
                var subscriberReference = new WeakReference(subscriber);
                var eventHandlerType    = typeof(IEventHandler);
                // For each qualifying interface the key is its first type argument T and the value
                // is that interface's Handle(T) method; interfaces without such a method are
                // dropped. ToDictionary throws if two interfaces yield the same T.
                var subscribedEvents    = subscriber.GetType()
                    .GetInterfaces()
                    .Where(i => i.IsGenericType && eventHandlerType.IsAssignableFrom(i))
                    .Select(i => new
                    {
                        i,
                        eventType = i.GetGenericArguments().First()
                    })
                    .Select(a => new { a, method = a.i.GetMethod("Handle", new[] { a.eventType }) })
                    .Where(a => a.method != null).Select(a => new { a.a.eventType, a.method })
                    .ToDictionary(h => h.eventType, h => h.method);

                if(!subscribedEvents.Any())
                {
                    return null;
                }

                return new Handler(subscriberReference, subscribedEvents);
            }

            public bool IsAlive => subscriber.IsAlive;

            public bool HasSubscriber(object subscriber)
            {
                return this.subscriber.Target == subscriber;
            }

            /// <summary>
            /// Matching uses assignability, so a handler for a base type also receives derived
            /// events, and an event matching several entries invokes each of them in turn.
            /// </summary>
            public void TryHandle(object eventData)
            {
                var eventType = eventData.GetType();
                foreach(var subscribedEvent in subscribedEvents)
                {
                    if(subscribedEvent.Key.IsAssignableFrom(eventType))
                    {
                        subscribedEvent.Value.Invoke(subscriber.Target, new[] { eventData });
                    }
                }
            }

            private Handler(WeakReference reference, IDictionary<Type, MethodInfo> subscribedEvents)
            {
                subscriber              = reference;
                this.subscribedEvents    = subscribedEvents;
            }

            private readonly WeakReference subscriber;
            private readonly IDictionary<Type, MethodInfo> subscribedEvents;
        }

        private readonly List<Handler> handlers = new List<Handler>();
    }
}
