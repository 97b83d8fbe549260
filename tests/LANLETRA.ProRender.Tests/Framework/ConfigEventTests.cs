/*
 * Covers reading the shipped JSON config and the event aggregator's delivery rules. Publish hands
 * a message to each subscriber with a matching handler interface, including a handler for a base
 * type, and skips subscribers and messages without one. Subscribers are held weakly, so one with
 * no other reference is collected and later publishes carry on without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Events;
using Xunit;

namespace LANLETRA.ProRender.Tests.Framework
{
    public class ConfigEventTests
    {
        [Fact]
        public void CreateFromFile_ReadsShippedConfig()
        {
            // Reads the config from the folder the test binaries run from.
            var config = JsonConfig.CreateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProRenderConfig.json"));

            Assert.Equal(@"Software\LANLETRA\ProRender", config.Product.RegistryKey);
            Assert.Equal(5000, config.Renderer.TerminateTimeout);
            Assert.True(config.Renderer.EnableDenoiser);
            Assert.Empty(config.About.Buttons);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The shader cache path is resolved under the user's local application data folder.
            Assert.Equal(Path.Combine(appData, "LANLETRA ProRender/ShaderCache"), config.Renderer.ShaderCachePath);
        }

        public class BaseEvent { }
        public class DerivedEvent : BaseEvent { }
        public class OtherEvent { }

        /// <summary>
        /// Implements two handler interfaces, so one subscriber records both event families in the
        /// order they arrive.
        /// </summary>
        public class Subscriber : IEventHandler<BaseEvent>, IEventHandler<OtherEvent>
        {
            public readonly List<object> Received = new List<object>();
            public void Handle(BaseEvent message) => Received.Add(message);
            public void Handle(OtherEvent message) => Received.Add(message);
        }

        /// <summary>
        /// NoInlining keeps the subscriber local inside this frame, so nothing in the calling test
        /// still refers to it once this returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference SubscribeTemporary(EventAggregator events)
        {
            var subscriber = new Subscriber();
            events.Subscribe(subscriber);
            return new WeakReference(subscriber);
        }

        [Fact]
        public void Publish_DeliversByBaseType_UntilUnsubscribed_AndHoldsSubscribersWeakly()
        {
            var events = new EventAggregator();
            var subscriber = new Subscriber();
            events.Subscribe(subscriber);
            // A subscriber with no handler interfaces is accepted and ignored.
            events.Subscribe(new object());
            var derived = new DerivedEvent();

            events.Publish(derived);
            events.Publish(new OtherEvent());
            events.Publish("not handled");
            // Only the derived event and OtherEvent arrive; no handler takes a string.
            Assert.Equal(2, subscriber.Received.Count);
            Assert.Same(derived, subscriber.Received[0]);

            events.Unsubscribe(subscriber);
            events.Publish(derived);
            Assert.Equal(2, subscriber.Received.Count);

            var temporary = SubscribeTemporary(events);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(temporary.IsAlive);
            events.Publish(derived);
            // Publishing null is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => events.Publish(null));
        }
    }
}
