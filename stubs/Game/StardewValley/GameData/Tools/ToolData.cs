// Stand-in for the game's tool data (Data/Tools).
namespace StardewValley.GameData.Tools
{
    public partial class ToolData { }
}
