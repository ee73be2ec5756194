/*
 * Stand-in for the overlay's packet service. The real service captures and decodes the game's
 * traffic, which can't be had here. This one listens on a loopback UDP port and turns each
 * datagram of JSON such as {"region":"Morheim","remainingMs":{"morheim_1":600000}} into one
 * Updated event, raised from its receiving thread. A datagram it can't read is skipped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace bralevex_overlay_lite;

public sealed class BossPacketUpdateEventArgs : EventArgs
{
	public BossPacketUpdateEventArgs(BossRegion region, IReadOnlyDictionary<string, long> remainingMilliseconds)
	{
		Region = region;
		RemainingMilliseconds = remainingMilliseconds;
	}

	public BossRegion Region { get; }
	public IReadOnlyDictionary<string, long> RemainingMilliseconds { get; }
}

public sealed class BossPacketService : IDisposable
{
	public const int Port = 47815;
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true,
		Converters = { new JsonStringEnumConverter() }
	};
	private UdpClient? _udp;

	public event EventHandler<BossPacketUpdateEventArgs>? Updated;

	public void Start()
	{
		if (_udp != null) return;
		var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
		_udp = udp;
		new Thread(() => Receive(udp)) { IsBackground = true, Name = "BossPacketService" }.Start();
	}

	public void Dispose()
	{
		_udp?.Dispose();
		_udp = null;
	}

	private void Receive(UdpClient udp)
	{
		var from = new IPEndPoint(IPAddress.Any, 0);
		while (true)
		{
			byte[] datagram;
			try { datagram = udp.Receive(ref from); }
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { return; }

			Packet? packet;
			try { packet = JsonSerializer.Deserialize<Packet>(datagram, JsonOptions); }
			catch (JsonException) { continue; }
			if (packet?.Region == null || packet.RemainingMs == null) continue;

			Updated?.Invoke(this, new BossPacketUpdateEventArgs(packet.Region.Value, packet.RemainingMs));
		}
	}

	private sealed class Packet
	{
		public BossRegion? Region { get; set; }
		public Dictionary<string, long>? RemainingMs { get; set; }
	}
}
