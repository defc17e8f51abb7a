namespace TorlaNex.Networking
{
	public enum MessageProtocol
	{
		/// <summary>
		/// TCP
		/// </summary>
		Reliable,
		/// <summary>
		/// UDP, over TCP when UDP is disabled
		/// </summary>
		Unreliable
	}
}
