// Stand-in for the game's object data of the natural debris that QuantumFarm's plots hold and clear (Data/Objects).
using StardewValley.GameData.Objects;

namespace StardewModdingAPI.Framework
{
    public static partial class BaseContent
    {
        private static void RegisterH8()
        {
            ExtendH034("Data/Objects", new Dictionary<string, ObjectData>
            {
                ["294"] = new() { Name = "Twig", Type = "Litter", Category = 0 },
                ["295"] = new() { Name = "Twig", Type = "Litter", Category = 0 },
                ["343"] = new() { Name = "Stone", Type = "Litter", Category = 0 },
                ["450"] = new() { Name = "Stone", Type = "Litter", Category = 0 },
                ["674"] = new() { Name = "Weeds", Type = "Litter", Category = 0 },
            });
        }
    }
}
