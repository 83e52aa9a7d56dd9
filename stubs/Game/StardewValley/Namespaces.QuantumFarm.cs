// Stand-in for two game namespaces that QuantumFarm imports but whose types it doesn't call.
namespace StardewValley.Logging
{
    public partial interface IGameLogger { }
}

namespace StardewValley.BellsAndWhistles
{
    public partial class SpriteText { }
}
