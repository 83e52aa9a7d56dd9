// Stand-in for a game namespace that QuantumFarm imports but whose types it doesn't call.
namespace StardewValley.Logging
{
    public partial interface IGameLogger { }
}
