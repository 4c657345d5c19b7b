using System;
using System.Collections.Generic;
namespace QuaneTia.Aspects {
    /// <summary>
    /// Easy wrapper for creating thread local variables
    /// Each thread gets its own copy on demand, starting from an initial value that is computed once when the wrapper is created.
    /// 
    /// <example>
    /// After creating a threaded local variable 
    /// <code>
    /// public static ThreadLocal&lt;int&gt; theAnswer = new ThreadLocal&lt;int&gt;(() => 42);
    /// // Then used later in a thread safe manner
    /// var answer = theAnswer.Value;
    /// </code>
    /// </example>
    /// 
    /// </summary>
    public class ThreadLocal<T> {
        /// <summary>
        /// One table per thread, shared by every instance with the same T; each instance's entry is
        /// found by its own _key.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<object, T> _lookupTable;

        private Dictionary<object, T> LookupTable {
            // Created lazily because a ThreadStatic field starts out null on every thread.
            get { return _lookupTable ?? (_lookupTable = new Dictionary<object, T>()); }
        }

        private readonly T _originalValue;
        private readonly object _key = new object();

        public ThreadLocal(T value) {
            _originalValue = value;
        }

        /// <summary>
        /// The delegate runs once, on the constructing thread. Every thread then starts from that
        /// same result, so a reference-type T is one shared object.
        /// </summary>
        public ThreadLocal(Func<T> createDelegate)
            : this(createDelegate.Invoke()) {
        }

        ~ThreadLocal() {
            LookupTable.Remove(_key);
        }

        public void Set(T value) {
            LookupTable[_key] = value;
        }

        public T Value {
            get {
                T val;
                // A thread's first read stores the original value for that thread.
                if (!LookupTable.TryGetValue(_key, out val)) {
                    val = _originalValue;
                    Set(val);
                }
                return val;
            }
        }
    }
}
