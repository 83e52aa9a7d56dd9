// Stand-in for the game's character data model.
namespace StardewValley.GameData.Characters
{
    public partial class CharacterData { }
}
