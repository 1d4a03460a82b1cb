/*
 * A pool of reference objects kept in the lock-based ConcurrentStack and seeded with initialCount
 * objects from creator. Acquire never refuses, because it creates a new object when the stack is
 * empty, so AvailableCount counts only idle objects. Release runs the optional clearer before
 * pushing the object back.
 */
using System;
using System.Collections.Generic;

namespace EVRARO.Network.Common
{
    /// <summary>
    /// 泛型对象池
    /// 这是一个线程安全的对象池
    /// </summary>
    /// <typeparam name="T">对象类型，必须是引用类型</typeparam>
    public class ObjectPool<T> : IPool<T> where T : class
    {
        public ObjectPool(int initialCount, Func<T> creator, Action<T> clearer = null)
        {
            // Zero gives an empty pool that creates every object on demand; creator is kept for
            // those later allocations, so it cannot be null.
            if (initialCount < 0)
            {
                throw new ArgumentOutOfRangeException("initialCount");
            }

            if (creator == null)
            {
                throw new ArgumentNullException("creator");
            }

            var list = new List<T>(initialCount);
            for (int i = 0; i < initialCount; i++)
            {
                list.Add(creator());
            }
            this.stack = new ConcurrentStack<T>(list);
            list.Clear();
            list.TrimExcess();
            list = null;
            this.creator = creator;
            this.clearer = clearer;
        }

        public int AvailableCount
        {
            get
            {
                return this.stack.Count;
            }
        }

        /// <summary>
        /// 申请一个对象
        /// </summary>
        public T Acquire()
        {
            T t;
            // 如果对象池里为空则直接分配一个新的
            if (!this.stack.TryPop(out t))
            {
                return this.creator();
            }
            return t;
        }

        /// <summary>
        /// 重置一个对象并将对象压入对象池
        /// </summary>
        /// <param name="obj">T</param>
        public void Release(T obj)
        {
            // Release checks neither for null nor for an object already pooled, so an object
            // released twice can later be handed to two callers.
            if (this.clearer != null)
            {
                this.clearer(obj);
            }
            this.stack.Push(obj);
        }

        public void Clear()
        {
            // The test is on the static type T, so objects whose runtime type is disposable while
            // T is not are dropped without Dispose.
            if (typeof(IDisposable).IsAssignableFrom(typeof(T)))
            {
                while (!this.stack.IsEmpty)
                {
                    T t;
                    if (this.stack.TryPop(out t))
                    {
                        (t as IDisposable).Dispose();
                    }
                }
            }
            else
            {
                this.stack.Clear();
            }
        }

        private ConcurrentStack<T> stack;

        private Func<T> creator;
        private Action<T> clearer;
    }
}
