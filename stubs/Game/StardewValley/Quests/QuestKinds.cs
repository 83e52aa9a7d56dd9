// Stand-in for the game's quest kinds that the quest of the day is drawn from.
namespace StardewValley.Quests
{
    public partial class ItemDeliveryQuest : Quest { }

    public partial class ResourceCollectionQuest : Quest { }

    public partial class SlayMonsterQuest : Quest { }

    public partial class SocializeQuest : Quest { }
}
