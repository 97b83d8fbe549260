/*
 * Hands out object ids from 1 to 655350 in a shuffled order that is the same on every run, because
 * the shuffle uses a fixed seed of 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprObjectIdPool
    {
        private Stack<uint> _pool;

        private const uint MaxObjectGroupId = 655350;


        public RprObjectIdPool()
        {
            PopulateRprIdPool();
        }

        public uint Get()
        {
            if (_pool.Count > 0)
            {
                return _pool.Pop();
            }

            // 0 signals an exhausted pool, and Return ignores 0. Return does not check for
            // duplicates, so an id returned twice can be handed out twice.
            return 0;
        }

        public void Return(uint id)
        {
            if (id <= 0) return;

            _pool.Push(id);
        }

        public void ReturnAll()
        {
            _pool.Clear();
            PopulateRprIdPool();
        }


        private void PopulateRprIdPool()
        {
            List<uint> ids = new List<uint>();
            System.Random random = new System.Random(1);

            for (uint i = 1; i <= MaxObjectGroupId; ++i)
            {
                ids.Add(i);
            }

            _pool = new Stack<uint>(ids.OrderBy(e => random.Next()));
        }
    }
}
