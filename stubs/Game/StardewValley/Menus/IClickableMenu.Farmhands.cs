// Stand-in for the game's menus: the exit callback that menus run when they close.
namespace StardewValley.Menus
{
    public abstract partial class IClickableMenu
    {
        public delegate void onExit();
    }
}
