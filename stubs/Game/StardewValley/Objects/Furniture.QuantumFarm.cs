// Stand-in for the game's furniture: its footprint from the source rectangle, placement at a tile, light state and the hooks QuantumFarm patches.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.Objects
{
    public partial class Furniture
    {
        public readonly NetRectangle sourceRect = new(new Rectangle(0, 0, 16, 16));
        public readonly NetBool isOn = new();
        public bool AllowLocalRemoval = true;

        public int getTilesWide() => Math.Max(1, this.sourceRect.Value.Width / 16);
        public int getTilesHigh() => Math.Max(1, this.sourceRect.Value.Height / 16);
        public void InitializeAtTile(Vector2 tile) => this.TileLocation = tile;
        public Rectangle GetBoundingBox() => new((int)this.TileLocation.X * 64, (int)this.TileLocation.Y * 64, this.getTilesWide() * 64, this.getTilesHigh() * 64);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool checkForAction(Farmer who, bool justCheckingForActivity = false) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool canBeRemoved(Farmer who) => this.AllowLocalRemoval;
    }
}
