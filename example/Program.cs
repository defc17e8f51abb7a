// Uses the library as a game would: dotnet run --project example -- HOST PORT [KEY]
// Each line of standard input is sent, unreliably (UDP) when it starts with "udp ", else reliably (TCP).
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorlaNex.Networking;
using TorlaNex.Networking.Client.Networking;
using TorlaNex.Utilities;

var client = new DualStackClient { GetSupportedAddressFamily = () => IPv6SupportType.IPv4, session = Guid.NewGuid() };
if (args.Length > 2)
	client.encryptor = new Crypto(args[2]);
bool disconnected = false;
client.OnConnected = () => Console.WriteLine("connected");
client.OnDisconnected = reason => { Console.WriteLine($"disconnected ({reason})"); disconnected = true; };
client.OnError = e => Console.WriteLine($"error: {e.Message}");
client.OnMessage = message => Console.WriteLine($"message: {Encoding.UTF8.GetString(message, 0, message.Length)}");
client.Connect(args[0], int.Parse(args[1]));

var lines = new BlockingCollection<string>();
_ = Task.Run(() =>
{
	for (string line; (line = Console.ReadLine()) != null;)
		lines.Add(line);
	lines.CompleteAdding();
});

// The frame loop: Update() about every 50 ms; once the input is all sent, a second for the replies.
for (DateTime? end = null; end == null || DateTime.UtcNow < end; Thread.Sleep(50))
{
	client.Update();
	while (client.isConnected && lines.TryTake(out string line))
	{
		bool udp = line.StartsWith("udp ");
		byte[] bytes = Encoding.UTF8.GetBytes(udp ? line.Substring(4) : line);
		var message = new ByteArr();
		message.SetLength(bytes.Length);
		Buffer.BlockCopy(bytes, 0, message, 0, bytes.Length);
		client.SendData(message, udp ? MessageProtocol.Unreliable : MessageProtocol.Reliable);
	}
	if (end == null && (lines.IsCompleted || disconnected))
		end = DateTime.UtcNow.AddSeconds(1);
}
client.Stop();
