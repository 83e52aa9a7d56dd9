// Stand-in for the game's crops, planted in hoe dirt.
namespace StardewValley
{
    public partial class Crop { }
}
