// Host commands for HomesteadFarmhands' jobs: Robin's menu for any farm, a shop's stock, a farm's hay.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.GameData.Shops;
using StardewValley.Menus;
using StardewValley.Objects;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddH7Commands()
        {
            this.Add("carpenterat", "carpenterat <location>: opens Robin's carpenter menu for a farm (as answering Robin's 'where?' question)", a => OpenCarpenterAt(Game1.getLocationFromName(a[0]) ?? throw new ArgumentException($"no location {a[0]}")));
            this.Add("shop", "shop <id>: shows a shop's stock from Data/Shops", a => HostOutput.Print("Shop", $"{a[0]}: {string.Join(", ", Game1.content.Load<Dictionary<string, ShopData>>("Data/Shops")[a[0]].Items.Select(i => ItemRegistry.Create(i.ItemId!).DisplayName))}"));
            this.Add("action", "action <x> <y>: presses the action button (MouseRight) on a tile of the player's location", a => { InputHelper.CursorPixels = default; InputHelper.CursorTile = new Vector2(int.Parse(a[0]), int.Parse(a[1])); Press(SButton.MouseRight); });
            this.Add("deposit", "deposit <itemId>: clicks an item of the player's inventory in the open chest menu", a => Deposit(a[0]));
            this.Add("closemenu", "closemenu: closes the open menu", _ => { IClickableMenu? menu = Game1.activeClickableMenu; menu?.exitThisMenu(); menu?.exitFunction?.Invoke(); });
            this.Add("dialogue", "dialogue: closes the open dialogue box, running what waits for it", _ => { Game1.afterFadeFunction? after = Game1.afterDialogues; Game1.afterDialogues = null; after?.Invoke(); });
            this.Add("hay", "hay <location>: shows a farm's hay and its silos' capacity", a => HostOutput.Print("Hay", $"{a[0]}: {(Game1.getLocationFromName(a[0]) as Farm)!.piecesOfHay.Value}/{(Game1.getLocationFromName(a[0]) as Farm)!.GetHayCapacity()}"));
        }

        /// <summary>A click on an inventory item in a chest menu: a greyed-out item can't be picked; else the menu's behaviour moves it.</summary>
        private static void Deposit(string itemId)
        {
            if (Game1.activeClickableMenu is not ItemGrabMenu menu || menu.context is not Chest chest)
                throw new ArgumentException("no chest menu is open");
            Item item = Game1.player.Items.FirstOrDefault(i => i != null && (i.QualifiedItemId == itemId || i.ItemId == itemId)) ?? throw new ArgumentException($"the player has no {itemId}");
            if (menu.inventory.highlightMethod?.Invoke(item) == false || menu.behaviorFunction == null)
                HostOutput.Print("Menu", $"{item.DisplayName} is greyed out; it can't be put in.");
            else
                menu.behaviorFunction(item, Game1.player);
            HostOutput.Print("Chest", $"{chest.DisplayName}: {string.Join(", ", chest.Items.Where(i => i != null))}");
        }

        private static void OpenCarpenterAt(GameLocation location)
        {
            var menu = new CarpenterMenu("Robin", location);
            Game1.activeClickableMenu = menu;
            HostOutput.Print("Menu", $"Carpenter menu (Robin) for {location.NameOrUniqueName}: {string.Join(", ", menu.Blueprints.Select(b => b.Id))}");
        }
    }
}
