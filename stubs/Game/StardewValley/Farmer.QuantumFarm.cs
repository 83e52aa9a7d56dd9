// QuantumFarm's additions to the game's players: skills, professions, mail, team and the flags the homesteads read.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Characters;
using StardewValley.Quests;

namespace StardewValley
{
    public partial class Farmer
    {
        public const int miningSkill = 3, combatSkill = 4, luckSkill = 5;

        public readonly List<Point> newLevels = new();
        public readonly NetStringDictionary<Friendship, NetRef<Friendship>> friendshipData = new();
        public readonly NetStringDictionary<int, NetInt> craftingRecipes = new();
        public readonly NetStringHashSet mailForTomorrow = new();
        public readonly NetObjectList<Quest> questLog = new();
        public readonly NetInt farmingLevel = new(), fishingLevel = new(), foragingLevel = new(), miningLevel = new(), combatLevel = new(), luckLevel = new();
        public readonly NetInt caveChoice = new(), houseUpgradeLevel = new(), daysUntilHouseUpgrade = new(-1);
        public readonly NetString farmName = new(""), locationBeforeForcedEvent = new();
        public readonly NetBool isCustomized = new();
        public string whichPetType = Pet.type_cat;
        public string whichPetBreed = "0";
        public uint totalMoneyEarned;
        public bool slotCanHost;
        public float jitterStrength;
        public Horse? mount;

        /// <summary>
        /// The sprite, speed and isMale arguments are ignored here, unlike the game's constructor.
        /// </summary>
        public Farmer(FarmerSprite sprite, Vector2 position, int speed, string name, List<Item> initialTools, bool isMale)
        {
            this.Name = name;
            this.Position = position;
            foreach (Item tool in initialTools)
                this.Items.Add(tool);
        }

        public int LuckLevel => this.luckLevel.Value;
        public bool IsLocalPlayer => this == Game1.player;
        public bool IsDedicatedPlayer => false;
        public bool isUnclaimedFarmhand => !this.IsMainPlayer && !this.isCustomized.Value;
        public Tool? CurrentTool => this.CurrentItem as Tool;

        public static List<Item> initialTools() => new();
        public static string getSkillDisplayNameFromIndex(int index) => new[] { "Farming", "Fishing", "Foraging", "Mining", "Combat", "Luck" }[index];

        /// <summary>
        /// This is always null here, even for a married player, unlike the game.
        /// </summary>
        public Friendship? GetSpouseFriendship() => null;
        public void Halt() { }
        public void completelyStopAnimatingOrDoingAction() { }
        public void autoGenerateActiveDialogueEvent(string id, int daysDuration = 4) { }
        public void AddMissedMailAndRecipes() { }
        public bool hasCompletedCommunityCenter() => this.mailReceived.Contains("ccIsComplete");
        public int freeSpotsInInventory() => this.MaxItems - this.Items.CountItemStacks();
        public bool couldInventoryAcceptThisItem(Item item) => this.freeSpotsInInventory() > 0 || this.Items.Any(i => i != null && i.canStackWith(item));
        public int getFriendshipLevelForNPC(string name) => this.friendshipData.TryGetValue(name, out Friendship friendship) ? friendship.Points : 0;
        /// <summary>
        /// Any level other than 5 searches the level-10 range here, so farming level 3 checks ids 2
        /// to 5. The game returns -1 for levels other than 5 and 10.
        /// </summary>
        public int getProfessionForSkill(int skillType, int skillLevel) => Enumerable.Range(skillType * 6 + (skillLevel == 5 ? 0 : 2), skillLevel == 5 ? 2 : 4).FirstOrDefault(this.professions.Contains, -1);

        public void changeFriendship(int amount, NPC n)
        {
            if (!this.friendshipData.ContainsKey(n.Name))
                this.friendshipData[n.Name] = new Friendship();
            // Points are not clamped here, unlike the game, which keeps them within the heart cap.
            this.friendshipData[n.Name].Points += amount;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Point getMailboxPosition() => Game1.getFarm().GetMainFarmHouseEntry() + new Point(4, -1);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void warpFarmer(Warp w, int warp_collide_direction) => Game1.warpFarmer(Game1.getLocationRequest(w.TargetName), w.TargetX, w.TargetY, this.FacingDirection);

        public void warpFarmer(Warp w) => this.warpFarmer(w, -1);
    }

    public partial class FarmerSprite : AnimatedSprite
    {
        public FarmerSprite(string? textureName) { }
    }

    public partial class Friendship
    {
        public int Points { get; set; }
        public int GiftsToday { get; set; }
        public WorldDate? WeddingDate { get; set; }
        /// <summary>
        /// This is always false here, while the game's version checks the friendship's married
        /// status.
        /// </summary>
        public bool IsMarried() => false;
    }

    /// <summary>State shared by all players.</summary>
    public partial class FarmerTeam
    {
        public readonly NetDouble sharedDailyLuck = new();
        public readonly NetBool newLostAndFoundItems = new();
        public readonly NetObjectList<Item> returnedDonations = new();
        public readonly PlayerStatusList endOfNightStatus = new();
        public double AverageDailyLuck() => this.sharedDailyLuck.Value;
        public double AverageLuckLevel() => Game1.getOnlineFarmers().Average(f => f.LuckLevel);
    }

    public partial class PlayerStatusList
    {
        public readonly Dictionary<long, string> statuses = new();
        public void UpdateState(string newState) => this.statuses[Game1.player.UniqueMultiplayerID] = newState;
        public bool TryGetStatusText(long playerId, out string statusText) => this.statuses.TryGetValue(playerId, out statusText!);
    }
}
