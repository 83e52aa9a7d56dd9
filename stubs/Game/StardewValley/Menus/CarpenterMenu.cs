// Stand-in for the game's carpenter menu: the blueprints on offer and building placement.
namespace StardewValley.Menus
{
    public partial class CarpenterMenu : IClickableMenu { }
}
