// Stand-in for the game's building data (Data/Buildings): the fields QuantumFarm copies and edits.
using Microsoft.Xna.Framework;

namespace StardewValley.GameData.Buildings
{
    public partial class BuildingData
    {
        public string? NameForGeneralType { get; set; }
        public Vector2 BuildMenuDrawOffset { get; set; }
        public bool DrawShadow { get; set; } = true;
    }
}
