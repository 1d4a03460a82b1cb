/*
 * A Stack<T> wrapper used by ObjectPool so that pooled items can be shared across threads. Every
 * member takes the same private lock, so each call is atomic. Count and IsEmpty are only snapshots
 * that another thread may change before the caller acts on them. TryPop does both the check and
 * the pop under a single lock.
 */
using System.Collections.Generic;

namespace EVRARO.Network.Common
{
    internal class ConcurrentStack<T>
    {
        public ConcurrentStack(int initialCount)
        {
            this.stack = new Stack<T>(initialCount);
        }

        /// <summary>
        /// Pushes the collection in enumeration order, so its last element ends up on top and is
        /// popped first.
        /// </summary>
        public ConcurrentStack(IEnumerable<T> collection)
        {
            this.stack = new Stack<T>(collection);
        }

        public int Count
        {
            get
            {
                lock (this.lockObj)
                {
                    return this.stack.Count;
                }
            }
        }

        public bool IsEmpty
        {
            get
            {
                lock (this.lockObj)
                {
                    return this.stack.Count == 0;
                }
            }
        }

        public void Push(T obj)
        {
            lock (this.lockObj)
            {
                this.stack.Push(obj);
            }
        }

        /// <summary>
        /// On an empty stack this throws, as Stack&lt;T&gt;.Pop does; TryPop returns false instead.
        /// </summary>
        public T Pop()
        {
            lock (this.lockObj)
            {
                return this.stack.Pop();
            }
        }

        public bool TryPop(out T obj)
        {
            lock (this.lockObj)
            {
                obj = default(T);
                if (this.stack.Count == 0)
                {
                    return false;
                }

                obj = this.stack.Pop();
                return true;
            }
        }

        public void Clear()
        {
            lock (this.lockObj)
            {
                this.stack.Clear();
            }
        }

        private Stack<T> stack;
        private object lockObj = new object();
    }
}
