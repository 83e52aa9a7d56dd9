// Stand-in for the game's other overnight farm events: a community-centre or Joja world change, the fairy and the witch.
namespace StardewValley.Events
{
    public partial class WorldChangeEvent(int which) : FarmEvent
    {
        public readonly int whichEvent = which;
    }

    public partial class FairyEvent : FarmEvent { }

    public partial class WitchEvent : FarmEvent { }
}
