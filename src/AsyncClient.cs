using TorlaNex.Utilities;
using System;
using System.Linq;
using System.Net.Sockets;

using Ping = System.Net.NetworkInformation.Ping;
using System.Runtime.CompilerServices;

namespace TorlaNex.Networking.Client.Networking
{
	public class AsyncClient : INetworkClient
	{
		#region Variables
		protected string hostName;
		protected int port;

		/// <summary>
		/// The time of the last ping request
		/// </summary>
		protected DateTime lastPingRequest;
		/// <summary>
		/// The time of the last server time request
		/// </summary>
		protected DateTime lastServerTimeRequest;
		/// <summary>
		/// The offset between the local time and the server time
		/// </summary>
		protected TimeSpan localTimeOffset = new TimeSpan();

		/// <summary>
		/// Incoming message queue
		/// </summary>
		protected ThreadSafeQueue<ByteArr> incomingMessageQueue = new ThreadSafeQueue<ByteArr>();


		/// <summary>
		/// Connection status of the client
		/// </summary>
		protected ConnectionState mState = ConnectionState.Disconnected;

		/// <summary>
		/// Connection status of the client
		/// </summary>
		protected ConnectionState mPreviousState = ConnectionState.Disconnected;

        /// <summary>
        /// The message encryption to use
        /// </summary>
        public Crypto encryptor;

        /// <summary>
        /// The reason the Client Disconnected
        /// </summary>
        private byte DiconnectReason;
		#endregion

		#region Properties
		public bool debugInformation { get; set; }
		/// <summary>
		/// Gets the connection status of the client.
		/// </summary>
		public bool isConnected
		{
			get { return mState == ConnectionState.Connected; }
		}
		/// <summary>
		/// The number of sent bytes
		/// </summary>
		public ulong sentBytes { get; set; }
		/// <summary>
		/// The number of recieved bytes
		/// </summary>
		public ulong recievedBytes { get; set; }
		/// <summary>
		/// The number of sent messages
		/// </summary>
		public ulong sentMessages { get; set; }
		/// <summary>
		/// The number of recieved messages
		/// </summary>
		public ulong recievedMessages { get; set; }
		/// <summary>
		/// When true, incoming messages are recieved at any time of the app
		/// </summary>
		public bool messageCallbackInstantly { get; set; }
		/// <summary>
		/// last recorded ping
		/// </summary>
		public int ping { get; set; }
		/// <summary>
		/// Server time with offset
		/// </summary>
		public DateTime serverTime { get { return DateTime.UtcNow + localTimeOffset; } }
        /// <summary>
        /// Gets and Sets the Session Id of the current connection.
        /// </summary>
        public Guid session { get; set; }
        #endregion

        #region Events
        public Action OnConnected { get; set; }
		public Action<byte> OnDisconnected { get; set; }
		public Action<string> OnDebugMessage { get; set; }
		public Action<ByteArr> OnMessage { get; set; }
		public Action<Exception> OnError { get; set; }
		/// <summary>
		/// Returns the current Ip and Protocol version supported
		/// </summary>
		public Func<IPv6SupportType> GetSupportedAddressFamily { get; set; }
		#endregion

		public AsyncClient() 
		{ 
			session = Guid.Empty; 
			ResetEvents(); 
		}

		#region Networking
		/// <summary>
		/// Connects to the specified host and port. 
		/// </summary>
		/// <param name="host">The address to connect</param>
		/// <param name="port">The port to connect to</param>
		public virtual void Connect(string host, int port)
		{
			try
			{
				hostName = host;
				this.port = port;

				// Setting both states keeps Update from raising Connecting a second time.
				mState = mPreviousState = ConnectionState.Connecting;
				RaiseStateChanged(mState);
				Start();
			}
			catch(Exception e)
			{
				OnError(e);
				// mPreviousState stays Connecting, so the next Update raises Disconnected.
				mState = ConnectionState.Disconnected;
			}
		}

		/// <summary>
		/// Starts the socket and attempts a connection.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public virtual void Start(){ }

