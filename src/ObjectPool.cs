using System.Collections.Generic;

namespace TorlaNex.Utilities
{
	/// <summary>
	/// A pool of reusable instances, shared across threads.
	/// </summary>
	public static class ObjectPool<T> where T : new()
	{
		private static readonly Stack<T> pool = new Stack<T>();

		/// <summary>
		/// Gets a pooled instance; when the pool is empty, a new one if create is set, else default.
		/// </summary>
		public static T Get(bool create)
		{
			lock (pool)
			{
				if (pool.Count > 0)
					return pool.Pop();
			}
			return create ? new T() : default(T);
		}

		public static void Return(T item)
		{
			lock (pool) { pool.Push(item); }
		}
	}
}
