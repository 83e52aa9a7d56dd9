// Stand-in for the game's skills page in the game menu.
namespace StardewValley.Menus
{
    public partial class SkillsPage : IClickableMenu { }
}
