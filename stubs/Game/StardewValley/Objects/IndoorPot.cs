// Stand-in for the game's garden pot: an object that holds its own hoed dirt.
namespace StardewValley.Objects
{
    public partial class IndoorPot : Object { }
}
