/*
 * Three states a client connection can be in, from none to connected.
 */
namespace TorlaNex.Networking
{
	public enum ConnectionState
	{
		Disconnected,
		Connecting,
		Connected
	}
}
