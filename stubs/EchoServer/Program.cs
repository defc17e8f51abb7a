// A stand-in for the game server, which this library does not hold: dotnet run --project stubs/EchoServer -- PORT
// On 127.0.0.1 it echoes every byte that a TCP connection on PORT sends back on that connection,
// and each UDP datagram on PORT+1 back to its sender. It knows nothing of the protocol: frames come back as frames.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

int port = int.Parse(args[0]);
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1));
_ = Task.Run(async () =>
{
	while (true)
	{
		try
		{
			var datagram = await udp.ReceiveAsync();
			await udp.SendAsync(datagram.Buffer, datagram.Buffer.Length, datagram.RemoteEndPoint);
		}
		catch (SocketException) { }
	}
});

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Echo server on 127.0.0.1: TCP {port}, UDP {port + 1}");
while (true)
{
	var connection = await listener.AcceptTcpClientAsync();
	_ = Task.Run(async () =>
	{
		using (connection)
		{
			try { await connection.GetStream().CopyToAsync(connection.GetStream()); }
			catch (Exception) { }
		}
	});
}
