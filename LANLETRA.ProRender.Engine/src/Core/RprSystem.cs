/*
 * Base for a tree of render systems that share one renderer and event aggregator. Initialize and
 * Dispose run on a node and then on its children. Refresh walks the tree depth first, applying a
 * node's pending change before visiting its children and ORing every returned flag together. A
 * subclass calls Changed to mark itself dirty, and the next Refresh clears the mark and calls
 * Apply once.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.Core
{
    public abstract class RprSystem : IDisposable, IRprSystem
    {
        [Flags]
        public enum RefreshFlags
        {
            None = 0,
            RestartRender = 1 << 1,
            ResolveFrameBuffer = 1 << 2,
            StartInteractiveMode = 1 << 3,
            StopInteractiveMode = 1 << 4
        }

        private readonly IList<IRprSystem> _children = new List<IRprSystem>();
        private bool _changed;

        public RprSystem(IRprRenderer renderer, IEventAggregator events)
        {
            Renderer = renderer;
            events.Subscribe(this);
            Events = events;
        }

        protected IConfig Config { get; private set; }

        protected IRprRenderer Renderer { get; }

        protected IRprContext Context => Renderer.Context;

        protected IEventAggregator Events { get; }

        protected object Lock { get; } = new object();

        public virtual void Dispose()
        {
            // Each child is cast to RprSystem, so a child that only implements IRprSystem throws
            // InvalidCastException here and in Refresh.
            foreach (var c in _children) ((RprSystem) c).Dispose();
            Events.Unsubscribe(this);
            _children.Clear();
        }

        public virtual void Initialize(SceneData sceneData, IConfig config)
        {
            Config = config;
            foreach (var c in _children) ((RprSystem) c).Initialize(sceneData, config);
        }

        public void AddChild(IRprSystem system)
        {
            _children.Add(system);
        }

        public void RemoveChild(IRprSystem system)
        {
            _children.Remove(system);
        }

        public RefreshFlags Refresh()
        {
            var flags = RefreshFlags.None;
            if (_changed)
            {
                // The flag is cleared before Apply runs, so a Changed call made during Apply stays
                // set for the next Refresh.
                _changed = false;
                flags |= Apply();
            }

            foreach (RprSystem c in _children)
                flags |= c.Refresh();
            return flags;
        }

        protected virtual void Changed()
        {
            _changed = true;
            Renderer.ContinueWaits();
        }

        protected virtual RefreshFlags Apply()
        {
            return RefreshFlags.None;
        }
    }
}
