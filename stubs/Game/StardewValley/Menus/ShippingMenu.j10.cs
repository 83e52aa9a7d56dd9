// Stand-in for the game's shipping screen: while open it reports the player's end-of-night status, and a click on the OK button of its summary page closes it.
using Microsoft.Xna.Framework;

namespace StardewValley.Menus
{
    public partial class ShippingMenu
    {
        public override void update(GameTime time) => Game1.player.team.endOfNightStatus.UpdateState("shipment");
        public override void receiveLeftClick(int x, int y, bool playSound = true) { if (this.currentPage == -1 && this.okButton.containsPoint(x, y)) this.exitThisMenu(playSound); }
    }
}
