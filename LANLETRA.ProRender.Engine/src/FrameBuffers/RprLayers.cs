/*
 * Keeps the list of frame buffer sets, one or two, that a renderer draws into. The constructor
 * creates the first set, ActivateSecondLayer adds a copy of it, and DeactivateSecondLayer removes
 * and disposes that copy. Methods that change or expose the list take Renderer.RenderLock before
 * this object's Lock, always in that order, so they cannot interleave with rendering. The setters
 * that only forward a value to each set take just Lock.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprLayers : RprSystem
    {
        /// <summary>
        /// Holds one or two entries, and index 0 is created in the constructor and never removed.
        /// </summary>
        private List<RprFrameBuffers> _layers = new List<RprFrameBuffers>();

        /// <summary>
        /// Throws for an index outside the current count, for example index 1 when only the first
        /// layer is active.
        /// </summary>
        public RprFrameBuffers this[int layerIndex]
        {
            get
            {
                lock (Lock)
                {
                    return _layers[layerIndex];
                }
            }
        }

        public int Count
        {
            get
            {
                lock (Lock)
                {
                    return _layers.Count;
                }
            }
        }

        public RprLayers(IRprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            RprFrameBuffers frameBuffers = new RprFrameBuffers(renderer, events);

            // The set is added both as a child of this system and to the list, and
            // DeactivateSecondLayer undoes both.
            AddChild(frameBuffers);

            _layers.Add(frameBuffers);
        }

        public void ActivateSecondLayer()
        {
            lock (Renderer.RenderLock)
            {
                lock (Lock)
                {
                    // Does nothing when a second layer already exists, so repeated calls leave a
                    // single copy.
                    if (_layers.Count == 1)
                    {
                        // The second set is constructed from the first set, which is passed in.
                        RprFrameBuffers frameBuffers = new RprFrameBuffers(_layers[0]);

                        AddChild(frameBuffers);

                        _layers.Add(frameBuffers);
                    }
                }
            }
        }

        public void DeactivateSecondLayer()
        {
            lock (Renderer.RenderLock)
            {
                lock (Lock)
                {
                    if (_layers.Count == 2 )
                    {
                        RprFrameBuffers frameBuffers = _layers[1];

                        // The set leaves the list and the children before it is disposed, so no
                        // method running under these locks can reach a disposed set.
                        _layers.RemoveAt(1);

                        RemoveChild(frameBuffers);

                        frameBuffers.Dispose();
                    }
                }
            }
        }

        public void Acquire(Action<List<RprFrameBuffers>> callback)
        {
            lock (Renderer.RenderLock)
            {
                lock (Lock)
                {
                    // The callback gets the live list, not a copy, and runs under both locks, so
                    // whatever it does with the list happens while rendering is held off.
                    callback.Invoke(_layers);
                }
            }
        }

        public void UpdateFloor(float shadowIntensity, float reflectionIntensity)
        {
            lock (Renderer.RenderLock)
            {
                lock (Lock)
                {
                    foreach (RprFrameBuffers frameBuffers in _layers)
                    {
                        frameBuffers.UpdateFloor(shadowIntensity, reflectionIntensity);
                    }
                }
            }
        }

        public void SetInteractive(bool interactive)
        {
            lock (Lock)
            {
                foreach (RprFrameBuffers frameBuffers in _layers)
                {
                    frameBuffers.SetInteractive(interactive);
                }
            }
        }

        public void SetScale(float scale)
        {
            lock (Lock)
            {
                foreach (RprFrameBuffers frameBuffers in _layers)
                {
                    frameBuffers.SetScale(scale);
                }
            }
        }

        public void ClearFrameBuffers()
        {
            lock (Lock)
            {
                foreach (RprFrameBuffers frameBuffers in _layers)
                {
                    frameBuffers.Clear();
                }
            }
        }
    }
}
