// Stand-in for the game's data of two fish that stock the Aquarium tanks.
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterAquariumFish()
        {
            ExtendDictionaryAsset("Data/Objects", new Dictionary<string, ObjectData> { ["699"] = new() { Name = "Tiger Trout", Type = "Fish", Category = -4, Price = 150 }, ["700"] = new() { Name = "Bullhead", Type = "Fish", Category = -4, Price = 75 } });
        }
    }
}
