/*
 * Runs a client that uses a TCP connection for framed, reliable messages and a UDP socket on the
 * next port up for unreliable ones, which carry a session id prefix. Start builds both sockets and
 * begins an async connect; OnEndConnect marks the state Connected, then begins the TCP read loop
 * and the UDP receive loop. When the base Update sees that state change, RaiseStateChanged starts
 * a thread that flushes queued TCP sends every 100 ms as one batch of length-prefixed frames.
 * Incoming TCP bytes are carried over between reads until whole frames are present, then decrypted
 * and handed to HandleIncomingMessage, as UDP payloads are after the session id is stripped.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using TorlaNex.Utilities;
using System.Runtime.CompilerServices;
using System.Threading;
using Ping = System.Net.NetworkInformation.Ping;
using System.Net;

namespace TorlaNex.Networking.Client.Networking
{
	/// <summary>
	/// Probes network support by pinging one fixed IPv6 and one fixed IPv4 address. Start calls it
	/// when no GetSupportedAddressFamily callback is set.
	/// </summary>
	public static class IPv6Detection
	{
		/// <summary>
		/// The addresses pinged to find whether IPv6 and IPv4 are supported
		/// </summary>
		public static string IPv6ProbeAddress = "2001:4860:4860::8888";
		public static string IPv4ProbeAddress = "8.8.8.8";

		public static IPv6SupportType GetCurrentIpVersion()
		{
			try
			{
				bool ipv4Support = false;
				bool ipv6Support = false;
				try
				{
					using (var p = new Ping())
					{
						// The timeout is 5 ms, so a slow reply counts as no support. Any exception
						// leaves the flag false.
						ipv6Support = p.Send(IPv6ProbeAddress, 5).Status == System.Net.NetworkInformation.IPStatus.Success;
					}
				}
				catch (Exception e) { }

				try
				{
					using (var p = new Ping())
					{
						ipv4Support = p.Send(IPv4ProbeAddress, 5).Status == System.Net.NetworkInformation.IPStatus.Success;
					}
				}
				catch (Exception e) { }

				// Combines the two probe results into one of the four enum values.
				if (ipv4Support && ipv6Support) return IPv6SupportType.IPv4and6;
				else if (!ipv4Support && ipv6Support) return IPv6SupportType.IPv6;
				else if (ipv4Support && !ipv6Support) return IPv6SupportType.IPv4;
				else return IPv6SupportType.None;
			}
			catch (Exception)
			{
				return IPv6SupportType.None;
			}
		}
	}

	public class DualStackClient : AsyncClient
	{
		#region Variables
		/// <summary>
		/// When true, UDP is ignored  
		/// </summary>
		public bool udpDisabled { get; set; }

		/// <summary>
		/// Both sockets are replaced on each Start; the read callback and the send thread compare
		/// their captured client against tcpClient to detect this.
		/// </summary>
		protected TcpClient tcpClient;
		protected UdpClient udpClient;
		/// <summary>
		/// Size in bytes of the socket send and receive buffers and of recieveBuffer.
		/// </summary>
		protected int bufferSize = 1024000;
		protected byte[] recieveBuffer;
		/// <summary>
		/// Holds received bytes not yet consumed: at most a partial frame between reads.
		/// </summary>
		protected ByteArr previousRecieveBuffer = new ByteArr();
		protected Thread sendQueueProcessorThread;
		/// <summary>
		/// SendData adds to it and the send thread drains it, both under a lock on the list itself.
		/// </summary>
		protected List<ByteArr> outgoingTcpMessageQueue;
		#endregion
		/// <summary>
		/// Set to the most recently constructed instance; it is only compared against this in debug
		/// output.
		/// </summary>
		static DualStackClient Current;
		public DualStackClient() 
		{
			Current = this; 
			outgoingTcpMessageQueue = new List<ByteArr>(); 
		}

		#region Overrides

		/// <summary>
		/// Starts the socket and attempts a connection.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public override void Start()
		{
			try
			{
				var ipAddressType = IPv6SupportType.None;
				if(GetSupportedAddressFamily == null)
					ipAddressType = IPv6Detection.GetCurrentIpVersion();
				else
					ipAddressType = GetSupportedAddressFamily();

				// hot fix ignore ipV6 for now^2 
				ipAddressType = IPv6SupportType.IPv4;

				// None and IPv4 give IPv4 sockets; IPv6 and IPv4and6 give IPv6 sockets.
				switch (ipAddressType)
				{
					case IPv6SupportType.None:
					case IPv6SupportType.IPv4:
						tcpClient = new TcpClient(AddressFamily.InterNetwork);
						udpClient = new UdpClient(AddressFamily.InterNetwork);
						break;
					case IPv6SupportType.IPv6:
					case IPv6SupportType.IPv4and6:
						tcpClient = new TcpClient(AddressFamily.InterNetworkV6);
						udpClient = new UdpClient(AddressFamily.InterNetworkV6);
						break;
				}

				tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
				tcpClient.ReceiveBufferSize = bufferSize;
				tcpClient.SendBufferSize = bufferSize;
				tcpClient.SendTimeout = 5000;
				tcpClient.ReceiveTimeout = 5000;
				// NoDelay sends small frames at once instead of waiting to coalesce them.
				tcpClient.NoDelay = true;
				tcpClient.LingerState = new LingerOption(false, 1);

				recieveBuffer = new byte[bufferSize];
				// Drops any partial frame left from a previous connection.
				previousRecieveBuffer.SetLength(0);

				mState = ConnectionState.Connecting;
				OnDebugMessage("Beginning Connection to Server...");

				// The client is passed as state so OnEndConnect ends the connect on the socket it
				// began, even if tcpClient changes later.
				tcpClient.BeginConnect(hostName, port, OnEndConnect, tcpClient);

			}
			catch (Exception e)
			{
				OnError(e);
			}
		}

		/// <summary>
		/// Disconnect from the server.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public override void Disconnect(byte reason)
		{
			// Closing UDP ends its pending receive, and OnEndRecieveUdp swallows the resulting
			// ObjectDisposedException. The TCP socket is closed by the send thread once its loop
			// ends. base.Disconnect still stores the reason even though the state is already
			// Disconnected here.
			if (mState != ConnectionState.Disconnected)
			{
				OnDebugMessage("Disconnecting from Server...");
				mState = ConnectionState.Disconnected; 
				udpClient.Close();
			}
			base.Disconnect(reason);
		}

		protected override void RaiseStateChanged(ConnectionState state)
		{
			switch (state)
			{
				case ConnectionState.Connected:
					// A new send thread is started each time Connected is raised.
					sendQueueProcessorThread = new Thread(ProcessOutgoingMessageQueue);
					sendQueueProcessorThread.Start();
					break;
			}
			base.RaiseStateChanged(state);
		}

		/// <summary>
		/// Assigned to ProcessRecieve on Connection Success, sets ProcessRecieve as the request complete handler
		/// </summary>
		/// <param name="result">Async result no longer used</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected override void OnEndConnect(IAsyncResult result)
		{
			try
			{
				var client = (TcpClient)result.AsyncState;
				client.EndConnect(result);
				this.mState = ConnectionState.Connected;
				OnDebugMessage("Connected to Server...");
				// Starts the TCP read loop that OnEndRecieve re-arms after each read.
				client.GetStream().BeginRead(recieveBuffer, 0, recieveBuffer.Length, OnEndRecieve, client);
				// The UDP socket talks to the port after the TCP one.
				udpClient.Connect(hostName, port + 1);
				udpClient.BeginReceive(OnEndRecieveUdp, udpClient);
			}
			catch (Exception e)
			{
				RaiseError(e);
				// Any failure in the connect path disconnects with reason 253 and closes the
				// socket that attempted the connect.
				Disconnect(253);
				((TcpClient)result.AsyncState).Close();
			}
		}

		protected void OnEndRecieveUdp(IAsyncResult result)
		{
			UdpClient udpClient = result.AsyncState as UdpClient;
			byte[] buffer = null;
			try
			{
				IPEndPoint endpoint = null;
				buffer = udpClient.EndReceive(result, ref endpoint);
				// The next receive is started before this datagram is processed, so arrivals are
				// not missed while it is handled.
				udpClient.BeginReceive(OnEndRecieveUdp, udpClient); 
			}
			catch (ObjectDisposedException) { }
			catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted) { }
			catch(Exception e)
			{
				RaiseError(e);
			}
			finally
			{
				ByteArr message = ObjectPool<ByteArr>.Get(true);
				try
				{
					// The finally block runs even when EndReceive failed; buffer is then null and
					// nothing is delivered.
					if (buffer != null && buffer.Length > 0)
					{
						message.SetLength(buffer.Length);
						for (int i = 0; i < message.Length; i++)
							message[i] = buffer[i];

						// read sessionId
						int readPos = 0;
						// ToGUID advances readPos past the session id, and only the bytes after it
						// become the message. If the id takes 16 bytes, as SendData writes it, a
						// 40-byte datagram gives a 24-byte message.
						var sessionId = NetMessage.Converter.ToGUID(message, ref readPos);

						// Store the above in a seperate buffer 
						ByteArr secondaryBuffer = ObjectPool<ByteArr>.Get(true);
						secondaryBuffer.SetLength(message.Length - readPos);
						for (int i = 0; i < secondaryBuffer.Length; i++, readPos++)
							secondaryBuffer[i] = message[readPos];

						// Return the large buffer to the object pool
						ObjectPool<ByteArr>.Return(message);
						// clean up and replace references.
						message = secondaryBuffer;

						Decrypt(message);
						HandleIncomingMessage(message);
					}
				}
				catch (Exception e)
				{
					RaiseError(e);
				}
			}
		}

		/// <summary>
		/// Ownership of bytes passes here: it goes back to the pool when disconnected or once
		/// copied into a UDP datagram; otherwise it is queued and GetQueueBytes returns it after
		/// framing. Encryption happens in place before either path.
		/// </summary>
		public override void SendData(ByteArr bytes, MessageProtocol protocol)
		{
			if (mState == ConnectionState.Disconnected)
			{
				Debugger.OnDebug("Unable to send message because i'm Disconnected!");
				ObjectPool<ByteArr>.Return(bytes);
			}
			else
			{
				try
				{
					Encrypt(bytes);				
					if (protocol == MessageProtocol.Unreliable && !udpDisabled)
					{
						// With no session id yet, an unreliable message is not sent over either
						// channel.
						if (session == Guid.Empty)
							return;

						try
						{
							// Store the above in a seperate buffer 
							ByteArr secondaryBuffer = ObjectPool<ByteArr>.Get(true);
							{
								// Layout is session id then payload, so a 24-byte payload becomes
								// a 40-byte datagram and sentBytes grows by 24.
								secondaryBuffer.SetLength(16 + bytes.Length);
								int readPos = 0;
								NetMessage.Converter.Include(session, secondaryBuffer, ref readPos);
								for (int i = 0; i < bytes.Length; i++, readPos++)
									secondaryBuffer[readPos] = bytes[i];
							}

							udpClient.BeginSend(secondaryBuffer, secondaryBuffer.Length, OnEndSendUdp, udpClient);

							// Return the original buffer as it's inside the secondary
							ObjectPool<ByteArr>.Return(bytes);
							// clean up and replace references
							bytes = secondaryBuffer;

							sentMessages++;
							sentBytes += (ulong)bytes.Length - 16;
							return;
						}
						catch (Exception e)
						{
							// On a UDP failure control falls through to the TCP queue below.
							RaiseError(e);
							// if UDP fails we fallback to TCP
						}
					}

					sentMessages++;
					sentBytes += (ulong)bytes.Length;
					lock (outgoingTcpMessageQueue) { outgoingTcpMessageQueue.Add(bytes); }
				}
				catch (Exception e)
				{
					RaiseError(e);
					Disconnect(254);
				}
			}
		}

		/// <summary>
		/// TCP Send
		/// </summary>
		/// <param name="result"></param>
		protected override void OnEndWrite(IAsyncResult result)
		{
			TcpClient client = (TcpClient)result.AsyncState;
			try
			{
				client.GetStream().EndWrite(result);
			}
			catch (Exception e)
			{
				RaiseError(e);
				Disconnect(254);
			}
		}

		
		/// <summary>
		/// Handles incomming TCP Data
		/// </summary>
		/// <param name="result"></param>
		protected override void OnEndRecieve(IAsyncResult result)
		{
			TcpClient client = (TcpClient)result.AsyncState;
			// Ignores completions from a TcpClient that a later Start replaced.
			if (client != tcpClient) return;
			int bytesRead = 0;

			try
			{
				bytesRead = client.GetStream().EndRead(result);
				// A zero-byte read means the peer closed the stream.
				if (!(bytesRead > 0))
				{
					Disconnect(254);
					return;
				}

				int numExistingBytes = previousRecieveBuffer.Length;
				previousRecieveBuffer.SetLength(numExistingBytes + bytesRead);
				// Appends the new bytes after any partial frame kept from earlier reads.
				Buffer.BlockCopy(recieveBuffer, 0, previousRecieveBuffer, numExistingBytes, bytesRead);
				if(debugInformation)
				{
					string dump = "Recieved ";
					for(int i=0;i<previousRecieveBuffer.Length;i++)
						dump += " " + previousRecieveBuffer[i];
					OnDebugMessage(dump);
				}

				// Number of bytes consumed by complete messages
				numExistingBytes = 0;
				int readPos = 0;
				if (previousRecieveBuffer.Length >= 4)
				{
					int msgLength = NetMessage.Converter.ToInt32(previousRecieveBuffer, ref readPos);
					if(debugInformation) OnDebugMessage("Read Size "+msgLength);
					// Each frame is a 4-byte length then that many bytes, and the loop runs while
					// a whole frame is present. Example: 21 bytes holding a 10-byte frame, then a
					// prefix of 8 with 3 bytes: the first frame is delivered, readPos is 14 and
					// then 18 after the next prefix, 21 < 26 stops the loop, and numExistingBytes
					// stays 14 so the second prefix is kept.
					while (!(previousRecieveBuffer.Length < msgLength + readPos))
					{
						if (msgLength >= 0)
						{
							// Store the above in a seperate buffer 
							ByteArr secondaryBuffer = ObjectPool<ByteArr>.Get(true);
							secondaryBuffer.SetLength(msgLength);
							Buffer.BlockCopy(previousRecieveBuffer, readPos, secondaryBuffer, 0, msgLength);

							Decrypt(secondaryBuffer);
							HandleIncomingMessage(secondaryBuffer);

							readPos += msgLength;

							// Set your placeholder to the current location
							numExistingBytes = readPos;
							// Read any incomplete messages that remain
							if (previousRecieveBuffer.Length >= readPos + 4)
							{
								msgLength = NetMessage.Converter.ToInt32(previousRecieveBuffer, ref readPos);
							}
							else break;
						}
						else
						{ 
							// A negative length makes the whole buffer unusable, so it is dropped.
							previousRecieveBuffer.SetLength(0);
							numExistingBytes = 0;
							break;
						}
					}
				}

				// Shifts the unconsumed tail to the front and trims the length to it.
				for(int i=numExistingBytes, j = 0;i<previousRecieveBuffer.Length;i++, j++)
					previousRecieveBuffer[j] = previousRecieveBuffer[i];
				previousRecieveBuffer.SetLength(previousRecieveBuffer.Length - numExistingBytes);
			}
			catch (Exception e)
			{
				// No bytes read means EndRead itself failed, so the connection is ended; otherwise
				// the buffered data is discarded and reading continues.
				if (!(bytesRead > 0))
				{
					Disconnect(254); 
				}
				else
				{
					RaiseError(e);
					previousRecieveBuffer.SetLength(0);
				}
			}
			finally
			{
				try
				{
					if (bytesRead > 0)
					{
						// Re-arms the read only after data arrived and while still connected.
						if(mState == ConnectionState.Connected)
							client.GetStream().BeginRead(recieveBuffer, 0, recieveBuffer.Length, OnEndRecieve, client);
					}
				}
				catch (Exception e)
				{
					RaiseError(e);
					Disconnect(254);
				}
			}
		}
		#endregion

		#region Sending
		protected void OnEndSendUdp(IAsyncResult result)
		{
			UdpClient client = (UdpClient)result.AsyncState;

			try
			{
				client.EndSend(result);
			}
			catch (Exception e)
			{
				RaiseError(e);
				Disconnect(254);
			}
		}

		/// <summary>
		/// Sends the tcp queue in a 100ms loop based on state by the seperate thread created.
		/// </summary>
		protected void ProcessOutgoingMessageQueue()
		{
			TcpClient client = tcpClient;
			OnDebugMessage("Starting Send Thread");
			// Keeps running after a disconnect until the queue is empty, and stops at once if
			// Start replaced tcpClient.
			while (client == tcpClient && (mState == ConnectionState.Connected || outgoingTcpMessageQueue.Count > 0))
			{
				// The lock is held while the batch is built and the write begun, so SendData
				// blocks briefly during a flush.
				lock (outgoingTcpMessageQueue)
				{
					try
					{
						if (outgoingTcpMessageQueue.Count > 0)
						{
							if(D_Send) OnDebugMessage("Sending "+outgoingTcpMessageQueue.Count);
							var bytes = GetQueueBytes(outgoingTcpMessageQueue);
							if (tcpClient.Connected)
								tcpClient.GetStream().BeginWrite(bytes, 0, bytes.Length, OnEndWrite, tcpClient);
						}
					}
					catch (Exception e)
					{
						RaiseError(e);
					}
				}

				// The 100 ms pause lets messages accumulate into one batch per write.
				Thread.Sleep(100);
				if(D_Send) OnDebugMessage("" + mState + ":" + outgoingTcpMessageQueue.Count + (this == Current));
			}

			if (client != null)
			{
				try
				{
					if (client.Connected)
						client.Close();
				}
				catch {}
			}

			// The field is cleared only if no newer client has replaced it.
			if (tcpClient == client) tcpClient = null;

			OnDebugMessage("Disconnected from Server");
			OnDebugMessage("Ending Send Thread");
			sendQueueProcessorThread = null;
		}

		bool D_Send = false;
		public void DebugSendThread()
		{
			D_Send = true;
			OnDebugMessage("Send Thread " + mState + ":" + ((this == Current).ToString()) + ":" + sendQueueProcessorThread);
		}

		/// <summary>
		/// Builds one buffer of 4-byte length prefixes and payloads: messages of 10 and 3 bytes
		/// give 2*4 + 13 = 21 bytes. Each message is returned to the pool and the list is cleared,
		/// so the caller must hold the list lock.
		/// </summary>
		protected byte[] GetQueueBytes(List<ByteArr> messageCollection)
		{
			int size = messageCollection.Count * 4;
			for (int i = 0; i < messageCollection.Count; i++)
				size += messageCollection[i].Length;
			byte[] buff = new byte[size];

			int readPos = 0;
			for(int i=0; i < messageCollection.Count; i++)
			{
				NetMessage.Converter.Include(messageCollection[i].Length, buff, ref readPos);
				for (int j=0; j<messageCollection[i].Length; j++, readPos++)
					buff[readPos] = messageCollection[i][j];
				ObjectPool<ByteArr>.Return(messageCollection[i]);
			}
			messageCollection.Clear();
			return buff;
		}
		#endregion
	}
}
