// Stand-in for Awesome.Iiko.Cache: a keyed cache, kept in memory.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Awesome.Iiko.Cache
{
    public interface ICache<TValue>
    {
        TValue Get(string key);
        IEnumerable<KeyValuePair<string, TValue>> GetAll();
        void Set(string key, TValue value);
        void Remove(string key);
    }

    public sealed class InMemoryCache<TValue> : ICache<TValue>
    {
        private readonly ConcurrentDictionary<string, TValue> items = new();
        public TValue Get(string key) => items.GetValueOrDefault(key);
        public IEnumerable<KeyValuePair<string, TValue>> GetAll() => items.ToArray();
        public void Set(string key, TValue value) => items[key] = value;
        public void Remove(string key) => items.TryRemove(key, out _);
    }
}
