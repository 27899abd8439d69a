using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace HearthBelow;

static class ToggleExtensions
{
	internal static bool IsOn(this HearthBelowPlugin.Toggle toggle) => toggle == HearthBelowPlugin.Toggle.On;
	internal static bool IsOff(this HearthBelowPlugin.Toggle toggle) => toggle == HearthBelowPlugin.Toggle.Off;
	internal static bool IsOn(this ConfigEntry<HearthBelowPlugin.Toggle> entry) => entry.Value == HearthBelowPlugin.Toggle.On;
	internal static bool IsOff(this ConfigEntry<HearthBelowPlugin.Toggle> entry) => entry.Value == HearthBelowPlugin.Toggle.Off;

	internal static HearthBelowPlugin.Toggle ToToggle(this bool value) => value ? HearthBelowPlugin.Toggle.On : HearthBelowPlugin.Toggle.Off;
}

/// <summary>
///     HarmonyPatch that registers a "version check" RPC handler on each incoming connection and
///     immediately Invokes that handler.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public static class RegisterAndCheckVersion
{
	/// <summary>
	/// Registration comes before the invoke, so the handler is on this peer's connection before
	/// this side sends its version.
	/// </summary>
	private static void Prefix(ZNetPeer peer, ref ZNet __instance)
	{
		HearthBelowPlugin.HearthBelowLogger.LogDebug("Registering version RPC handler");
		peer.m_rpc.Register<ZPackage>("HearthBelow_VersionCheck", RpcHandlers.RPC_HearthBelow_Version);
		HearthBelowPlugin.HearthBelowLogger.LogInfo("Invoking version check");
		ZPackage package = new();
		// Builds that must accept each other have to send the same version string.
		package.Write(HearthBelowPlugin.ModVersion);
		peer.m_rpc.Invoke("HearthBelow_VersionCheck", package);
	}
}

/// <summary>
///     HarmonyPatch that extends ZNet.RPC_PeerInfo() to kick any peer that is still not validated and
///     hasn't sent a proper version check call.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
public static class VerifyClient
{
	private static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
	{
		// Clients, and peers already in ValidatedPeers, go on to the game's own handling. Only an
		// unvalidated peer on the server is refused.
		if (!__instance.IsServer() || RpcHandlers.ValidatedPeers.Contains(rpc)) return true;
		HearthBelowPlugin.HearthBelowLogger.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) never sent version or couldn't due to previous disconnect, disconnecting");
		// The error goes out first. Returning false then skips the game's RPC_PeerInfo, so the
		// peer is never admitted.
		rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
		return false;
	}
}

/// <summary>
///     HarmonyPatch used to override and set a custom connection error.
/// </summary>
[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public class ShowConnectionError
{
	private static void Postfix(FejdStartup __instance)
	{
		if (!__instance.m_connectionFailedPanel.activeSelf) return;
		// These are TextMeshPro auto-size bounds, so the longer text with the extra line can still
		// fit.
		__instance.m_connectionFailedError.fontSizeMax = 25f;
		__instance.m_connectionFailedError.fontSizeMin = 15f;
		// The mod's line is appended below the game's own message rather than replacing it.
		__instance.m_connectionFailedError.text += $"\n{HearthBelowPlugin.ConnectionError}";
	}
}

/// <summary>
///     HarmonyPatch used to remove disconnected client from ValidatedPeers list.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public static class RemoveDisconnectedPeerFromVerified
{
	private static void Prefix(ZNetPeer peer, ref ZNet __instance)
	{
		// Only the server keeps the validated list. Once removed, this rpc is refused at
		// RPC_PeerInfo until it passes the check again.
		if (!__instance.IsServer()) return;
		HearthBelowPlugin.HearthBelowLogger.LogInfo($"Peer ({peer.m_rpc.m_socket.GetHostName()}) disconnected, removing from validated list");
		RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
	}
}
