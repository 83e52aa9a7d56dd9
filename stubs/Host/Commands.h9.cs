// Host commands for QuantumFarm's admin wand, repeating day, stables, rug and animal jobs: using the held tool, answering a question.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddH9Commands()
        {
            this.Add("usetool", "usetool <x> <y>: uses the held tool on a tile of the player's location", a => UseToolH9(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("hold", "hold <itemId>: holds an item from the player's inventory", a => Game1.player.CurrentToolIndex = Game1.player.Items.IndexOf(Game1.player.Items.First(i => i?.QualifiedItemId == a[0] || i?.ItemId == a[0])));
            this.Add("crops", "crops [location]: counts the crops of a location and those ready to harvest", a => ShowCropsH9(a.Length > 0 ? Game1.getLocationFromName(a[0])! : Game1.currentLocation));
            this.Add("carpentermode", "carpentermode <Move|Demolish>: chooses moving or demolishing in the open carpenter menu; then clicktile a building", a => CarpenterModeH9(Enum.Parse<CarpenterMenu.CarpentryAction>(a[0], true)));
        }

        private static void CarpenterModeH9(CarpenterMenu.CarpentryAction action)
        {
            if (Game1.activeClickableMenu is not CarpenterMenu menu)
            {
                HostOutput.Print("SMAPI", "No carpenter menu is open.");
                return;
            }
            menu.Action = action;
            menu.onFarm = true;
            HostOutput.Print("Menu", $"{action}: choose a building.");
        }

        private static void ShowCropsH9(GameLocation location)
        {
            var crops = location.terrainFeatures.Values.OfType<HoeDirt>().Select(d => d.crop).Where(c => c != null).ToList();
            HostOutput.Print("Crops", $"{location.NameOrUniqueName}: {crops.Count} crops, {crops.Count(c => c!.currentPhase.Value >= c.phaseDays.Count - 1)} ready{string.Concat(crops.GroupBy(c => c!.currentPhase.Value).OrderBy(g => g.Key).Select(g => $"; phase {g.Key}: {g.Count()}"))}");
        }

        private static void UseToolH9(int x, int y)
        {
            if (Game1.player.CurrentTool is not Hoe hoe)
            {
                HostOutput.Print("Player", $"holds no usable tool ({Game1.player.CurrentItem?.ToString() ?? "nothing"})");
                return;
            }
            HostOutput.Print("Player", $"uses the {hoe.Name} at {Game1.currentLocation.NameOrUniqueName} {x},{y}");
            hoe.DoFunction(Game1.currentLocation, x * 64 + 32, y * 64 + 32, 1, Game1.player);
        }
    }
}
