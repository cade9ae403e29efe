// Stand-in for Jotunn's piece and location configs and the custom piece and location entities built from them.
using SoftReferenceableAssets;
using UnityEngine;
using Jotunn.Configs;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
    }

    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public float MinDistanceFromSimilar { get; set; }
        public string Group { get; set; } = "";
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinAltitude { get; set; } = -1000f;
        public float ExteriorRadius { get; set; } = 10f;
        public bool ClearArea { get; set; }
        public bool RandomRotation { get; set; } = true;
        public bool IconPlaced { get; set; }
        public bool IconAlways { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        /// <summary>
        /// fixReference is ignored here. In Jotunn, passing true has the mock references on the
        /// prefab resolved to the game's real assets.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            if (Piece != null)
            {
                Piece.m_name = pieceConfig.Name ?? Piece.m_name;
                Piece.m_description = pieceConfig.Description ?? Piece.m_description;
                Piece.m_icon = pieceConfig.Icon ? pieceConfig.Icon : Piece.m_icon;
                // A category name that is not a member of the enum is dropped here, while Jotunn
                // creates a custom piece category of that name.
                if (System.Enum.TryParse(pieceConfig.Category, true, out Piece.PieceCategory category))
                {
                    Piece.m_category = category;
                }
            }
        }
    }

    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public string Name { get; }
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }

        // The location and its placement rules are taken from the config as it is now.
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            // fixReference is ignored here as well, whereas Jotunn uses it to resolve mock
            // references on the location prefab.
            Prefab = exteriorPrefab;
            Name = exteriorPrefab.name;
            Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
            Location.m_exteriorRadius = locationConfig.ExteriorRadius;
            Location.m_clearArea = locationConfig.ClearArea;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = Name,
                m_prefab = new SoftReference<GameObject>(exteriorPrefab),
                m_biome = locationConfig.Biome,
                m_quantity = locationConfig.Quantity,
                m_minDistance = locationConfig.MinDistance,
                m_maxDistance = locationConfig.MaxDistance,
                m_minDistanceFromSimilar = locationConfig.MinDistanceFromSimilar,
                m_group = locationConfig.Group,
                m_maxTerrainDelta = locationConfig.MaxTerrainDelta,
                m_minAltitude = locationConfig.MinAltitude,
                m_exteriorRadius = locationConfig.ExteriorRadius,
                m_clearArea = locationConfig.ClearArea,
                m_randomRotation = locationConfig.RandomRotation,
                m_iconPlaced = locationConfig.IconPlaced,
                m_iconAlways = locationConfig.IconAlways
            };
        }
    }
}
