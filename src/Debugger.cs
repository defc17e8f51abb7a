using System;

namespace TorlaNex.Utilities
{
	public static class Debugger
	{
		/// <summary>
		/// Receives debug messages from code that has no client's OnDebugMessage at hand. Does nothing until a caller sets it.
		/// </summary>
		public static Action<string> OnDebug = (e) => {};
	}
}
