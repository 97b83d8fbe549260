/*
 * Runs its filter composites one at a time on a single command queue. Each run sorts the filters
 * by Order, then for every enabled and valid filter it attaches the filter, synchronizes,
 * executes, flushes and detaches. One filter finishes before the next starts. Dispose releases
 * only the command queue; the filters themselves are disposed by their owner, such as
 * RprCompositeSource.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprFilterCompositeQueue : IDisposable
    {
        private RifCommandQueue                 CommandQueue { get; }
        private List<RprFilterComposite>        _filters;

        public RprFilterCompositeQueue(RifContext context)
        {
            CommandQueue = new RifCommandQueue(context);
            _filters = new List<RprFilterComposite>();
        }

        public void Dispose()
        {
            CommandQueue.Dispose();
        }

        public void Add(RprFilterComposite filterComposite)
        {
            _filters.Add(filterComposite);
        }

        public void Execute()
        {
            // Ascending Order: a filter with Order 1 runs before one with Order 2. The sort is not
            // stable, so filters with equal Order may run in either order.
            _filters.Sort((a, b) => { return a.Order < b.Order ? -1 : a.Order > b.Order ? 1 : 0; });
            foreach (var filter in _filters)
            {
                if (!filter.IsEnabled || !filter.IsValid)
                    continue;

                filter.AddToQueue(CommandQueue);
                CommandQueue.Synchronize();
                CommandQueue.Execute(null);
                CommandQueue.Flush();
                filter.RemoveFromQueue(CommandQueue);
            }
        }
    }
}
