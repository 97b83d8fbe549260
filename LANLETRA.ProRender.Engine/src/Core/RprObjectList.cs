/*
 * Keeps a list of native object handles so they can be dropped from tracking or deleted through
 * Rpr.ObjectDelete, either one at a time or all at once.
 */
using System;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprObjectList
    {
        private List<IntPtr> _objects = null;

        public RprObjectList()
        {
            _objects = new List<IntPtr>();
        }

        public void Add(IntPtr ptr)
        {
            _objects.Add(ptr);
        }

        public void Remove(IntPtr ptr)
        {
            if (_objects.Contains(ptr))
            {
                _objects.Remove(ptr);
            }
        }

        public void DestroyRemove(IntPtr ptr)
        {
            Remove(ptr);
            // ptr is a by-value parameter, so changes ObjectDelete makes through ref never reach
            // the caller's variable.
            Rpr.ObjectDelete(ref ptr);
        }

        public void DestroyClear()
        {
            foreach(IntPtr ptr in _objects)
            {
                // A foreach variable cannot be passed by ref, hence the copy.
                IntPtr temp = ptr;
                Rpr.ObjectDelete(ref temp);
            }

            _objects.Clear();
        }

        public void Clear()
        {
            _objects.Clear();
        }
    }
}
