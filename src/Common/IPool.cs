namespace EVRARO.Network.Common
{
    /// <summary>
    /// 对象池接口
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    public interface IPool<T>
    {
        /// <summary>
        /// 可用对象的数量
        /// </summary>
        int AvailableCount { get; }

        /// <summary>
        /// 申请一个对象
        /// </summary>
        T Acquire();

        /// <summary>
        /// 回收一个对象
        /// </summary>
        /// <param name="obj">对象</param>
        void Release(T obj);

        /// <summary>
        /// 清理所有可获取的对象(会调用每个对象的释放函数)
        /// </summary>
        void Clear();
    }
}
