// QuantumFarm's additions to the game's shared world state: farmhands, museum, weather per location context.
using Netcode;
using StardewValley.Quests;

namespace StardewValley.Network
{
    public partial class NetWorldState
    {
        public readonly NetLongDictionary<Farmer, NetRef<Farmer>> farmhandData = new();
        public readonly NetVector2Dictionary<string, NetString> MuseumPieces = new();
        private readonly Dictionary<string, LocationWeather> weather = new();

        public LocationWeather GetWeatherForLocation(string locationContextId) => this.weather.TryGetValue(locationContextId, out LocationWeather? value) ? value : this.weather[locationContextId] = new LocationWeather();
        public void SetQuestOfTheDay(Quest quest) => Game1.questOfTheDay = quest;
        public void UpdateFromGame1() { }
    }

    public partial class LocationWeather
    {
        public string Weather { get; set; } = "Sun";
        public bool IsRaining { get; set; }
        public bool IsSnowing { get; set; }
        public bool IsLightning { get; set; }
        public bool IsDebrisWeather { get; set; }
        public bool IsGreenRain { get; set; }
    }
}
