// Stand-in for the game's objects: placing one on a tile (two Mini-Obelisks at most), its owner, and using a Mini-Obelisk.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley
{
    public partial class Object
    {
        public readonly NetLong owner = new();

        public virtual bool isPassable() => false;

        /// <summary>Places a copy of this object on the tile holding pixel (x, y), if the tile is free; a location holds two Mini-Obelisks at most.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool placementAction(GameLocation location, int x, int y, Farmer? who = null)
        {
            Vector2 tile = new(x / 64, y / 64);
            if (this.QualifiedItemId == "(BC)238" && location.objects.Values.Count(o => o.QualifiedItemId == "(BC)238") >= 2)
            {
                Game1.showRedMessage("You can only place two Mini-Obelisks here.");
                return false;
            }
            if (location.objects.ContainsKey(tile))
                return false;
            location.objects.Add(tile, (Object)this.getOne());
            return true;
        }

        /// <summary>The player uses the object; a Mini-Obelisk (BC)238 answers through CheckForActionOnMiniObelisk.</summary>
        public virtual bool checkForAction(Farmer who, bool justCheckingForActivity = false)
            => this.QualifiedItemId == "(BC)238" && this.CheckForActionOnMiniObelisk(who, justCheckingForActivity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool CheckForActionOnMiniObelisk(Farmer who, bool justCheckingForActivity) => false;
    }
}
