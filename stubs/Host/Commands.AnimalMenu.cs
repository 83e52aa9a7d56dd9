// Host commands for QuantumFarm's animal menu and resident matrix: opening an animal's menu, clicking a menu, typing a name.
using StardewValley;
using StardewValley.Menus;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddAnimalMenuCommands()
        {
            this.Add("animalmenu", "animalmenu <name>: opens the animal menu of a farm animal (as clicking it)", a => Game1.activeClickableMenu = new AnimalQueryMenu(Game1.locations.SelectMany(l => l.animals.Values.Concat(l.buildings.Select(b => b.indoors.Value).OfType<AnimalHouse>().SelectMany(h => h.animals.Values))).First(x => x.displayName == string.Join(' ', a))));
            this.Add("movebutton", "movebutton: clicks the move-home button of the open animal menu", _ => { var menu = (AnimalQueryMenu)Game1.activeClickableMenu!; menu.receiveLeftClick(menu.moveHomeButton!.bounds.Center.X, menu.moveHomeButton.bounds.Center.Y); });
            this.Add("menuclick", "menuclick <x> <y>: left-clicks a screen point of the open menu", a => Game1.activeClickableMenu?.receiveLeftClick(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("locationdata", "locationdata <location> <key> <value>: sets a modData entry on a location", a => Game1.getLocationFromName(a[0])!.modData[a[1]] = a[2]);
            this.Add("type", "type <text>: types text into the selected text box", a => ((TextBox)Game1.keyboardDispatcher.Subscriber!).Text = string.Join(' ', a));
        }
    }
}
