using System;
using TorlaNex.Utilities;

namespace TorlaNex.Networking.Client.Networking
{
	/// <summary>
	/// Called when incoming data is available to process.
	/// </summary>
	public delegate void Deserialize(byte[] bytes);
	/// <summary>
	/// Called when outgoing data is expected.
	/// </summary>
	/// <param name="message">The message to transmit,</param>
    public delegate byte[] Serialize<T>(T message);

    /// <summary>
    /// Detection returns None when neither probe answers. DualStackClient opens IPv4 sockets for
    /// None and IPv4, and IPv6 sockets for IPv6 and IPv4and6.
    /// </summary>
    public enum IPv6SupportType
    {
        None,
        IPv4,
        IPv6,
        IPv4and6
    }

    /// <summary>
    /// Defines the interface for the network client class
    /// used throughout the library.
    /// </summary>
    public interface INetworkClient
	{
		#region Variables
		/// <summary>
		/// When set, DualStackClient reports every received byte through OnDebugMessage.
		/// </summary>
		bool debugInformation { get; set; }
		/// <summary>
		/// Gets the connection status of the client
		/// </summary>
		bool isConnected { get; }
		/// <summary>
		/// The number of sent bytes
		/// </summary>
		ulong sentBytes { get; set; }
		/// <summary>
		/// The number of recieved bytes
		/// </summary>
		ulong recievedBytes { get; set; }
		/// <summary>
		/// The number of sent messages
		/// </summary>
		ulong sentMessages { get; set; }
		/// <summary>
		/// The number of recieved messages
		/// </summary>
		ulong recievedMessages { get; set; }
		/// <summary>
		/// When true, incoming messages are recieved at any time of the app
		/// </summary>
		bool messageCallbackInstantly { get; set; }
		/// <summary>
		/// last recorded ping
		/// </summary>
		int ping { get; set; }
		/// <summary>
		/// Server time with offset
		/// </summary>
		DateTime serverTime { get; }
		/// <summary>
		/// Gets and Sets the Session Id of the current connection.
		/// </summary>
		Guid session { get; set; }
		#endregion

		#region Events
		/// <summary>
		/// AsyncClient starts these as no-op handlers and invokes them without null checks, so
		/// replacements must not be null.
		/// </summary>
		Action OnConnected { get; set; }
		Action<byte> OnDisconnected { get; set; }
		Action<string> OnDebugMessage { get; set; }
		Action<ByteArr> OnMessage { get; set; }
		Action<Exception> OnError { get; set; }
		#endregion

		#region Networking
		/// <summary>
		/// Connects to the specified host and port. 
		/// </summary>
		/// <param name="host">The address to connect</param>
		/// <param name="port">The port to connect to</param>
		void Connect(string host, int port);
		/// <summary>
		/// Starts the socket and attempts a connection.
		/// </summary>
		void Start();
		/// <summary>
		/// Stops this instance.
		/// </summary>
		void Stop();
		/// <summary>
		/// Updates the AsyncClient, Never call from a seperate thread than the maine Unity thread.
		/// This will read all queued NetworkMessages, Call this each Update() loop.
		/// </summary>
		void Update();
		/// <summary>
		/// Resets the events.
		/// </summary>
		void ResetEvents();
		#endregion
	}
}
