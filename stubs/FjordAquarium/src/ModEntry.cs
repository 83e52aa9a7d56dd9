// Stand-in for Fjord Aquarium (garnovex.FjordAquarium): the Aquarium building's eight fish tanks; each stocked tank yields output and asks for a fish at day start; its interior map (Maps/Aquarium); console commands stock a tank and show the tanks.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using Object = StardewValley.Object;

namespace FjordAquarium
{
    public class ModEntry : Mod
    {
        private readonly Api api = new();

        public override void Entry(IModHelper helper)
        {
            helper.Events.GameLoop.DayStarted += (_, _) => { if (Context.IsMainPlayer) this.api.StartDay(); };
            helper.Events.Content.AssetRequested += (_, e) =>
            {
                if (e.NameWithoutLocale.IsEquivalentTo("Maps/Aquarium"))
                    e.LoadFrom(() => CreateMap(), AssetLoadPriority.Exclusive);
            };
            helper.ConsoleCommands.Add("aquarium_stock", "aquarium_stock <tank> <fishId> <population> <capacity>: stocks a tank of the first Aquarium", (_, a) => this.api.Stock(int.Parse(a[0]), a[1], int.Parse(a[2]), int.Parse(a[3])));
            helper.ConsoleCommands.Add("aquarium_tanks", "aquarium_tanks: shows the tanks of every Aquarium", (_, _) => this.api.Show());
        }

        public override object GetApi() => this.api;

        /// <summary>The interior: a blank room whose top four rows are the back wall.</summary>
        private static xTile.Map CreateMap()
        {
            xTile.Map map = xTile.Map.CreateBlank("Aquarium", 14, 10);
            xTile.Layers.Layer wall = map.GetLayer("Buildings")!;
            for (int x = 0; x < 14; x++)
                for (int y = 0; y < 4; y++)
                    wall.Tiles[x, y] = new xTile.Tiles.StaticTile(wall, map.TileSheets[0], xTile.Tiles.BlendMode.Alpha, 0);
            return map;
        }
    }

    /// <summary>The API that mods reach through the mod registry; only the members the parts call.</summary>
    public class Api
    {
        private const string BuildingId = "garnovex.HomesteadFarmhands_Aquarium";
        private const string Prefix = "garnovex.HomesteadFarmhands/Aquarium/";
        private const string FishKey = Prefix + "Fish", CountKey = Prefix + "Count", CapacityKey = Prefix + "Capacity", TankKey = Prefix + "Tank", RequestKey = Prefix + "Request", RequestCountKey = Prefix + "RequestCount";
        private static readonly string[] PopulationKeys = { FishKey, CountKey, CapacityKey, RequestKey, RequestCountKey };

        public bool IsAquarium(Building building) => building.buildingType.Value == BuildingId;

        public void EnsureInterior(Building aquarium)
        {
            if (aquarium.indoors.Value != null)
                return;
            var interior = new GameLocation("Maps/Aquarium", "Aquarium" + aquarium.tileX.Value + "_" + aquarium.tileY.Value);
            interior.isStructure.Value = true;
            for (int index = 0; index < 8; index++)
            {
                var tank = new FishTankFurniture { TileLocation = new Vector2(2 + 3 * (index % 4), 2 + 3 * (index / 4)) };
                tank.modData[TankKey] = index.ToString();
                interior.furniture.Add(tank);
            }
            aquarium.indoors.Value = interior;
        }

        public void EnsureAllInteriors()
        {
            foreach (Building aquarium in Aquariums())
                this.EnsureInterior(aquarium);
        }

        public void MigrateOutdoorPonds()
        {
            foreach (Farm farm in Game1.locations.OfType<Farm>())
            {
                foreach (FishPond pond in farm.buildings.OfType<FishPond>().ToArray())
                {
                    var aquarium = new Building(BuildingId, new Vector2(pond.tileX.Value, pond.tileY.Value));
                    aquarium.tilesWide.Value = pond.tilesWide.Value;
                    aquarium.tilesHigh.Value = pond.tilesHigh.Value;
                    foreach ((string key, string value) in pond.modData.Pairs)
                        aquarium.modData[key] = value;
                    farm.buildings.Remove(pond);
                    farm.buildings.Add(aquarium);
                    this.EnsureInterior(aquarium);
                    if (string.IsNullOrEmpty(pond.fishType.Value))
                        continue;
                    // The pond's fish, its request (an item other than the fish raises capacity when filled) and its output move into the first tank.
                    Object first = this.GetTanks(aquarium)[0];
                    this.ConfigureFixtureTank(first, pond.fishType.Value, pond.currentOccupants.Value, pond.maxOccupants.Value);
                    Set(first, RequestKey, pond.neededItem.Value?.QualifiedItemId);
                    first.modData[RequestCountKey] = (pond.neededItem.Value != null ? pond.neededItemCount.Value : 0).ToString();
                    first.heldObject.Value = (pond.output.Value as Object)!;
                    first.readyForHarvest.Value = first.heldObject.Value != null;
                }
            }
        }

        public IReadOnlyList<Object> GetTanks(Building aquarium)
            => aquarium.GetIndoors()?.furniture.OfType<FishTankFurniture>().Where(tank => tank.modData.ContainsKey(TankKey))
                .OrderBy(tank => tank.TileLocation.Y).ThenBy(tank => tank.TileLocation.X).Cast<Object>().ToArray() ?? Array.Empty<Object>();

        public void ConfigureFixtureTank(Object tank, string fishId, int population, int lastUnlockedGate, bool goldenCracker = false)
        {
            tank.modData[FishKey] = fishId;
            tank.modData[CountKey] = population.ToString();
            tank.modData[CapacityKey] = Math.Max(population, lastUnlockedGate).ToString();
        }

