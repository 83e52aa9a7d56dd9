// Stand-in for the game's tools: the watering can's water, the weapons' (W) ids (the scythes) and the fishing rod's tackle.
using Netcode;

namespace StardewValley
{
    public partial class Tool
    {
        public readonly NetInt upgradeLevel = new();
        public readonly NetObjectList<Object> attachments = new();

        public int UpgradeLevel { get => this.upgradeLevel.Value; set => this.upgradeLevel.Value = value; }
    }
}

namespace StardewValley.Tools
{
    public partial class WateringCan
    {
        /// <summary>
        /// Fixed at 40 here; the game raises it as the can is upgraded.
        /// </summary>
        public int waterCanMax = 40;
        public int WaterLeft { get; set; } = 40;
    }

    public partial class MeleeWeapon
    {
        public MeleeWeapon() { }

        public MeleeWeapon(string itemId) => this.ItemId = itemId;

        public override string TypeDefinitionId => "(W)";
    }

    public partial class FishingRod
    {
        public FishingRod() { }

        public FishingRod(int upgradeLevel)
        {
            this.UpgradeLevel = upgradeLevel;
            for (int i = 0; i < (upgradeLevel >= 3 ? 2 : upgradeLevel >= 2 ? 1 : 0); i++)
                this.attachments.Add(null!);
        }
    }
}
