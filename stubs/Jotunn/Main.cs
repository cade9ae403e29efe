// Stand-in for Jotunn's plug-in root, its network compatibility attribute and the admin-only config sync.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    // The start adds this plug-in before the dependent ones, as the chain loader does. Each frame it hands the
    // custom prefabs and pieces to a newly made scene and object database, and drives the config sync.
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private ZNetScene _scene;
        private ObjectDB _objectDB;

        private void Update()
        {
            if (_scene != ZNetScene.instance)
            {
                _scene = ZNetScene.instance;
                PrefabManager.Instance.RegisterToZNetScene();
            }
            if (_objectDB != ObjectDB.instance)
            {
                _objectDB = ObjectDB.instance;
                PieceManager.Instance.RegisterInPieceTables();
            }
            SynchronizationManager.Instance.Update();
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// Each enum has only one member in this stub, while Jotunn's have several and it compares them
    /// with the server's in a handshake on connect that can reject a client.
    /// </summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>
    /// Empty in this stub, while Jotunn's class holds extension methods for GameObject.
    /// </summary>
    public static class GameObjectExtensions
    {
    }
}

namespace Jotunn.Managers
{
    // The server sends the values of every admin-only setting to each client once it is connected, and again
    // whenever one changes; clients take them over without writing them to their own file.
    public class SynchronizationManager
    {
        private const string RequestRpc = "Jotunn_RequestAdminConfig";
        private const string ValuesRpc = "Jotunn_AdminConfig";
        private ZRoutedRpc _registered;
        private ZNetPeer _requested;
        private bool _applying;
        private readonly HashSet<ConfigEntryBase> _hooked = new HashSet<ConfigEntryBase>();

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null)
            {
                return;
            }
            if (rpc != _registered)
            {
                rpc.Register<ZPackage>(RequestRpc, OnRequest);
                rpc.Register<ZPackage>(ValuesRpc, OnValues);
                _registered = rpc;
                _requested = null;
                AdminOnly();
            }
            if (!ZNet.instance.IsServer())
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null && server.IsReady() && server != _requested)
                {
                    _requested = server;
                    rpc.InvokeRoutedRPC(server.m_uid, RequestRpc, new ZPackage());
                }
            }
        }

        // The admin-only entries of all plug-ins; the server sends each change of one of them on to the clients.
        private List<ConfigEntryBase> AdminOnly()
        {
            List<ConfigEntryBase> entries = Resources.FindObjectsOfTypeAll<BaseUnityPlugin>().SelectMany(p => p.Config.Entries)
                .Where(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)).ToList();
            foreach (ConfigEntryBase entry in entries.Where(e => _hooked.Add(e)))
            {
                entry.SettingChanged += OnChanged;
            }
            return entries;
        }

        private static ZPackage Pack(IEnumerable<ConfigEntryBase> entries)
        {
            var pkg = new ZPackage();
            List<ConfigEntryBase> list = entries.ToList();
            pkg.Write(list.Count);
            foreach (ConfigEntryBase entry in list)
            {
                pkg.Write(System.IO.Path.GetFileName(entry.ConfigFile.ConfigFilePath));
                pkg.Write(entry.Section);
                pkg.Write(entry.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            return pkg;
        }

        private void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ValuesRpc, Pack(AdminOnly()));
            }
        }

        /// <summary>
        /// Only the server passes changes on here, while in Jotunn an admin playing as a client can
        /// also change an admin-only value and have it sent to the server.
        /// </summary>
        private void OnChanged(object sender, EventArgs args)
        {
            if (!_applying && ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ValuesRpc, Pack(new[] { (ConfigEntryBase)sender }));
            }
        }

        private void OnValues(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            List<ConfigEntryBase> entries = AdminOnly();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string file = pkg.ReadString(), section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key && System.IO.Path.GetFileName(e.ConfigFile.ConfigFilePath) == file);
                if (entry == null)
                {
                    continue;
                }
                bool save = entry.ConfigFile.SaveOnConfigSet;
                _applying = true;
                entry.ConfigFile.SaveOnConfigSet = false;
                try
                {
                    entry.SetSerializedValue(value);
                }
                finally
                {
                    entry.ConfigFile.SaveOnConfigSet = save;
                    _applying = false;
                }
            }
        }
    }
}
