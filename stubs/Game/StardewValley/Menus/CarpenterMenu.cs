// Stand-in for the game's building menu at the carpenter.
namespace StardewValley.Menus
{
    public partial class CarpenterMenu : IClickableMenu { }
}
