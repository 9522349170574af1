// Stands in for the maker's QuabeNix library: its container and unit helpers.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace QuabeNix.Containers
{
    public static class ContainerExtensions
    {
        public static void RemoveKeys<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
        {
            foreach (var key in keys)
            {
                dictionary.Remove(key);
            }
        }

        public static List<T> DequeueAll<T>(this ConcurrentQueue<T> queue)
        {
            var result = new List<T>();
            while (queue.TryDequeue(out var item))
            {
                result.Add(item);
            }

            return result;
        }
    }
}

namespace QuabeNix.Units
{
    public sealed class ByteMeasure
    {
        private ByteMeasure(long size)
        {
            Size = size;
        }

        public static ByteMeasure Megabyte { get; } = new ByteMeasure(1024 * 1024);

        /// <summary>The number of bytes</summary>
        public long Size { get; }
    }
}
