// Stand-in for the game's net reference to a player.
using Netcode;

namespace StardewValley.Network
{
    public partial class NetFarmerRef
    {
        public readonly NetBool defined = new();
        private Farmer? value;

        public Farmer Value
        {
            get => this.value!;
            set { this.value = value; this.defined.Value = value != null; }
        }

        public void Set(NetFarmerRef other) => this.Value = other.value!;
    }
}
