/*
 * Handles the version message that a peer sends. A mismatch records an error line for the
 * connection-failed screen and logs a warning. A match on the server adds the sender to the
 * validated peers.
 */
using System.Collections.Generic;

namespace HearthBelow;

public static class RpcHandlers
{
	/// <summary>The server's peers that sent this build's version; VerifyClient refuses the rest.</summary>
	public static readonly List<ZRpc> ValidatedPeers = new();

	public static void RPC_HearthBelow_Version(ZRpc rpc, ZPackage pkg)
	{
		string version = pkg.ReadString();
		HearthBelowPlugin.HearthBelowLogger.LogInfo($"Version check, local: {HearthBelowPlugin.ModVersion}, remote: {version}");
		if (version != HearthBelowPlugin.ModVersion)
		{
			HearthBelowPlugin.ConnectionError = $"{HearthBelowPlugin.ModName} installed: {HearthBelowPlugin.ModVersion}, other side: {version}";
			HearthBelowPlugin.HearthBelowLogger.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) has an incompatible version ({version})");
			return;
		}

		// A match on the client adds nothing, because only the server keeps this list.
		if (!ZNet.instance.IsServer()) return;
		HearthBelowPlugin.HearthBelowLogger.LogInfo($"Adding peer ({rpc.m_socket.GetHostName()}) to validated list");
		ValidatedPeers.Add(rpc);
	}
}
