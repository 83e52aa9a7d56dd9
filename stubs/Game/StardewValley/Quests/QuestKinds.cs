// Stand-in for the game's quests: their id and the kinds the quest of the day is drawn from.
using Netcode;

namespace StardewValley.Quests
{
    public partial class Quest
    {
        public readonly NetString id = new();
    }

    public partial class ItemDeliveryQuest : Quest { }

    public partial class ResourceCollectionQuest : Quest { }

    public partial class SlayMonsterQuest : Quest { }

    public partial class SocializeQuest : Quest { }
}