        public IDictionary<string, int> ServiceOutputs(Farm farm, Chest harvest) => this.ServiceOutputs(farm, harvest, null);

        public IDictionary<string, int> ServiceOutputs(Farm farm, Chest harvest, IReadOnlyCollection<string>? qualifiedItemIds)
        {
            var result = new Dictionary<string, int> { ["Outputs"] = 0, ["HarvestBlocked"] = 0 };
            foreach (Object tank in farm.buildings.Where(this.IsAquarium).SelectMany(this.GetTanks))
            {
                if (tank.heldObject.Value is not { } output || (qualifiedItemIds != null && !qualifiedItemIds.Contains(output.QualifiedItemId)))
                    continue;
                Item? left = harvest != null ? harvest.addItem(output) : output;
                tank.heldObject.Value = left as Object;
                tank.readyForHarvest.Value = left != null;
                result[left == null ? "Outputs" : "HarvestBlocked"]++;
            }
            return result;
        }

        public IDictionary<string, int> ServiceRequests(Farm farm, Chest supply)
        {
            var result = new Dictionary<string, int> { ["Requests"] = 0, ["SupplyBlocked"] = 0 };
            foreach (Object tank in farm.buildings.Where(this.IsAquarium).SelectMany(this.GetTanks).Where(tank => Read(tank, RequestCountKey) > 0))
            {
                Item? fish = supply?.Items.FirstOrDefault(item => item?.QualifiedItemId == tank.modData[RequestKey]);
                if (fish == null)
                {
                    result["SupplyBlocked"]++;
                    continue;
                }
                fish.Stack--;
                if (fish.Stack <= 0)
                    supply!.Items.Remove(fish);
                string grows = tank.modData[RequestKey] == "(O)" + tank.modData.GetValueOrDefault(FishKey) ? CountKey : CapacityKey;
                tank.modData[grows] = (Read(tank, grows) + 1).ToString();
                tank.modData[RequestCountKey] = (Read(tank, RequestCountKey) - 1).ToString();
                result["Requests"]++;
            }
            return result;
        }

        public string? GetTankPopulationTransferError(Building sourceAquarium, int sourceTankIndex, Building targetAquarium, int targetTankIndex)
        {
            IReadOnlyList<Object> sources = this.GetTanks(sourceAquarium), targets = this.GetTanks(targetAquarium);
            if (sourceTankIndex < 0 || sourceTankIndex >= sources.Count || targetTankIndex < 0 || targetTankIndex >= targets.Count)
                return "That tank doesn't exist.";
            if (sources[sourceTankIndex] == targets[targetTankIndex])
                return "The fish population already occupies that tank.";
            return string.IsNullOrEmpty(sources[sourceTankIndex].modData.GetValueOrDefault(FishKey)) ? "The source tank is empty." : null;
        }

        public bool TransferTankPopulation(Building sourceAquarium, int sourceTankIndex, Building targetAquarium, int targetTankIndex)
        {
            if (this.GetTankPopulationTransferError(sourceAquarium, sourceTankIndex, targetAquarium, targetTankIndex) != null)
                return false;
            Object source = this.GetTanks(sourceAquarium)[sourceTankIndex], target = this.GetTanks(targetAquarium)[targetTankIndex];
            foreach (string key in PopulationKeys)
            {
                string? moving = source.modData.GetValueOrDefault(key), staying = target.modData.GetValueOrDefault(key);
                Set(target, key, moving);
                Set(source, key, staying);
            }
            return true;
        }

        /// <summary>At day start each stocked tank yields roe, and a tank below its capacity asks for one more of its fish.</summary>
        internal void StartDay()
        {
            this.EnsureAllInteriors();
            foreach (Object tank in Aquariums().SelectMany(this.GetTanks).Where(tank => Read(tank, CountKey) > 0))
            {
                tank.heldObject.Value ??= ItemRegistry.Create<Object>("(O)812", Read(tank, CountKey));
                tank.readyForHarvest.Value = true;
                if (Read(tank, CountKey) + Read(tank, RequestCountKey) < Read(tank, CapacityKey))
                {
                    tank.modData[RequestKey] = "(O)" + tank.modData[FishKey];
                    tank.modData[RequestCountKey] = (Read(tank, RequestCountKey) + 1).ToString();
                }
            }
        }

        internal void Stock(int tank, string fishId, int population, int capacity)
        {
            Building aquarium = Aquariums().First();
            this.EnsureInterior(aquarium);
            this.ConfigureFixtureTank(this.GetTanks(aquarium)[tank], fishId, population, capacity);
        }

        internal void Show()
        {
            foreach (Building aquarium in Aquariums())
                foreach ((Object tank, int index) in this.GetTanks(aquarium).Select((tank, index) => (tank, index)))
                    HostOutput.Print("Aquarium", $"tank {index}: {tank.modData.GetValueOrDefault(FishKey) ?? "empty"} {Read(tank, CountKey)}/{Read(tank, CapacityKey)}, output {tank.heldObject.Value?.QualifiedItemId ?? "none"}, request {Read(tank, RequestCountKey)} {tank.modData.GetValueOrDefault(RequestKey)}");
        }

        private static IEnumerable<Building> Aquariums() => Game1.locations.SelectMany(location => location.buildings).Where(building => building.buildingType.Value == BuildingId);

        private static int Read(Object tank, string key) => int.TryParse(tank.modData.GetValueOrDefault(key), out int value) ? value : 0;

        private static void Set(Object tank, string key, string? value)
        {
            if (value == null)
                tank.modData.Remove(key);
            else
                tank.modData[key] = value;
        }
    }
}
