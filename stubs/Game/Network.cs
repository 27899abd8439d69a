// Stand-in for the game's networking: the session (ZNet), its peers, remote calls over an in-memory pair of
// connection ends, the binary package format, and the connection-failed screen of the start menu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;

public class ZPackage
{
	private readonly MemoryStream _stream = new();
	private readonly BinaryWriter _writer;
	private readonly BinaryReader _reader;

	public ZPackage()
	{
		_writer = new BinaryWriter(_stream, Encoding.UTF8);
		_reader = new BinaryReader(_stream, Encoding.UTF8);
	}

	public ZPackage(byte[] data) : this()
	{
		_stream.Write(data);
		_stream.Position = 0;
	}

	public byte[] GetArray() => _stream.ToArray();

	public void Write(int data) => _writer.Write(data);
	public void Write(long data) => _writer.Write(data);
	public void Write(byte data) => _writer.Write(data);
	public void Write(float data) => _writer.Write(data);
	public void Write(string data) => _writer.Write(data);

	public void Write(Vector3 data)
	{
		_writer.Write(data.x);
		_writer.Write(data.y);
		_writer.Write(data.z);
	}

	public int ReadInt() => _reader.ReadInt32();
	public long ReadLong() => _reader.ReadInt64();
	public byte ReadByte() => _reader.ReadByte();
	public float ReadSingle() => _reader.ReadSingle();
	public string ReadString() => _reader.ReadString();
	public Vector3 ReadVector3() => new(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
}

public class ZSocket(string hostName)
{
	public string GetHostName() => hostName;
}

// One end of a connection. A call goes to the other end; a call to a name that end has not registered yet
// waits there until it is.
public class ZRpc
{
	private readonly Dictionary<string, Action<ZRpc, object[]>> _handlers = new();
	private readonly List<(string Method, object[] Parameters)> _waiting = new();
	private ZRpc _other;

	public ZRpc(ZSocket socket) => m_socket = socket;

	public ZSocket m_socket { get; }

	// Host-side: the two ends of one connection, each named by the host on the other side.
	public static (ZRpc, ZRpc) Connect(string firstHost, string secondHost)
	{
		var first = new ZRpc(new ZSocket(secondHost));
		var second = new ZRpc(new ZSocket(firstHost));
		first._other = second;
		second._other = first;
		return (first, second);
	}

	public void Register<T>(string name, Action<ZRpc, T> handler)
	{
		_handlers[name] = (rpc, parameters) => handler(rpc, (T)parameters[0]);
		foreach (var call in _waiting.FindAll(c => c.Method == name))
		{
			_waiting.Remove(call);
			_handlers[name](this, call.Parameters);
		}
	}

	public void Invoke(string method, params object[] parameters)
	{
		// Packages are sent as their bytes, so the receiver reads a fresh copy from the start.
		object[] sent = Array.ConvertAll(parameters, p => p is ZPackage package ? new ZPackage(package.GetArray()) : p);
		if (_other._handlers.TryGetValue(method, out var handler)) handler(_other, sent);
		else _other._waiting.Add((method, sent));
	}
}

public class ZNetPeer(ZRpc rpc)
{
	public readonly ZRpc m_rpc = rpc;

	// Set once the server has taken the peer's info.
	public long m_uid;
}

public class ZNet : MonoBehaviour
{
	public enum ConnectionStatus
	{
		None,
		Connecting,
		Connected,
		ErrorVersion,
	}

	private static ConnectionStatus m_connectionStatus;
	private readonly List<ZNetPeer> m_peers = new();

	// Host-side: whether this session plays the server.
	public bool m_isServer;

	public static ZNet instance { get; private set; }

	private void Awake() => instance = this;

	public bool IsServer() => m_isServer;
	public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnNewConnection(ZNetPeer peer)
	{
		m_peers.Add(peer);
		peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
		peer.m_rpc.Register<int>("Error", RPC_Error);
		if (m_isServer) return;
		var info = new ZPackage();
		info.Write(ZDOMan.GetSessionID());
		peer.m_rpc.Invoke("PeerInfo", info);
	}

	// Admits the peer.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
	{
		ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
		if (peer != null) peer.m_uid = pkg.ReadLong();
	}

	private void RPC_Error(ZRpc rpc, int error) => m_connectionStatus = (ConnectionStatus)error;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
}

public class FejdStartup : MonoBehaviour
{
	public GameObject m_connectionFailedPanel;
	public TMP_Text m_connectionFailedError;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ShowConnectError()
	{
		m_connectionFailedPanel.SetActive(true);
		m_connectionFailedError.text = ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.ErrorVersion
			? "Incompatible version"
			: ZNet.GetConnectionStatus().ToString();
	}
}
