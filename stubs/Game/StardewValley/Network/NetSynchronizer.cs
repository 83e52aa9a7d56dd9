// Stand-in for the game's barrier synchroniser (end-of-day sync).
namespace StardewValley.Network
{
    public partial class NetSynchronizer
    {
        public virtual bool isBarrierReady(string name) => true;
        public bool hasInstance() => this.Instance;
        public bool hasSaved() => this.Saved;

        public bool Instance, Saved;
    }
}
