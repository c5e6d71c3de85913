using UnityEngine;

namespace Zalritor.Core.Math
{
    /// <summary>Picks the team material for a tank and tells which materials may be recoloured.</summary>
    public static class TeamMaterialResolver
    {
        public const string ColorMePrefix = "ColorMe";

        /// <summary>The blue or red material for that team name (any case); null for any other team.</summary>
        public static Material Resolve(string teamName, Material blue, Material red)
        {
            if (string.Equals(teamName, "blue", System.StringComparison.OrdinalIgnoreCase)) return blue;
            if (string.Equals(teamName, "red", System.StringComparison.OrdinalIgnoreCase)) return red;
            return null;
        }

        /// <summary>False when the material is unassigned or points at a destroyed asset.</summary>
        public static bool CanRecolour(Material material)
        {
            return material != null;
        }

        /// <summary>"ColorMe…" materials take the player's colour, not the team material.</summary>
        public static bool IsColorMe(string materialName)
        {
            return materialName != null && materialName.StartsWith(ColorMePrefix, System.StringComparison.Ordinal);
        }
    }
}
