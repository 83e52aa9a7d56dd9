// Stand-in for the end-of-day sync's state: whether a new-day barrier is running and whether it has saved.
namespace StardewValley.Network
{
    public partial class NetSynchronizer
    {
        public bool Instance, Saved;
    }
}
