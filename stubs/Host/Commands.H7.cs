// Host commands for HomesteadFarmhands' jobs: Robin's menu for any farm, a shop's stock, a farm's hay.
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.GameData.Shops;
using StardewValley.Menus;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddH7Commands()
        {
            this.Add("carpenterat", "carpenterat <location>: opens Robin's carpenter menu for a farm (as answering Robin's 'where?' question)", a => OpenCarpenterAt(Game1.getLocationFromName(a[0]) ?? throw new ArgumentException($"no location {a[0]}")));
            this.Add("shop", "shop <id>: shows a shop's stock from Data/Shops", a => HostOutput.Print("Shop", $"{a[0]}: {string.Join(", ", Game1.content.Load<Dictionary<string, ShopData>>("Data/Shops")[a[0]].Items.Select(i => ItemRegistry.Create(i.ItemId!).DisplayName))}"));
            this.Add("hay", "hay <location>: shows a farm's hay and its silos' capacity", a => HostOutput.Print("Hay", $"{a[0]}: {(Game1.getLocationFromName(a[0]) as Farm)!.piecesOfHay.Value}/{(Game1.getLocationFromName(a[0]) as Farm)!.GetHayCapacity()}"));
        }

        private static void OpenCarpenterAt(GameLocation location)
        {
            var menu = new CarpenterMenu("Robin", location);
            Game1.activeClickableMenu = menu;
            HostOutput.Print("Menu", $"Carpenter menu (Robin) for {location.NameOrUniqueName}: {string.Join(", ", menu.Blueprints.Select(b => b.Id))}");
        }
    }
}
