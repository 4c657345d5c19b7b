namespace QuaneTia.PrioritizedCache
{
    /// <summary>
    /// Lookup returns false when the key is absent, and then the out value is TValue's default.
    /// </summary>
    public interface IPrioritizedCache<in TKey, TValue>
    {
        /// <summary>
        /// Returns a value of TValue for a given key.
        /// </summary>
        bool TryGetValue(TKey key, out TValue value);

        /// <summary>
        /// Adds a value of TValue for a given key.
        /// </summary>
        void AddValue(TKey key, TValue value);
    }
}
