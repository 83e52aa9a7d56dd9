// Stand-in for the game's shipping screen: a click on the OK button of its summary page closes it.
namespace StardewValley.Menus
{
    public partial class ShippingMenu
    {
        public override void receiveLeftClick(int x, int y, bool playSound = true) { if (this.currentPage == -1 && this.okButton.containsPoint(x, y)) this.exitThisMenu(playSound); }
    }
}
