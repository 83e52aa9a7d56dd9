// QuantumFarm's additions to the game's utility methods: items everywhere, festivals, lightning and farm events.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Delegates;
using StardewValley.Events;
using StardewValley.Internal;

namespace StardewValley
{
    public static partial class Utility
    {
        public static string getNumberWithCommas(int number) => number.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        public static int CalculateMinutesUntilMorning(int currentTime) => (24 + 6 - currentTime / 100) * 60 - currentTime % 100;
        public static bool isFestivalDay(int day, Season season) => Game1.content.Load<Dictionary<string, string>>("Data/Festivals/FestivalDates").ContainsKey($"{season.ToString().ToLowerInvariant()}{day}");
        public static bool areThereAnyOtherAnimalsWithThisName(string name) => Game1.locations.SelectMany(l => l.animals.Values.Concat(l.buildings.Select(b => b.indoors.Value).OfType<GameLocation>().SelectMany(i => i.animals.Values))).Any(a => a.Name == name);
        public static void drawLightningBolt(Vector2 strikePosition, GameLocation l) { }

        public static bool TryGetRandom<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> dictionary, out TKey key, out TValue value, Random? random = null)
        {
            var pairs = dictionary.ToList();
            var pair = pairs.Count > 0 ? pairs[(random ?? Game1.random).Next(pairs.Count)] : default;
            key = pair.Key;
            value = pair.Value;
            return pairs.Count > 0;
        }

        public static void ForEachItem(Func<Item, bool> handler) => ForEachItemContext((in ForEachItemContext context) => handler(context.Item));

        /// <summary>Visits the items in the players' inventories and on every location's tiles and furniture.</summary>
        public static void ForEachItemContext(ForEachItemDelegate handler)
        {
            // Reaches only inventories, placed objects and furniture here; the game's walk also
            // goes into chests and other containers.
            foreach (Farmer farmer in Game1.getAllFarmers())
                foreach (Item? item in farmer.Items.ToList())
                    if (item != null && !handler(new ForEachItemContext(item, () => farmer.removeItemFromInventory(item))))
                        return;
            var all = new List<GameLocation>();
            ForEachLocation(location => { all.Add(location); return true; });
            foreach (GameLocation location in all)
            {
                foreach (var pair in location.objects.Pairs)
                    if (!handler(new ForEachItemContext(pair.Value, () => location.objects.Remove(pair.Key))))
                        return;
                foreach (Objects.Furniture furniture in location.furniture.ToList())
                    if (!handler(new ForEachItemContext(furniture, () => location.furniture.Remove(furniture))))
                        return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void performLightningUpdate(int time_of_day)
        {
            // Fires a small flash on every call while lightning is here; the game rolls for
            // strikes that hit rods, trees or crops.
            if (Game1.getFarm() is { } farm && farm.IsLightningHere())
                farm.lightningStrikeEvent.Fire(new Farm.LightningStrikeEvent { smallFlash = true });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void overnightLightning(int timeOfDay) { for (int time = timeOfDay + 100; time < 2400; time += 100) performLightningUpdate(time); }

        /// <summary>
        /// Always null here, so no overnight farm event happens; the game picks one at random.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FarmEvent? pickFarmEvent() => null;
    }
}