		/// <summary>
		/// Updates the AsyncClient, Never call from a seperate thread than the maine Unity thread.
		/// This will read all queued NetworkMessages, Call this each Update() loop.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public virtual void Update()
		{
			while (incomingMessageQueue.Count > 0)
			{
				ByteArr message = incomingMessageQueue.DequeueSafe();
				// A throwing handler is reported through OnError, and the remaining messages are
				// still delivered.
				try { OnMessage(message); }
				catch(Exception e) { RaiseError(e); }
			}

			// A change is raised only when the state differs from the one last raised, so states
			// passed through between two calls are lost. Connected then Disconnected before one
			// Update raises only Disconnected.
			if (mState != mPreviousState) 
			{
				mPreviousState = mState;
				RaiseStateChanged(mState);
			}
		}

        public void ResetEvents()
        {
            // Handlers default to no-ops so every invocation can skip a null check. This runs from
            // the constructor and from Stop.
            OnConnected = () => {};
            OnDisconnected = (e) => {};
            OnDebugMessage = (e) => {};
            OnMessage = (e) => {};
            OnError = (e) => {};
        }

		/// <summary>
		/// Stops this instance.
		/// </summary>
		public virtual void Stop()
		{
            // Update runs before ResetEvents so the Disconnected event and queued messages still
            // reach the current handlers.
            Disconnect(254);
            Update();
			ResetEvents();
		}

		/// <summary>
		/// Disconnect from the server.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public virtual void Disconnect(byte reason)
		{
            // The reason is only stored here. OnDisconnected receives it when Update raises the
            // state change.
            DiconnectReason = reason;
			if (mState != ConnectionState.Disconnected) 
				mState = ConnectionState.Disconnected;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected virtual void OnEndConnect(IAsyncResult result){ }
		
		/// <summary>
		/// Sends the specified message.
		/// </summary>
		/// <param name="msg">Message.</param>
		/// <param name="protocol"> TCP or UDP transaction </param>
		public virtual void SendData(ByteArr msg, MessageProtocol protocol) { }
		protected virtual void OnEndWrite(IAsyncResult result) { }
		protected virtual void OnEndRecieve(IAsyncResult result) { }

		#endregion

		/// <summary>
		/// Raises the state changed to the server and client
		/// </summary>
		/// <param name="state">State.</param>
		protected virtual void RaiseStateChanged(ConnectionState state)
		{
			OnDebugMessage("StateChanged: " + state);
			switch (state)
			{
				case ConnectionState.Connected: OnConnected(); break;
				case ConnectionState.Disconnected: OnDisconnected(DiconnectReason); break;
			}
		}

		/// <summary>
		/// Raises an exception, useful for debugging.
		/// </summary>
		/// <param name="e">The Exception</param>
		protected virtual void RaiseError(Exception e) { OnError(e);}

		/// <summary>
		/// Hands on a recieved message: to OnMessage at once when messageCallbackInstantly is set, else to the queue that Update() reads.
		/// </summary>
		protected void HandleIncomingMessage(ByteArr message)
		{
			recievedMessages++;
			recievedBytes += (ulong)message.Length;
			if (messageCallbackInstantly)
			{
				// In instant mode the handler runs on the network thread that received the
				// message.
				try { OnMessage(message); }
				catch (Exception e) { RaiseError(e); }
			}
			else
				lock (incomingMessageQueue) { incomingMessageQueue.Enqueue(message); }
		}

		/// <summary>
		/// Data is encrypted in place. Nothing happens without an encryptor or for null or empty
		/// data.
		/// </summary>
		protected void Encrypt(ByteArr data)
		{
			if(encryptor != null)
			{
				if (data != null && data.Length > 0)
				{
					encryptor.Encrypt(data);
				}
			}
		}

		protected void Decrypt(ByteArr data)
		{
			if (encryptor != null)
			{
				if (data != null && data.Length > 0)
				{
					encryptor.Decrypt(data);
				}
			}
		}
	}
}
