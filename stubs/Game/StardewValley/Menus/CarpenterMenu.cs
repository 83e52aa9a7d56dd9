// Stand-in for the game's carpenter menu: the farm it acts on and what it is doing there (moving, upgrading).
namespace StardewValley.Menus
{
    public partial class CarpenterMenu : IClickableMenu
    {
        public enum CarpentryAction { None, Move, Upgrade, Demolish }

        public GameLocation TargetLocation;

        public CarpenterMenu(string builder, GameLocation? targetLocation = null)
        {
            this.TargetLocation = targetLocation ?? Game1.getFarm();
            this.LoadBlueprints(builder);
        }

        public CarpentryAction Action { get; set; }

        public override string ToString() => $"CarpenterMenu: {this.Action} on {this.TargetLocation.NameOrUniqueName}";
    }
}
