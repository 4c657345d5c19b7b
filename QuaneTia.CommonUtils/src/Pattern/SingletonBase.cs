using System;

namespace QuaneTia.CommonUtils.Pattern
{
    /// <summary>
    /// Base of a singleton: the one instance is created on first use, thread-safe, through T's
    /// non-public parameterless constructor.
    /// </summary>
    public abstract class SingletonBase<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }
}
