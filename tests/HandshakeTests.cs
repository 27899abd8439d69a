/*
 * Checks the version handshake between a server and a client ZNet. A peer that sends the matching
 * version is admitted and given a uid. One that sends no version or another version gets error 3
 * and keeps uid 0. The start menu's failure text names both versions. A client, unlike the server,
 * accepts PeerInfo from a side that sent no version.
 */
using System;
using TMPro;
using Xunit;

namespace HearthBelow.Tests;

public class HandshakeTests : GameTest
{
	private readonly ZNet _client;
	private readonly ZNet _server;

	public HandshakeTests()
	{
		// The client session starts first, so the server is the one ZNet.instance names.
		_client = World.Add("Client").AddComponent<ZNet>();
		_server = World.Add("Server").AddComponent<ZNet>();
		_server.m_isServer = true;
	}

	private static ZPackage Package(Action<ZPackage> write)
	{
		var package = new ZPackage();
		write(package);
		return package;
	}

	// A peer played by hand: it sends the given version (or none), then its info, and keeps the error it gets.
	private (ZNetPeer Peer, Func<int> Error) HandPlayedPeer(string version)
	{
		(ZRpc serverEnd, ZRpc peerEnd) = ZRpc.Connect("server", "peer");
		int error = 0;
		// Records the code of any Error RPC the server sends, so the caller can read it after the
		// exchange through the returned function.
		peerEnd.Register<int>("Error", (_, code) => error = code);
		var peer = new ZNetPeer(serverEnd);
		_server.OnNewConnection(peer);
		// A null version skips this call, modelling a peer without the plug-in.
		if (version != null) peerEnd.Invoke("HearthBelow_VersionCheck", Package(p => p.Write(version)));
		peerEnd.Invoke("PeerInfo", Package(p => p.Write(7L)));
		return (peer, () => error);
	}

	[Fact]
	public void SameVersionIsAdmittedOtherOrNoneRefusedAndTheClientScreenSaysWhy()
	{
		(ZRpc serverEnd, ZRpc clientEnd) = ZRpc.Connect("server", "client");
		var peer = new ZNetPeer(serverEnd);
		_server.OnNewConnection(peer);
		// The real client end answers the handshake itself, so the server gives the peer a nonzero
		// uid.
		_client.OnNewConnection(new ZNetPeer(clientEnd));
		Assert.NotEqual(0, peer.m_uid);
		_server.Disconnect(peer);
		// Disconnecting removes the server's end from the validated set.
		Assert.DoesNotContain(serverEnd, RpcHandlers.ValidatedPeers);

		var silent = HandPlayedPeer(null);
		Assert.Equal((0L, 3), (silent.Peer.m_uid, silent.Error()));
		var other = HandPlayedPeer("0.5.0");
		Assert.Equal((0L, 3), (other.Peer.m_uid, other.Error()));

		FejdStartup menu = World.Add("StartMenu").AddComponent<FejdStartup>();
		menu.m_connectionFailedPanel = World.Add("ConnectionFailed");
		menu.m_connectionFailedError = World.Add("Error").AddComponent<TextMeshProUGUI>();
		menu.ShowConnectError();
		// The message names the version of the most recently refused peer, 0.5.0.
		Assert.EndsWith("\nHearthBelow installed: 0.6.1, other side: 0.5.0", menu.m_connectionFailedError.text);
	}

	[Fact]
	public void OnlyTheServerRefusesAnUnvalidatedPeer()
	{
		(ZRpc clientEnd, ZRpc serverEnd) = ZRpc.Connect("server", "client");
		var peer = new ZNetPeer(clientEnd);
		_client.OnNewConnection(peer);
		// PeerInfo arrives with no version check before it, and the client still takes uid 9.
		serverEnd.Invoke("PeerInfo", Package(p => p.Write(9L)));
		Assert.Equal(9L, peer.m_uid);
	}
}
