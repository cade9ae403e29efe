// Stand-in for Jotunn's prefab, piece and zone managers: they register cloned prefabs, pieces and locations into the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        // The clone sits under the game's inactive prefab root, so it never wakes; the scene knows it by name.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name) || baseObject == null)
            {
                return null;
            }
            if (_prefabs.TryGetValue(name, out GameObject old) && old != null)
            {
                foreach (ZNetScene scene in Resources.FindObjectsOfTypeAll<ZNetScene>())
                {
                    scene.m_prefabs.Remove(old);
                }
                UnityEngine.Object.DestroyImmediate(old);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, ZNetScene.PrefabRoot, false);
            clone.name = name;
            _prefabs[name] = clone;
            RegisterToZNetScene();
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return found != null ? found : ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        // Adds the custom prefabs that a live scene does not know yet (scenes of later sessions included).
        public void RegisterToZNetScene()
        {
            foreach (ZNetScene scene in Resources.FindObjectsOfTypeAll<ZNetScene>())
            {
                foreach (GameObject prefab in _prefabs.Values.Where(p => p != null && !scene.m_prefabs.Contains(p)))
                {
                    scene.m_prefabs.RemoveAll(p => p != null && p.name == prefab.name);
                    scene.m_prefabs.Add(prefab);
                }
            }
        }
    }

    public class PieceManager
    {
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                return false;
            }
            _pieces.RemoveAll(p => p.PiecePrefab == null || p.PiecePrefab.name == customPiece.PiecePrefab.name);
            _pieces.Add(customPiece);
            RegisterInPieceTables();
            return true;
        }

        // Puts every custom piece into its piece table (by table or tool name, e.g. "Hammer") where it is missing.
        public void RegisterInPieceTables()
        {
            foreach (CustomPiece piece in _pieces.Where(p => p.PiecePrefab != null))
            {
                PieceTable table = FindTable(piece.PieceTable);
                if (table == null || table.m_pieces.Contains(piece.PiecePrefab))
                {
                    continue;
                }
                table.m_pieces.RemoveAll(p => p == null || p.name == piece.PiecePrefab.name);
                table.m_pieces.Add(piece.PiecePrefab);
            }
        }

        private static PieceTable FindTable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            PieceTable table = tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            return table != null ? table : Resources.FindObjectsOfTypeAll<PieceTable>()
                .FirstOrDefault(t => t.name == name || t.name == "_" + name + "PieceTable");
        }
    }

    public class ZoneManager
    {
        private readonly List<CustomLocation> _locations = new List<CustomLocation>();
        private bool _available;
        private GameObject _root;

        public static ZoneManager Instance { get; } = new ZoneManager();
        public static event Action OnVanillaLocationsAvailable;

        // An empty location root in an inactive folder of the game's prefab root, to be filled and registered.
        public GameObject CreateLocationContainer(string name)
        {
            if (_root == null)
            {
                _root = new GameObject("_CustomLocations");
                _root.transform.SetParent(ZNetScene.PrefabRoot, false);
            }
            var container = new GameObject(name);
            container.transform.SetParent(_root.transform, false);
            return container;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation == null || customLocation.Prefab == null || _locations.Any(l => l.Name == customLocation.Name && l.Prefab != null))
            {
                return false;
            }
            _locations.RemoveAll(l => l.Name == customLocation.Name);
            _locations.Add(customLocation);
            if (_available)
            {
                AddToZoneSystem();
            }
            return true;
        }

        // The start calls this once the game's own locations are set up, before it places any: the event first,
        // then every custom location goes into the game's location list.
        public static void RaiseVanillaLocationsAvailable()
        {
            Instance._available = true;
            OnVanillaLocationsAvailable?.Invoke();
            Instance.AddToZoneSystem();
        }

        private void AddToZoneSystem()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return;
            }
            foreach (CustomLocation location in _locations.Where(l => l.Prefab != null && !zones.m_locations.Any(z => z.m_prefabName == l.Name)))
            {
                zones.m_locations.Add(location.ZoneLocation);
            }
        }
    }
}
