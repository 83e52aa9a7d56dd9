// QuantumFarm's additions to the game's shared world state: farmhands, museum, weather per location context.
using Netcode;
using StardewValley.Quests;

namespace StardewValley.Network
{
    public partial class NetWorldState
    {
        public readonly NetLongDictionary<Farmer, NetRef<Farmer>> farmhandData = new();
        public readonly NetVector2Dictionary<string, NetString> MuseumPieces = new();

        public void SetQuestOfTheDay(Quest quest) => Game1.questOfTheDay = quest;
        public void UpdateFromGame1() { }
    }
}
