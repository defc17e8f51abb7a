/*
 * Drives a DualStackClient against a loopback TCP listener and UDP socket that each test instance
 * owns, with callbacks wired into fields that the tests poll. Connect accepts the client's TCP
 * connection and pumps Update until OnConnected has fired. On the wire, the tests expect reliable
 * messages as a four-byte BitConverter length followed by the payload, and datagrams as the
 * 16-byte session Guid followed by the payload. The tests cover split frames, session handling,
 * counters, disconnect reasons, reconnecting, Stop and encryption, and a separate class checks
 * IPv6 probing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TorlaNex.Networking;
using TorlaNex.Networking.Client.Networking;
using TorlaNex.Utilities;
using Xunit;

// A small server on loopback plays the game server: TCP on port P, UDP on P+1.
public class DualStackClientTests : IDisposable
{
	readonly TcpListener listener;
	readonly UdpClient udp;
	readonly int port;
	readonly DualStackClient client = new DualStackClient { GetSupportedAddressFamily = () => IPv6SupportType.IPv4 };
	readonly List<string> messages = new List<string>();
	bool connected;
	int reason = -1;
	Exception error;
	TcpClient server;
	NetworkStream stream;
	IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);

	public DualStackClientTests()
	{
		// Takes an ephemeral TCP port P and needs P+1 free for UDP; when that bind fails, it stops
		// the listener and tries a fresh port.
		while (true)
		{
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			try { udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1)); break; }
			catch (SocketException) { listener.Stop(); }
		}
		// A missing datagram then throws after 5 s instead of hanging the test.
		udp.Client.ReceiveTimeout = 5000;
		client.OnConnected = () => connected = true;
		client.OnDisconnected = r => reason = r;
		client.OnError = e => error = e;
		// Locked because messages also arrive in the SpinWait test, where the test thread never
		// calls Update.
		client.OnMessage = m => { lock (messages) messages.Add(Text(Bytes(m))); };
	}

	public void Dispose()
	{
		client.Stop();
		server?.Close();
		listener.Stop();
		udp.Close();
	}

	void Connect()
	{
		client.Connect("127.0.0.1", port);
		// The client connects first; the listener's backlog holds the connection until it is
		// accepted here.
		var accept = listener.AcceptTcpClientAsync();
		Assert.True(accept.Wait(5000));
		server = accept.Result;
		stream = server.GetStream();
		stream.ReadTimeout = 5000;
		Poll(() => connected);
	}

	void Poll(Func<bool> condition)
	{
		// Pumps Update every 10 ms for up to 5 s; the final assert fails the test if the condition
		// never held.
		for (var deadline = DateTime.UtcNow.AddSeconds(5); !condition() && DateTime.UtcNow < deadline; Thread.Sleep(10))
			client.Update();
		Assert.True(condition());
	}

	static ByteArr Arr(string text)
	{
		var arr = new ByteArr();
		arr.SetLength(Encoding.UTF8.GetByteCount(text));
		// Writes through the implicit byte[] conversion into the backing array, which SetLength
		// has already sized.
		Encoding.UTF8.GetBytes(text, 0, text.Length, arr, 0);
		return arr;
	}

	/// <summary>
	/// Trims to Length, because the backing array can be longer.
	/// </summary>
	static byte[] Bytes(ByteArr arr) => ((byte[])arr).Take(arr.Length).ToArray();
	static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);
	/// <summary>
	/// For example, "hello" becomes 05 00 00 00 and then five bytes on a little-endian host.
	/// </summary>
	static byte[] Frame(byte[] payload) => BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();
	static byte[] Frame(string text) => Frame(Encoding.UTF8.GetBytes(text));

	byte[] ReadFrame()
	{
		var header = new byte[4];
		stream.ReadExactly(header);
		var payload = new byte[BitConverter.ToInt32(header, 0)];
		stream.ReadExactly(payload);
		return payload;
	}

	[Fact]
	public void ConnectRaisesOnConnected()
	{
		Connect();
		Assert.True(client.isConnected);
	}

	[Fact]
	public void ReliableMessagesAreFramedBothWays()
	{
		Connect();
		foreach (var text in new[] { "first", "second", "third" })
			client.SendData(Arr(text), MessageProtocol.Reliable);
		Assert.Equal(new[] { "first", "second", "third" }, new[] { ReadFrame(), ReadFrame(), ReadFrame() }.Select(Text));

		string split = string.Concat(Enumerable.Repeat("split message ", 8));
		byte[] frames = Frame("hello").Concat(Frame(split)).ToArray();
		// Frame("hello") is 9 bytes and the 112-byte split text frames to 116, so 125 in all;
		// holding back 60 leaves the second frame incomplete, so exactly one message may appear.
		stream.Write(frames, 0, frames.Length - 60);
		Poll(() => messages.Count == 1);
		stream.Write(frames, frames.Length - 60, 60);
		Poll(() => messages.Count == 2);
		Assert.Equal(new[] { "hello", split }, messages);
	}

	/// <summary>
	/// Cases: 9 bytes are the "a" frame plus the whole next header; 8 are the "ab" frame plus half
	/// a header; 11 are the "abc" frame plus a whole zero-length frame, so the second write is
	/// empty; 4 are just an empty frame.
	/// </summary>
	[Theory]
	[InlineData(9, "a", "hello")]
	[InlineData(8, "ab", "hello")]
	[InlineData(11, "abc", "")]
	[InlineData(4, "", "hello")]
	public void ShortMessageBeforeTheNextHeaderLeavesTheStreamWhole(int firstWrite, string first, string second)
	{
		Connect();
		byte[] frames = Frame(first).Concat(Frame(second)).ToArray();
		stream.Write(frames, 0, firstWrite);
		Poll(() => messages.Count >= 1);
		stream.Write(frames, firstWrite, frames.Length - firstWrite);
		Poll(() => messages.Count >= 2);
		Assert.Equal(new[] { first, second }, messages, StringComparer.Ordinal);
	}

	[Fact]
	public void UnreliableMessagesTravelWithTheSession()
	{
		client.session = Guid.NewGuid();
		Connect();
		client.SendData(Arr("ping"), MessageProtocol.Unreliable);
		// A datagram carries no length header, only the session bytes before the payload.
		Assert.Equal(client.session.ToByteArray().Concat(Encoding.UTF8.GetBytes("ping")), udp.Receive(ref from));
		// 20 is the 16 session bytes plus four for "pong".
		udp.Send(client.session.ToByteArray().Concat(Encoding.UTF8.GetBytes("pong")).ToArray(), 20, from);
		Poll(() => messages.Count == 1);
		Assert.Equal("pong", messages[0]);

		var session = client.session;
		client.session = Guid.Empty;
		client.SendData(Arr("lost"), MessageProtocol.Unreliable);
		client.session = session;
		client.SendData(Arr("next"), MessageProtocol.Unreliable);
		Assert.Equal("next", Text(udp.Receive(ref from).Skip(16).ToArray()));

		// With UDP disabled, an Unreliable send arrives as an ordinary TCP frame.
		client.udpDisabled = true;
		client.SendData(Arr("tcp"), MessageProtocol.Unreliable);
		Assert.Equal("tcp", Text(ReadFrame()));

		client.Disconnect(1);
		// Binding to the client's UDP endpoint throws while a socket still holds it, so this
		// checks that Disconnect released it.
		new UdpClient(from).Close();
	}

	[Fact]
	public void CountersAndInstantCallbacksFollowTheMessages()
	{
		client.messageCallbackInstantly = true;
		client.session = Guid.NewGuid();
		Connect();
		client.SendData(Arr("one"), MessageProtocol.Reliable);
		client.SendData(Arr("three"), MessageProtocol.Unreliable);
		Assert.Equal("one", Text(ReadFrame()));
		udp.Receive(ref from);

		stream.Write(Frame("four"));
		// SpinWait, with no Update calls, shows that instant callbacks need no pumping.
		Assert.True(SpinWait.SpinUntil(() => messages.Count == 1, 5000));
		udp.Send(client.session.ToByteArray().Concat(Encoding.UTF8.GetBytes("fives")).ToArray(), 21, from);
		Assert.True(SpinWait.SpinUntil(() => messages.Count == 2, 5000));
		// Only payloads count: 3+5 = 8 bytes sent, and 4+5 = 9 received, with frame headers and
		// session bytes excluded.
		Assert.Equal((2UL, 8UL, 2UL, 9UL), (client.sentMessages, client.sentBytes, client.recievedMessages, client.recievedBytes));
	}

	[Fact]
	public void RefusedConnectionRaisesErrorAndDisconnects()
	{
		listener.Stop();
		client.Connect("127.0.0.1", port);
		Poll(() => reason == 253);
		Assert.NotNull(error);
	}

	[Fact]
	public void ServerCloseDisconnects()
	{
		Connect();
		server.Close();
		Poll(() => reason == 254);
	}

	[Fact]
	public void ReconnectingAtOnceClosesTheOldConnectionAndStartsClean()
	{
		Connect();
		var oldStream = stream;
		byte[] frames = Frame("whole").Concat(Frame("cut off")).ToArray();
		// The last two bytes of "cut off" are held back, so the client still has a partial frame
		// when it disconnects.
		stream.Write(frames, 0, frames.Length - 2);
		Poll(() => messages.Count == 1);
		client.Disconnect(1);
		// Cleared so the next Connect waits for a fresh OnConnected.
		connected = false;
		Connect();
		// A read of 0 bytes means the client closed the old connection.
		Assert.Equal(0, oldStream.Read(new byte[1], 0, 1));
		oldStream.Close();

		// Receiving "fresh" intact shows that no bytes of the partial frame carried over.
		stream.Write(Frame("fresh"));
		Poll(() => messages.Count == 2);
		Assert.Equal("fresh", messages[1]);
		client.SendData(Arr("sent"), MessageProtocol.Reliable);
		Assert.Equal("sent", Text(ReadFrame()));
	}

	[Fact]
	public void StopDisconnectsResetsEventsAndRefusesToSend()
	{
		Connect();
		var onDisconnected = client.OnDisconnected;
		client.Stop();
		Assert.Equal(254, reason);
		Assert.NotSame(onDisconnected, client.OnDisconnected);

		string debug = null;
		// OnDebug is static, so it is restored to a no-op in finally to keep other tests
		// unaffected.
		Debugger.OnDebug = text => debug = text;
		try { client.SendData(Arr("late"), MessageProtocol.Reliable); }
		finally { Debugger.OnDebug = text => {}; }
		Assert.NotNull(debug);
	}

	[Fact]
	public void EncryptedMessagesRoundTripAndOtherKeysAreRefused()
	{
		client.encryptor = new Crypto("secret");
		client.session = Guid.NewGuid();
		Connect();
		client.SendData(Arr("hidden words"), MessageProtocol.Reliable);
		byte[] frame = ReadFrame();
		Assert.DoesNotContain("hidden", Encoding.ASCII.GetString(frame));
		// Echoing the encrypted frame back must give the original text after decryption.
		stream.Write(Frame(frame));
		Poll(() => messages.Count == 1);

		client.SendData(Arr("hidden datagram"), MessageProtocol.Unreliable);
		byte[] datagram = udp.Receive(ref from);
		Assert.DoesNotContain("hidden", Encoding.ASCII.GetString(datagram));
		// The datagram is echoed whole, session bytes included.
		udp.Send(datagram, datagram.Length, from);
		Poll(() => messages.Count == 2);
		Assert.Equal(new[] { "hidden words", "hidden datagram" }, messages);

		var forged = Arr("forged");
		new Crypto("other").Encrypt(forged);
		stream.Write(Frame(Bytes(forged)));
		// A frame under another key raises OnError and adds no message.
		Poll(() => error != null);
		Assert.Equal(2, messages.Count);
	}
}

public class IPv6DetectionTests
{
	[Fact]
	public void ProbesDecideTheSupportedVersions()
	{
		// The probe addresses are static, so they are saved here and restored in finally.
		string ipv6 = IPv6Detection.IPv6ProbeAddress, ipv4 = IPv6Detection.IPv4ProbeAddress;
		try
		{
			IPv6Detection.IPv4ProbeAddress = "127.0.0.1";
			IPv6Detection.IPv6ProbeAddress = "::1";
			Assert.Equal(IPv6SupportType.IPv4and6, IPv6Detection.GetCurrentIpVersion());
			IPv6Detection.IPv6ProbeAddress = "";
			Assert.Equal(IPv6SupportType.IPv4, IPv6Detection.GetCurrentIpVersion());
		}
		finally
		{
			IPv6Detection.IPv6ProbeAddress = ipv6;
			IPv6Detection.IPv4ProbeAddress = ipv4;
		}
	}
}
