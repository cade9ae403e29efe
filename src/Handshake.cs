/*
 * Gates every network connection on a version handshake and carries terrain data with it. When a
 * peer connects, Register hooks Receive to the RPC, and Send writes a package just before peer
 * info goes out. Receive marks the connection as verified only if the version matches and the
 * package is fully consumed, and Check then refuses peer info from any connection not in Verified.
 * Initialize and Dispose subscribe and unsubscribe Broadcast, which resends terrain to verified
 * peers whenever Generator raises TerrainChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using MelteRo;

namespace BeltaRa
{
    internal static class Handshake
    {
        private const string Rpc = "YAMM_Build";
        /// <summary>
        /// Connections whose latest handshake passed, keyed by their ZRpc object; entries are
        /// removed on new connection, disconnect and ZNet teardown.
        /// </summary>
        private static readonly HashSet<ZRpc> Verified = new HashSet<ZRpc>();

        internal static void Initialize()
        {
            Generator.TerrainChanged += Broadcast;
        }

        internal static void Dispose()
        {
            Generator.TerrainChanged -= Broadcast;
        }

        private static void Broadcast()
        {
            // Only the server pushes terrain; clients, and the case with no network, do nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
            {
                // Peers not yet verified are skipped here; they get terrain from the handshake
                // sent at connection time.
                if (peer.IsReady() && Verified.Contains(peer.m_rpc))
                {
                    SendPacket(peer.m_rpc, true);
                }
            }
        }

        /// <summary>
        /// Writes the version string, then terrain only when server is true; errors are logged
        /// rather than thrown, so the patched ZNet method still runs.
        /// </summary>
        private static void SendPacket(ZRpc rpc, bool server)
        {
            try
            {
                ZPackage package = new ZPackage();
                package.Write("1.0.0");
                if (server)
                {
                    Generator.WriteTerrain(package);
                }
                rpc.Invoke(Rpc, package);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Could not send Economy version handshake: {0}", ex.Message));
            }
        }

        private static void Receive(ZRpc rpc, ZPackage packet)
        {
            // Removed first, so a failed or mismatched re-handshake leaves the connection
            // unverified even if an earlier one passed.
            Verified.Remove(rpc);
            try
            {
                // Packages above 2 * 1024 * 1024 = 2,097,152 bytes are rejected before anything is
                // read.
                if (packet.Size() > 2 * 1024 * 1024)
                {
                    throw new InvalidDataException("Oversized version handshake");
                }
                string version = packet.ReadString();
                // Exact ordinal match, so "1.0" or "1.0.0 " counts as a mismatch.
                if (!string.Equals(version, "1.0.0", StringComparison.Ordinal))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "Economy version mismatch. Local={0}, remote={1}",
                        "1.0.0",
                        version.Length <= 64 ? version : "invalid version"
                    ));
                    return;
                }
                // Only clients read terrain, because the client side calls SendPacket with server
                // false and sends the version alone.
                if (!ZNet.instance.IsServer())
                {
                    Generator.ReadTerrain(packet);
                }
                // Leftover bytes fail the handshake, for example terrain sent to a peer that does
                // not read it.
                if (packet.GetPos() != packet.Size())
                {
                    throw new InvalidDataException("Unexpected version handshake data");
                }
                Verified.Add(rpc);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("Economy version handshake failed: {0}", ex.Message));
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class Register
        {
            [HarmonyPrefix]
            private static void Prefix(ZNetPeer peer)
            {
                Verified.Remove(peer.m_rpc);
                // Registered on every new connection so the handshake can arrive before peer info
                // is checked.
                peer.m_rpc.Register<ZPackage>(Rpc, Receive);
            }
        }

        [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
        private static class Send
        {
            [HarmonyPrefix]
            private static void Prefix(ZNet __instance, ZRpc rpc)
            {
                SendPacket(rpc, __instance.IsServer());
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class Check
        {
            /// <summary>
            /// Runs first among prefixes; returning false skips the original peer-info handler for
            /// unverified connections.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                if (Verified.Contains(rpc))
                {
                    return true;
                }
                Plugin.Log.LogWarning("Economy connection refused: missing or incompatible version handshake. Install matching Economy versions on both peers.");
                if (__instance.IsServer())
                {
                    // The server reports the refusal to the remote peer over the RPC.
                    rpc.Invoke("Error", 3);
                }
                else
                {
                    // A client records a version error on itself instead.
                    ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class Disconnect
        {
            [HarmonyPrefix]
            private static void Prefix(ZNetPeer peer)
            {
                Verified.Remove(peer.m_rpc);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class Reset
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                Verified.Clear();
            }
        }
    }
}
