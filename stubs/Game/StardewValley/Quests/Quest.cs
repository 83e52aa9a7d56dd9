// Stand-in for the game's quests.
namespace StardewValley.Quests
{
    public partial class Quest { }
}
