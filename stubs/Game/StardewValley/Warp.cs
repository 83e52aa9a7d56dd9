// Stand-in for the game's map warps and warp requests.
using Netcode;

namespace StardewValley
{
    public partial class Warp
    {
        public readonly NetBool npcOnly = new();
        public readonly NetBool flipFarmer = new();

        public Warp(int x, int y, string targetName, int targetX, int targetY, bool flipFarmer, bool npcOnly = false)
        {
            this.X = x;
            this.Y = y;
            this.TargetName = targetName;
            this.TargetX = targetX;
            this.TargetY = targetY;
            this.flipFarmer.Value = flipFarmer;
            this.npcOnly.Value = npcOnly;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public string TargetName { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    public partial class LocationRequest
    {
        public LocationRequest(string name, bool isStructure, GameLocation location)
        {
            this.Name = name;
            this.IsStructure = isStructure;
            this.Location = location;
        }

        public string Name { get; }
        public bool IsStructure { get; }
        public GameLocation Location { get; set; }
    }
}
