using System.Collections.Generic;

namespace TorlaNex.Utilities
{
	/// <summary>
	/// A queue filled from other threads: callers lock it around Enqueue, DequeueSafe takes the same lock.
	/// </summary>
	public class ThreadSafeQueue<T> : Queue<T>
	{
		public T DequeueSafe()
		{
			lock (this) { return Dequeue(); }
		}
	}
}
