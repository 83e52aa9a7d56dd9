/*
 * Lets a Homestead owner move barn and coop animals, Aquarium fish populations and Slime Hutch
 * slimes between buildings on the same Homestead, and rename farm animals, through a placement
 * matrix menu. Each request is first checked on the local machine. The host then carries it out
 * directly, or a farmhand sends it as a mod message to the host, which checks it again against the
 * live world and replies with a result shown as a HUD message. It also draws a resident register
 * inside Homestead Aquariums and Slime Hutches and opens the matrix when the owner clicks it. A
 * Harmony prefix on AnimalQueryMenu reaches this instance through a static field set in
 * ApplyPatches, and the Aquarium paths work only after InitializeIntegrations has found the
 * Aquarium API.
 */
using Netcode;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using HarmonyLib;
using Microsoft.Xna.Framework.Input;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Delegates;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Tools;

namespace QuantumFarm;

/// <summary>
/// Holds no per-request state beyond the cached Aquarium API, so the same instance serves both the
/// host handling requests and a farmhand sending them.
/// </summary>
internal sealed class AnimalRelocationManager
{
    /// <summary>
    /// Message type for every move request. The host reads the request's Kind to choose between the
    /// farm animal path and the resident path.
    /// </summary>
    private const string RequestType = "AnimalRelocationRequest";
    private const string ResultType = "AnimalRelocationResult";
    private const string RenameRequestType = "AnimalRenameRequest";
    private const string RenameResultType = "AnimalRenameResult";
    /// <summary>
    /// Tank modData keys read from Aquarium tanks: the fish item id, the population count and a
    /// golden-cracker flag that is compared to "true" without regard to case.
    /// </summary>
    private const string AquariumFishKey = "garnovex.HomesteadFarmhands/Aquarium/Fish";
    private const string AquariumCountKey = "garnovex.HomesteadFarmhands/Aquarium/Count";
    private const string AquariumCrackerKey = "garnovex.HomesteadFarmhands/Aquarium/GoldenCracker";
    /// <summary>
    /// Shared id stamped on every register sprite part, so that getTemporarySpriteByID can tell
    /// whether this location already shows the register.
    /// </summary>
    private const int RegisterSpriteId = 74_627_491;
    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly HomesteadManager homesteads;
    /// <summary>
    /// Stays null until InitializeIntegrations finds the API. Every Aquarium path checks it for
    /// null and then leaves out or refuses Aquarium residents.
    /// </summary>
    private IFjordAquariumApi? aquariumApi;
    private IFjordAquariumApi? AquariumApi => aquariumApi;

    internal AnimalRelocationManager(
        IModHelper helper,
        IMonitor monitor,
        HomesteadManager homesteads)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.homesteads = homesteads;
    }

    /// <summary>
    /// The ??= keeps an API that was already found, so repeated calls query the mod registry only
    /// while the API is still missing, and they log the error again each time.
    /// </summary>
    internal void InitializeIntegrations()
    {
        aquariumApi ??= helper.ModRegistry.GetApi<IFjordAquariumApi>(
            "garnovex.FjordAquarium");
        if (aquariumApi is null)
            monitor.Log(
                "FjordAquarium's API is unavailable; Aquarium residents won't appear in the placement matrix.",
                LogLevel.Error);
    }

    /// <summary>
    /// Manager must be assigned before the patch is applied, because the static prefix has no other
    /// route to this instance. Only the (int, int, bool) overload of receiveLeftClick is patched.
    /// </summary>
    internal void ApplyPatches(Harmony harmony)
    {
        AnimalQueryMenuPatches.Manager = this;
        Patch(harmony, "receiveLeftClick", prefix: nameof(AnimalQueryMenuPatches.ReceiveLeftClickPrefix),
            arguments: [typeof(int), typeof(int), typeof(bool)]);
    }

    /// <summary>
    /// Resolves the AnimalQueryMenu method by name, or by name and argument types when an overload
    /// must be picked. A method that can't be found logs a warning and leaves placement unpatched
    /// instead of throwing. Prefix and transpiler name static methods on AnimalQueryMenuPatches.
    /// </summary>
    private static void Patch(
        Harmony harmony,
        string methodName,
        string? prefix = null,
        string? transpiler = null,
        Type[]? arguments = null)
    {
        var original = arguments is null
            ? AccessTools.Method(typeof(AnimalQueryMenu), methodName)
            : AccessTools.Method(typeof(AnimalQueryMenu), methodName, arguments);
        if (original is null)
        {
            ModEntry.Log($"Couldn't patch AnimalQueryMenu.{methodName}; homestead animal placement is unavailable.", LogLevel.Warn);
            return;
        }

        harmony.Patch(
            original,
            prefix: prefix is null
                ? null
                : new HarmonyMethod(typeof(AnimalQueryMenuPatches), prefix),
            transpiler: transpiler is null
                ? null
                : new HarmonyMethod(typeof(AnimalQueryMenuPatches), transpiler));
    }

    /// <summary>
    /// Uses the parent location of the animal's home building when that location is a Homestead
    /// farm. Otherwise, for example when the animal has no home or lives on an ordinary farm, it
    /// falls back to Game1.getFarm().
    /// </summary>
    internal Farm GetPlacementFarm(AnimalQueryMenu menu)
    {
        return menu?.animal?.home?.GetParentLocation() is Farm farm && homesteads.IsHomestead(farm)
            ? farm
            : Game1.getFarm();
    }

    /// <summary>
    /// Is true only when the resolved farm is a Homestead. The fallback main farm therefore turns
    /// this off unless the main farm is itself registered as a Homestead.
    /// </summary>
    internal bool UsesHomesteadPlacement(AnimalQueryMenu menu)
    {
        var farm = GetPlacementFarm(menu);
        return farm is not null && homesteads.IsHomestead(farm);
    }

    /// <summary>
    /// Replaces the vanilla query menu with the matrix. A name typed into the query menu's text box
    /// would be lost when the menu is swapped, so it is committed first.
    /// </summary>
    internal void OpenMatrix(AnimalQueryMenu source)
    {
        var farm = GetPlacementFarm(source);
        if (!homesteads.IsHomestead(farm))
            return;

        // The typed name is applied only when it isn't blank and no other animal already uses it.
        // Otherwise the old name is kept and the text is silently dropped.
        if (!string.IsNullOrWhiteSpace(source.textBox?.Text) &&
            !Utility.areThereAnyOtherAnimalsWithThisName(source.textBox.Text))
        {
            source.animal.displayName = source.textBox.Text;
            source.animal.Name = source.textBox.Text;
        }

        // Deselecting the text box and clearing the keyboard subscriber stops the old menu's text
        // box from receiving keystrokes after the new menu opens.
        if (source.textBox is not null)
            source.textBox.Selected = false;
        Game1.keyboardDispatcher.Subscriber = null;
        Game1.playSound("smallSelect");
        Game1.activeClickableMenu = new AnimalHomeMatrixMenu(
            this,
            farm,
            source.animal);
    }

    /// <summary>
    /// Returns true when the click was on the register's action tile, which consumes the click even
    /// when the owner check then fails. It returns false so that normal handling goes on for any
    /// other tile or for a location without a register.
    /// </summary>
    internal bool TryOpenResidentRegister(
        GameLocation location,
        Vector2 grabTile,
        Farmer who)
    {
        // The clicked tile must equal the action tile that ResidentRegisterVisual derives from the
        // register tile. The tile is compared as whole numbers after grabTile is truncated.
        if (!TryGetRegisterContext(
                location,
                out var farm,
                out _,
                out var group) ||
            GetRegisterTile(location, group) is not { } tile ||
            ResidentRegisterVisual.GetActionTile(
                tile,
                group is AnimalHomeMatrixNavigation.BuildingGroup.Aquariums or
                    AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches) !=
                new Point((int)grabTile.X, (int)grabTile.Y))
            return false;

        // The owner id is stored as a string. An id that can't be parsed is treated the same as a
        // different player.
        if (!long.TryParse(homesteads.GetOwnerId(farm), out var ownerId) ||
            ownerId != who.UniqueMultiplayerID)
        {
            Game1.showRedMessage("Only the Homestead owner can use this resident register.");
            return true;
        }

        Game1.playSound("smallSelect");
        Game1.activeClickableMenu = new AnimalHomeMatrixMenu(this, farm, group);
        return true;
    }

    /// <summary>
    /// Builds the register from six flat rectangles: a translucent shadow offset by (4,5), a brown
    /// frame, a parchment panel and three brown text lines. Each step up in layerDepth keeps that
    /// stacking order, and the two lines of equal depth don't overlap. Nothing is added when any
    /// sprite with RegisterSpriteId is already present, so repeated calls place the register only
    /// once per location.
    /// </summary>
    internal void EnsureResidentRegister()
    {
        var location = Game1.currentLocation;
        if (!TryGetRegisterContext(
                location,
                out _,
                out _,
                out var group) ||
            GetRegisterTile(location, group) is not { } tile ||
            location.getTemporarySpriteByID(RegisterSpriteId) is not null)
            return;

        var layerDepth = ResidentRegisterVisual.GetLayerDepth(tile.Y);
        location.temporarySprites.AddRange(
        [
            CreateRegisterPart(
                tile,
                new Rectangle(4, 5, 52, 48),
                Color.Black * 0.35f,
                layerDepth),
            CreateRegisterPart(
                tile,
                new Rectangle(0, 0, 52, 48),
                new Color(112, 63, 32),
                layerDepth + 0.000001f),
            CreateRegisterPart(
                tile,
                new Rectangle(7, 7, 38, 34),
                new Color(246, 210, 142),
                layerDepth + 0.000002f),
            CreateRegisterPart(
                tile,
                new Rectangle(13, 14, 26, 3),
                new Color(112, 63, 32),
                layerDepth + 0.000003f),
            CreateRegisterPart(
                tile,
                new Rectangle(13, 22, 22, 3),
                new Color(112, 63, 32),
                layerDepth + 0.000003f),
            CreateRegisterPart(
                tile,
                new Rectangle(13, 30, 26, 3),
                new Color(112, 63, 32),
                layerDepth + 0.000003f)
        ]);
    }

    /// <summary>
    /// Draws a single pixel of Game1.staminaRect stretched by vectorScale to the size of the part.
    /// With a 64-pixel tile, tile (7,2) and the shadow part at (4,5), the position is (7*64+6+4,
    /// 2*64+8+5) = (458, 141).
    /// </summary>
    private static TemporaryAnimatedSprite CreateRegisterPart(
        Point tile,
        Rectangle part,
        Color color,
        float layerDepth)
    {
        var position = new Vector2(
            tile.X * Game1.tileSize + 6f + part.X,
            tile.Y * Game1.tileSize + 8f + part.Y);
        // Pausing the sprite and giving it a huge interval and loop count keeps it as a static
        // image. dontClearOnAreaEntry and destroyable = false keep it from being cleared.
        return new TemporaryAnimatedSprite
        {
            id = RegisterSpriteId,
            texture = Game1.staminaRect,
            sourceRect = new Rectangle(0, 0, 1, 1),
            sourceRectStartingPos = Vector2.Zero,
            initialParentTileIndex = 0,
            currentParentTileIndex = 0,
            animationLength = 1,
            interval = 999999f,
            totalNumberOfLoops = 99999,
            position = position,
            initialPosition = position,
            vectorScale = new Vector2(part.Width, part.Height),
            color = color,
            layerDepth = layerDepth,
            paused = true,
            destroyable = false,
            dontClearOnAreaEntry = true
        };
    }

    /// <summary>
    /// Looks through every Farm for a building whose interior is the given location. The first farm
    /// that has such a building decides the result. If that building isn't an Aquarium or Slime
    /// Hutch, or its farm isn't a Homestead, the method returns false without checking other farms.
    /// </summary>
    private bool TryGetRegisterContext(
        GameLocation location,
        out Farm farm,
        out Building building,
        out AnimalHomeMatrixNavigation.BuildingGroup group)
    {
        farm = null!;
        building = null!;
        group = AnimalHomeMatrixNavigation.BuildingGroup.Other;
        if (!Context.IsWorldReady || location is null)
            return false;

        foreach (var candidateFarm in Game1.locations.OfType<Farm>())
        {
            var candidateBuilding = candidateFarm.buildings.FirstOrDefault(
                item => item.GetIndoors() == location);
            if (candidateBuilding is null)
                continue;

            // The Aquarium check runs before the SlimeHutch check, so a building that the API
            // reports as an Aquarium is grouped as an Aquarium whatever its interior type is.
            var candidateGroup = AquariumApi?.IsAquarium(candidateBuilding) == true
                ? AnimalHomeMatrixNavigation.BuildingGroup.Aquariums
                : candidateBuilding.GetIndoors() is SlimeHutch
                    ? AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches
                    : AnimalHomeMatrixNavigation.BuildingGroup.Other;

            if (candidateGroup
                    is not AnimalHomeMatrixNavigation.BuildingGroup.Aquariums
                    and not AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches ||
                !homesteads.IsHomestead(candidateFarm))
                return false;

            farm = candidateFarm;
            building = candidateBuilding;
            group = candidateGroup;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the wall tile that carries the register. Aquariums search row 3 outward from the
    /// horizontal center and put the register one row higher, at row 2. Slime Hutches first try the
    /// fixed spot at column 14, row 3, giving (14,2). Otherwise rows 1 to 5 are scanned, limited by
    /// the map height, and the first match wins.
    /// </summary>
    private static Point? GetRegisterTile(
        GameLocation location,
        AnimalHomeMatrixNavigation.BuildingGroup group)
    {
        var map = location?.Map;
        var buildings = map?.GetLayer("Buildings");
        var back = map?.GetLayer("Back");
        // Maps smaller than 3x3 are rejected, because valid candidates need a column and a row on
        // both sides and a row below.
        if (buildings is null || back is null ||
            buildings.LayerWidth < 3 || buildings.LayerHeight < 3)
            return null;

        var center = buildings.LayerWidth / 2;
        if (group == AnimalHomeMatrixNavigation.BuildingGroup.Aquariums &&
            FindRegisterTileAtRow(buildings, back, center, 3) is { } fishTile)
            return new Point(fishTile.X, 2);

        if (group == AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches &&
            IsRegisterActionTile(buildings, back, 14, 3))
            return new Point(14, 2);

        for (var y = 1; y < Math.Min(buildings.LayerHeight - 1, 6); y++)
        {
            if (FindRegisterTileAtRow(buildings, back, center, y) is not
                    { } tile)
                continue;

            // For Slime Hutches the fallback register is drawn one row above the tile that was
            // found. Other groups use that tile as it is.
            return group == AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches &&
                    tile.Y > 0
                ? new Point(tile.X, tile.Y - 1)
                : tile;
        }

        return null;
    }

    /// <summary>
    /// Scans one row and alternates outward from the center. For offsets 0,1,2,3,4 it visits x = c,
    /// c-1, c+1, c-2, c+2. With c = 5 that is 5,4,6,3,7. Looping the full layer width covers both
    /// sides even when the center is off-balance. Positions on the edges or outside the layer are
    /// skipped.
    /// </summary>
    private static Point? FindRegisterTileAtRow(
        xTile.Layers.Layer buildings,
        xTile.Layers.Layer back,
        int center,
        int y)
    {
        if (y <= 0 || y >= buildings.LayerHeight - 1)
            return null;

        for (var offset = 0; offset < buildings.LayerWidth; offset++)
        {
            var x = offset % 2 == 0
                ? center + offset / 2
                : center - (offset + 1) / 2;
            if (x <= 0 || x >= buildings.LayerWidth - 1 ||
                !IsRegisterActionTile(buildings, back, x, y))
                continue;

            return new Point(x, y);
        }

        return null;
    }

    /// <summary>
    /// A valid tile is an interior wall tile: a Buildings tile with nothing in the Buildings layer
    /// directly below it, and a Back floor tile there. In other words, a wall face that the player
    /// can stand in front of.
    /// </summary>
    private static bool IsRegisterActionTile(
        xTile.Layers.Layer buildings,
        xTile.Layers.Layer back,
        int x,
        int y)
    {
        return x > 0 && x < buildings.LayerWidth - 1 &&
            y > 0 && y < buildings.LayerHeight - 1 &&
            buildings.Tiles[x, y] is not null &&
            buildings.Tiles[x, y + 1] is null &&
            back.Tiles[x, y + 1] is not null;
    }
    /// <summary>
    /// Keeps the order of farm.buildings. An Aquarium counts whatever its interior type is, because
    /// the API test is separate from the interior checks.
    /// </summary>
    internal IReadOnlyList<Building> GetResidentBuildings(Farm farm)
    {
        return farm.buildings
            .Where(building =>
            {
                var interior = building.GetIndoors();
                return interior is AnimalHouse or SlimeHutch ||
                    AquariumApi?.IsAquarium(building) == true;
            })
            .ToList();
    }
    internal string GetBuildingDisplayName(Building building)
    {
        return AquariumApi?.IsAquarium(building) == true
            ? "Aquarium"
            : building.buildingType.Value;
    }
    /// <summary>
    /// The count and limit depend on the building type. An AnimalHouse compares its
    /// animalsThatLiveHere to animalLimit. A Slime Hutch counts its GreenSlime characters against
    /// MaxOccupants from building data, or 20 when that data is missing. An Aquarium counts tanks
    /// with a fish id against all tanks. Any other building reports 0 of its maxOccupants, clamped
    /// at 0.
    /// </summary>
    internal (int Current, int Limit) GetBuildingOccupancy(Building building)
    {
        if (building.GetIndoors() is AnimalHouse animalHouse)
            return (animalHouse.animalsThatLiveHere.Count, animalHouse.animalLimit.Value);
        if (building.GetIndoors() is SlimeHutch hutch)
            return (
            hutch.characters
                .OfType<GreenSlime>()
                .Count(),
            building.GetData()?.MaxOccupants ?? 20);
        if (AquariumApi?.IsAquarium(building) == true)
        {
            var tanks = AquariumApi.GetTanks(building);
            return (
                tanks.Count(tank =>
                    !string.IsNullOrWhiteSpace(
                        tank.modData.GetValueOrDefault(AquariumFishKey))),
                tanks.Count);
        }
        return (0, Math.Max(0, building.maxOccupants.Value));
    }
    /// <summary>
    /// Lists the targets for one group, sorted top to bottom by tileY and then left to right by
    /// tileX. Non-Aquarium groups, and Aquariums without the API, give one entry per building with
    /// TankIndex -1. Aquariums give one entry per tank, so two Aquariums with 3 and 2 tanks give 5
    /// entries in building order.
    /// </summary>
    internal IReadOnlyList<HomesteadResidentDestination> GetDestinations(
        Farm farm,
        AnimalHomeMatrixNavigation.BuildingGroup group)
    {
        var destinations = GetResidentBuildings(farm)
            .Where(building =>
                AnimalHomeMatrixNavigation.GetBuildingGroup(
                    building.buildingType.Value) == group)
            .OrderBy(building => building.tileY.Value)
            .ThenBy(building => building.tileX.Value)
            .ToList();
        if (group != AnimalHomeMatrixNavigation.BuildingGroup.Aquariums ||
            AquariumApi is not { } api)
            return destinations.Select(
                    building => new HomesteadResidentDestination(building, -1))
                .ToList();

        var entries = new List<HomesteadResidentDestination>();
        foreach (var building in destinations)
        {
            // EnsureInterior is called before GetTanks, so that tanks are counted on an interior
            // the API has prepared.
            api.EnsureInterior(building);
            for (var index = 0; index < api.GetTanks(building).Count; index++)
                entries.Add(new HomesteadResidentDestination(building, index));
        }

        return entries;
    }
    internal string GetDestinationTitle(
        HomesteadResidentDestination destination)
    {
        if (AquariumApi?.IsAquarium(destination.Building) != true)
            return destination.Building.GetIndoors() is SlimeHutch
                ? AnimalHomeMatrixText.SlimeHutchTitle(
                    destination.Building.tileX.Value,
                    destination.Building.tileY.Value)
                : GetBuildingDisplayName(destination.Building);

        return
            $"Aquarium {destination.Building.tileX.Value},{destination.Building.tileY.Value}";
    }
    /// <summary>
    /// A non-negative TankIndex describes one tank by its 1-based number. A tank that no longer
    /// exists because the list has shrunk reads as "Missing", for example "Tank 3 • Missing". The
    /// fish id is given the "(O)" object qualifier, and GetDataOrErrorItem gives an error item's
    /// name for an unknown id instead of failing.
    /// </summary>
    internal string GetDestinationDetails(
        HomesteadResidentDestination destination)
    {
        var building = destination.Building;
        if (destination.TankIndex >= 0 &&
            AquariumApi is { } aquariumApi)
        {
            var tanks = aquariumApi.GetTanks(building);
            if (destination.TankIndex >= tanks.Count)
                return $"Tank {destination.TankIndex + 1} • Missing";
            var fish = tanks[destination.TankIndex]
                .modData.GetValueOrDefault(AquariumFishKey);
            if (string.IsNullOrWhiteSpace(fish))
                return $"Tank {destination.TankIndex + 1} • Empty";
            var fishName = ItemRegistry
                .GetDataOrErrorItem("(O)" + fish).DisplayName;
            return $"Tank {destination.TankIndex + 1} • {fishName}";
        }

        // Cute and fierce slimes are split by the cute flag, so together they always add up to the
        // slime count.
        if (building.GetIndoors() is SlimeHutch hutch)
        {
            var slimes = hutch.characters.OfType<GreenSlime>().ToList();
            var cute = slimes.Count(slime => slime.cute.Value);
            var fierce = slimes.Count - cute;
            var capacity = building.GetData()?.MaxOccupants ?? 20;
            return AnimalHomeMatrixText.SlimeHutchDetails(
                slimes.Count, capacity, cute, fierce);
        }

        var (current, limit) = GetBuildingOccupancy(building);
        return $"{current}/{limit}  •  {building.tileX.Value}, {building.tileY.Value}";
    }
    /// <summary>
    /// The TankIndex sign picks the format. Below zero gives the building label. Otherwise the tank
    /// is named by the building position and a 1-based tank number.
    /// </summary>
    internal string GetDestinationLabel(
        HomesteadResidentDestination destination)
    {
        return destination.TankIndex < 0
            ? BuildingLabel(destination.Building)
            : $"Aquarium ({destination.Building.tileX.Value},{destination.Building.tileY.Value}), tank {destination.TankIndex + 1}";
    }
    /// <summary>
    /// Builds the rows for one group. Farm animals come from the farm's outdoor dictionary and from
    /// every AnimalHouse. Duplicates are merged by myID, keeping the outdoor copy, and only animals
    /// that can live in at least one building of this group are kept. Fish come from tanks with a
    /// fish id and a positive count. Slimes are recorded by their position among the hutch's
    /// GreenSlime characters, together with a signature that lets the host find them again.
    /// </summary>
    internal IReadOnlyList<HomesteadResident> GetResidents(
        Farm farm,
        AnimalHomeMatrixNavigation.BuildingGroup group)
    {
        var targets = GetResidentBuildings(farm)
            .Where(building => AnimalHomeMatrixNavigation.GetBuildingGroup(
                    building.buildingType.Value) == group)
            .ToList();
        var residents = new List<HomesteadResident>();

        if (group
                is AnimalHomeMatrixNavigation.BuildingGroup.Barns
                or AnimalHomeMatrixNavigation.BuildingGroup.Coops
                or AnimalHomeMatrixNavigation.BuildingGroup.Other)
        {
            // An animal can appear both outdoors and in a house's animals collection, and GroupBy
            // on myID keeps a single row per animal.
            foreach (var animal in farm.animals.Values
                .Concat(farm.buildings
                    .Select(building => building.GetIndoors())
                    .OfType<AnimalHouse>()
                    .SelectMany(house => house.animals.Values))
                .GroupBy(animal => animal.myID.Value)
                .Select(item => item.First())
                .Where(animal => targets.Any(animal.CanLiveIn)))
            {
                residents.Add(new HomesteadResident(
                    HomesteadResidentKind.FarmAnimal,
                    animal.shortDisplayType(),
                    animal.displayName,
                    animal.home,
                    0,
                    animal.myID.Value.ToString(),
                    animal));
            }
        }
        else if (group == AnimalHomeMatrixNavigation.BuildingGroup.Aquariums)
        {
            if (AquariumApi is { } aquariumApi)
            {
                foreach (var building in targets)
                {
                    aquariumApi.EnsureInterior(building);
                    var tanks = aquariumApi.GetTanks(building);
                    for (var index = 0; index < tanks.Count; index++)
                    {
                        var tank = tanks[index];
                        var fish = tank.modData.GetValueOrDefault(
                            AquariumFishKey);
                        // A tank with a blank fish id, or with a count that is missing, can't be
                        // parsed, or is zero or less, is not listed as a resident.
                        if (string.IsNullOrWhiteSpace(fish) ||
                            !int.TryParse(
                                tank.modData.GetValueOrDefault(AquariumCountKey),
                                out var count) || count <= 0)
                            continue;

                        var fishName = ItemRegistry
                            .GetDataOrErrorItem("(O)" + fish).DisplayName;
                        var named = string.Equals(
                            tank.modData.GetValueOrDefault(AquariumCrackerKey),
                            "true",
                            StringComparison.OrdinalIgnoreCase);
                        residents.Add(new HomesteadResident(
                            HomesteadResidentKind.FishPopulation,
                            "Fish",
                            $"{fishName} ×{count}",
                            building,
                            index,
                            fish,
                            HasGoldenCracker: named));
                    }
                }
            }
        }
        else if (group == AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches)
        {
            foreach (var building in targets)
            {
                if (building.GetIndoors() is not SlimeHutch hutch)
                    continue;

                var hutchSlimes = hutch.characters.OfType<GreenSlime>().ToList();
                // The index is the position among GreenSlime characters only. TryMoveResident
                // rebuilds the same filtered list and checks the signature, so a reordered list is
                // reported as stale instead of moving the wrong slime.
                for (var index = 0; index < hutchSlimes.Count; index++)
                {
                    var slime = hutchSlimes[index];
                    var classification = SlimeHutchBreedingPolicy.Classify(
                        slime.Name,
                        slime.color.Value.R,
                        slime.color.Value.G,
                        slime.color.Value.B);
                    residents.Add(new HomesteadResident(
                        HomesteadResidentKind.Slime,
                        AnimalHomeMatrixText.SlimeType(classification),
                        AnimalHomeMatrixText.SlimeResident(
                            slime.ageUntilFullGrown.Value > 0,
                            slime.cute.Value),
                        building,
                        index,
                        HomesteadResident.GetSlimeSignature(slime),
                        null,
                        slime,
                        false,
                        classification));
                }
            }
        }

        // Slimes sort by the value order of their classification, and rows with no Slime sort last
        // through int.MaxValue. Other groups sort by type. Both then sort by display name,
        // ignoring case, and finally by signature with an ordinal comparison, so that rows that
        // are otherwise equal keep a stable order.
        return group == AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches
            ? residents
                .OrderBy(item => item.Slime is null
                    ? int.MaxValue
                    : AnimalHomeMatrixText.SlimeValueOrder(
                        SlimeHutchBreedingPolicy.Classify(
                            item.Slime.Name,
                            item.Slime.color.Value.R,
                            item.Slime.color.Value.G,
                            item.Slime.color.Value.B)))
                .ThenBy(item => item.DisplayName,
                    StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Signature, StringComparer.Ordinal)
                .ToList()
            : residents
                .OrderBy(item => item.DisplayType,
                    StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.DisplayName,
                    StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Signature, StringComparer.Ordinal)
                .ToList();
    }

    /// <summary>
    /// Pre-check made on the local machine. The local player's id is passed as requester, owner and
    /// animal owner, so ownership can't fail here. The host repeats the check in TryMove with the
    /// real ids. A target that is missing, or that isn't an AnimalHouse, is Incompatible.
    /// </summary>
    internal AnimalRelocationDecision GetLocalDecision(
        FarmAnimal animal,
        Farm farm,
        Building? target)
    {
        if (target?.GetIndoors() is not AnimalHouse destinationWithCapacity)
            return AnimalRelocationDecision.Incompatible;
        return AnimalRelocationPolicy.Validate(
            Game1.player.UniqueMultiplayerID,
            Game1.player.UniqueMultiplayerID,
            Game1.player.UniqueMultiplayerID,
            farm.NameOrUniqueName,
            target.GetParentLocation()?.NameOrUniqueName,
            animal.CanLiveIn(target),
            target.isUnderConstruction(),
            animal.home == target,
            destinationWithCapacity.animalsThatLiveHere.Count,
            destinationWithCapacity.animalLimit.Value);
    }

    /// <summary>
    /// Sends each kind to its own check. Farm animals reuse the animal overload. Fish turn the
    /// API's transfer error text into a decision: text containing "already occupies" becomes
    /// AlreadyHome, text containing "busy" becomes Busy, and any other text becomes Incompatible.
    /// Without the API, the fixed error text also gives Incompatible. Slimes are checked against
    /// same farm, hutch interior, construction, same building, slime count, capacity (20 when data
    /// is missing) and a free floor tile.
    /// </summary>
    internal AnimalRelocationDecision GetLocalDecision(
        HomesteadResident resident,
        Farm farm,
        HomesteadResidentDestination destination)
    {
        var building = destination.Building;
        if (resident.Kind == HomesteadResidentKind.FarmAnimal &&
            resident.Animal is not null)
            return GetLocalDecision(resident.Animal, farm, building);

        if (resident.Kind == HomesteadResidentKind.FishPopulation)
        {
            if (building.isUnderConstruction())
                return AnimalRelocationDecision.UnderConstruction;
            var error = AquariumApi is null ? "The Aquarium service is unavailable." : AquariumApi.GetTankPopulationTransferError(
                    resident.SourceBuilding,
                    resident.SourceIndex,
                    building,
                    destination.TankIndex);
            if (string.IsNullOrEmpty(error))
                return AnimalRelocationDecision.Allowed;

            if (error.Contains("already occupies", StringComparison.OrdinalIgnoreCase))
                return AnimalRelocationDecision.AlreadyHome;
            if (error.Contains("busy", StringComparison.OrdinalIgnoreCase))
                return AnimalRelocationDecision.Busy;
            return AnimalRelocationDecision.Incompatible;
        }

        if (resident.Kind == HomesteadResidentKind.Slime)
        {
            var hutch = building.GetIndoors() as SlimeHutch;
            var count = hutch?.characters.OfType<GreenSlime>().Count() ?? 0;
            var capacity = building.GetData()?.MaxOccupants ?? 20;
            var hasTile = hutch is not null && FindOpenSlimeTile(hutch) is not null;
            return AnimalRelocationPolicy.ValidateResident(
                building.GetParentLocation() == farm,
                hutch is not null,
                building.isUnderConstruction(),
                resident.SourceBuilding == building,
                count,
                capacity,
                hasTile);
        }

        return AnimalRelocationDecision.Incompatible;
    }

    /// <summary>
    /// Stops with a red message when the local check fails. The host moves the animal at once. A
    /// farmhand sends the request to the master player alone, and the outcome arrives later through
    /// OnModMessageReceived.
    /// </summary>
    internal void RequestMove(FarmAnimal animal, Farm farm, Building target)
    {
        var local = GetLocalDecision(animal, farm, target);
        if (local != AnimalRelocationDecision.Allowed)
        {
            Game1.showRedMessage(GetFailureMessage(local, animal));
            return;
        }

        if (Context.IsMainPlayer)
        {
            var result = TryMove(
                Game1.player.UniqueMultiplayerID,
                farm.NameOrUniqueName,
                animal.myID.Value,
                target.id.Value);
            ShowResult(result);
        }
        else
        {
            helper.Multiplayer.SendMessage(
                new AnimalRelocationRequest
                {
                    PlayerId = Game1.player.UniqueMultiplayerID,
                    FarmName = farm.NameOrUniqueName,
                    AnimalId = animal.myID.Value,
                    TargetBuildingId = target.id.Value
                },
                RequestType,
                modIDs: [helper.ModRegistry.ModID],
                playerIDs: [Game1.MasterPlayer.UniqueMultiplayerID]);
            Game1.addHUDMessage(
                new HUDMessage(
                    $"Asked the host to move {animal.displayName}.", 2));
        }
    }

    /// <summary>
    /// Only non-animal residents go past the farm-animal branch. Farm animals are handed to the
    /// animal overload, which runs its own local check again. The request carries the source
    /// building id, the index and the signature so the host can detect a stale menu.
    /// </summary>
    internal void RequestMove(
        HomesteadResident resident,
        Farm farm,
        HomesteadResidentDestination destination)
    {
        var building = destination.Building;
        var local = GetLocalDecision(resident, farm, destination);
        if (local != AnimalRelocationDecision.Allowed)
        {
            Game1.showRedMessage(GetFailureMessage(local, resident.DisplayName));
            return;
        }

        if (resident.Kind == HomesteadResidentKind.FarmAnimal &&
            resident.Animal is not null)
        {
            RequestMove(resident.Animal, farm, building);
            return;
        }

        var request = new AnimalRelocationRequest
        {
            PlayerId = Game1.player.UniqueMultiplayerID,
            FarmName = farm.NameOrUniqueName,
            Kind = resident.Kind,
            SourceBuildingId = resident.SourceBuilding.id.Value,
            SourceIndex = resident.SourceIndex,
            Signature = resident.Signature,
            TargetBuildingId = building.id.Value,
            TargetIndex = destination.TankIndex
        };

        // For fish, the fish id currently in the target tank is captured, or "" when the tank is
        // empty or the index is out of range. The host refuses the move if that value has changed
        // by the time the move is handled. For slimes TargetSignature is left unset.
        if (resident.Kind == HomesteadResidentKind.FishPopulation &&
            AquariumApi is { } aquariumApi)
        {
            var tanks = aquariumApi.GetTanks(building);
            request.TargetSignature =
                destination.TankIndex < 0 || destination.TankIndex >= tanks.Count
                    ? ""
                    : tanks[destination.TankIndex]
                        .modData.GetValueOrDefault(AquariumFishKey) ?? "";
        }

        if (Context.IsMainPlayer)
        {
            ShowResult(TryMoveResident(request.PlayerId, request));
            return;
        }

        helper.Multiplayer.SendMessage(request,
            RequestType,
            modIDs: [helper.ModRegistry.ModID],
            playerIDs: [Game1.MasterPlayer.UniqueMultiplayerID]);
        Game1.addHUDMessage(
            new HUDMessage($"Asked the host to move {resident.DisplayName}.", HUDMessage.newQuest_type));
    }

    /// <summary>
    /// Only farm animal residents can be renamed. The local check passes the local id for all three
    /// ids, says the requester is at the Homestead and the animal exists, and assumes no duplicate,
    /// so only problems with the name itself can fail here. The host checks ownership, location and
    /// duplicate names in TryRename.
    /// </summary>
    internal void RequestRename(
        HomesteadResident resident,
        Farm farm,
        string? requestedName)
    {
        if (resident.Kind != HomesteadResidentKind.FarmAnimal ||
            resident.Animal is null)
        {
            Game1.showRedMessage(
                "Only barn and coop animals can be renamed here.");
            return;
        }

        var normalized = AnimalRenamePolicy.Normalize(requestedName);
        var localDecision = AnimalRenamePolicy.Validate(
            Game1.player.UniqueMultiplayerID,
            Game1.player.UniqueMultiplayerID,
            Game1.player.UniqueMultiplayerID,
            requesterAtHomestead: true,
            animalExists: true,
            normalized,
            duplicateName: false);
        if (localDecision != AnimalRenameDecision.Allowed)
        {
            Game1.showRedMessage(GetRenameFailureMessage(localDecision));
            return;
        }

        var request = new AnimalRenameRequest
        {
            PlayerId = Game1.player.UniqueMultiplayerID,
            FarmName = farm.NameOrUniqueName,
            AnimalId = resident.Animal.myID.Value,
            Name = normalized
        };
        if (Context.IsMainPlayer)
        {
            ShowResult(TryRename(request.PlayerId, request));
            return;
        }

        helper.Multiplayer.SendMessage(
            request,
            RenameRequestType,
            modIDs: [helper.ModRegistry.ModID],
            playerIDs: [Game1.MasterPlayer.UniqueMultiplayerID]);
        Game1.addHUDMessage(new HUDMessage(
            $"Asked the host to rename {resident.DisplayName}.", 2));
    }

    /// <summary>
    /// Messages are ignored until the world is ready, and when they come from another mod. The host
    /// answers relocation and rename requests only to the sender. A request whose PlayerId differs
    /// from the real sender is refused. Farmhands accept both result types only from the master
    /// player. Rename replies reuse the AnimalRelocationResult shape.
    /// </summary>
    internal void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        if (!Context.IsWorldReady || e.FromModID != helper.ModRegistry.ModID)
            return;

        if (Context.IsMainPlayer && e.Type == RequestType)
        {
            var request = e.ReadAs<AnimalRelocationRequest>();
            var result = request.PlayerId != e.FromPlayerID
                ? new AnimalRelocationResult
                {
                    Message = "The animal move request had the wrong player identity."
                }
                : request.Kind == HomesteadResidentKind.FarmAnimal
                    ? TryMove(
                        e.FromPlayerID,
                        request.FarmName,
                        request.AnimalId,
                        request.TargetBuildingId)
                    : TryMoveResident(e.FromPlayerID, request);
            helper.Multiplayer.SendMessage(
                result,
                ResultType,
                modIDs: [helper.ModRegistry.ModID],
                playerIDs: [e.FromPlayerID]);
            return;
        }

        if (Context.IsMainPlayer && e.Type == RenameRequestType)
        {
            var request = e.ReadAs<AnimalRenameRequest>();
            var result = request.PlayerId != e.FromPlayerID
                ? new AnimalRelocationResult
                {
                    Message = "The animal rename request had the wrong player identity."
                }
                : TryRename(e.FromPlayerID, request);
            helper.Multiplayer.SendMessage(
                result,
                RenameResultType,
                modIDs: [helper.ModRegistry.ModID],
                playerIDs: [e.FromPlayerID]);
            return;
        }

        if (!Context.IsMainPlayer &&
            e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID &&
            e.Type is ResultType or RenameResultType)
            ShowResult(e.ReadAs<AnimalRelocationResult>());
    }

    /// <summary>
    /// Host-side move of a farm animal. The farm must still be a Homestead with an owner id that
    /// can be parsed. The requester must be online, and the Homestead reached from their current
    /// location must be this farm. The policy check then runs with the real requester, Homestead
    /// owner and animal owner ids.
    /// </summary>
    private AnimalRelocationResult TryMove(
        long requesterId,
        string farmName,
        long animalId,
        Guid targetBuildingId)
    {
        if (Game1.getLocationFromName(farmName) is not Farm farm ||
            !homesteads.IsHomestead(farm) ||
            !long.TryParse(homesteads.GetOwnerId(farm), out var ownerId))
            return Failure("That homestead is no longer available.");

        var requester = Game1.getOnlineFarmers()
            .FirstOrDefault(player => player.UniqueMultiplayerID == requesterId);
        if (requester is null ||
            homesteads.GetAccessHomestead(requester.currentLocation, requester) != farm)
            return Failure("You must be at your homestead to move its animals.");

        var target = farm.buildings.FirstOrDefault(
            building => building.id.Value == targetBuildingId);
        var animal = FindAnimal(farm, animalId);
        if (target?.GetIndoors() is not AnimalHouse destination || animal is null)
            return Failure("The animal or destination building is no longer available.");

        var decision = AnimalRelocationPolicy.Validate(
            requesterId,
            ownerId,
            animal.ownerID.Value,
            farm.NameOrUniqueName,
            target.GetParentLocation()?.NameOrUniqueName,
            animal.CanLiveIn(target),
            target.isUnderConstruction(),
            animal.home == target,
            destination.animalsThatLiveHere.Count,
            destination.animalLimit.Value);
        if (decision != AnimalRelocationDecision.Allowed)
            return Failure(GetFailureMessage(decision, animal));

        // The animal id is taken out of every AnimalHouse and out of the outdoor dictionary before
        // adoption. This leaves no stray entry whether the animal was indoors or out, and each
        // house's currentOccupants is recomputed from its remaining residents.
        foreach (var building in farm.buildings)
        {
            if (building.GetIndoors() is not AnimalHouse source)
                continue;
            source.animals.Remove(animalId);
            source.animalsThatLiveHere.Remove(animalId);
            building.currentOccupants.Value =
                source.animalsThatLiveHere.Count;
        }

        farm.animals.Remove(animalId);
        destination.adoptAnimal(animal);
        // currentOccupants on the target is recomputed after adoptAnimal, so that it matches the
        // destination's animalsThatLiveHere count.
        target.currentOccupants.Value = destination.animalsThatLiveHere.Count;
        monitor.Log(
            $"Moved animal {animalId} ({animal.displayName}) to {target.buildingType.Value} {target.id.Value} on {farm.NameOrUniqueName} for player {requesterId}.",
            LogLevel.Info);
        return new AnimalRelocationResult
        {
            Success = true,
            Message = $"Moved {animal.displayName} to {target.buildingType.Value}."
        };
    }

    /// <summary>
    /// Host-side move of fish and slimes. Unlike TryMove, the requester must be the Homestead
    /// owner, and must also be online at that Homestead. Both buildings must still exist and must
    /// not be under construction.
    /// </summary>
    private AnimalRelocationResult TryMoveResident(
        long requesterId,
        AnimalRelocationRequest request)
    {
        if (Game1.getLocationFromName(request.FarmName) is not Farm farm ||
            !homesteads.IsHomestead(farm) ||
            !long.TryParse(homesteads.GetOwnerId(farm), out var ownerId) ||
            requesterId != ownerId)
            return Failure("Only the Homestead owner can move these residents.");

        var requester = Game1.getOnlineFarmers()
            .FirstOrDefault(player => player.UniqueMultiplayerID == requesterId);
        if (requester is null ||
            homesteads.GetAccessHomestead(
                    requester.currentLocation,
                    requester) != farm)
            return Failure("You must be at your Homestead to move its residents.");

        var source = farm.buildings.FirstOrDefault(
            building => building.id.Value == request.SourceBuildingId);
        var target = farm.buildings.FirstOrDefault(
            building => building.id.Value == request.TargetBuildingId);
        if (source is null || target is null ||
            source.isUnderConstruction() || target.isUnderConstruction())
            return Failure("The source or destination building is no longer available.");

        if (request.Kind == HomesteadResidentKind.FishPopulation)
        {
            if (AquariumApi is not { } aquariumApi)
                return Failure("The Aquarium service is unavailable.");
            var sourceTanks = aquariumApi.GetTanks(source);
            // The source tank index must be in range and must still hold the same fish id the menu
            // showed. Otherwise the population has changed since the menu was built.
            if (request.SourceIndex < 0 ||
                request.SourceIndex >= sourceTanks.Count ||
                !string.Equals(
                    sourceTanks[request.SourceIndex].modData.GetValueOrDefault(
                        AquariumFishKey),
                    request.Signature, StringComparison.Ordinal))
                return Failure(
                    "That fish population has changed; reopen the menu and try again.");
            var targetTanks = aquariumApi.GetTanks(target);
            var targetFishKey = request.TargetIndex >= 0 &&
                    request.TargetIndex < targetTanks.Count
                ? targetTanks[request.TargetIndex]
                    .modData.GetValueOrDefault(AquariumFishKey) ?? ""
                : "";
            // A null TargetSignature from a request compares as "", matching a tank that was empty
            // or out of range on the requesting side.
            if (!string.Equals(
                    targetFishKey,
                    request.TargetSignature ?? "",
                    StringComparison.Ordinal))
                return Failure(
                    "That destination fish population has changed; reopen the menu and try again.");
            // Whether the target tank held fish is recorded before the transfer, because
            // afterwards the tank's contents have changed. It only picks the wording of the result
            // message, "Swapped" or "Moved".
            var occupiedBeforeSwap = request.TargetIndex >= 0 &&
                    request.TargetIndex < targetTanks.Count &&
                    !string.IsNullOrWhiteSpace(
                        targetTanks[request.TargetIndex]
                            .modData.GetValueOrDefault(AquariumFishKey));
            var error = aquariumApi.GetTankPopulationTransferError(
                source,
                request.SourceIndex,
                target,
                request.TargetIndex);
            if (!string.IsNullOrEmpty(error))
                return Failure(error);
            if (!aquariumApi.TransferTankPopulation(
                source,
                request.SourceIndex,
                target,
                request.TargetIndex))
                return Failure("The fish populations couldn't be transferred.");
            var label = GetDestinationLabel(
                new HomesteadResidentDestination(target, request.TargetIndex));
            return new AnimalRelocationResult
            {
                Success = true,
                Message = occupiedBeforeSwap
                    ? $"Swapped fish populations with {label}."
                    : $"Moved the fish population to {label}."
            };
        }

        if (request.Kind == HomesteadResidentKind.Slime &&
            source.GetIndoors() is SlimeHutch sourceHutch &&
            target.GetIndoors() is SlimeHutch targetHutch)
        {
            // Moving a slime within the same hutch is refused here, which is why ValidateResident
            // below is given false for same building.
            if (source == target)
            {
                return Failure("That slime already lives there.");
            }

            // Rebuilds the GreenSlime list in the same way as GetResidents, so that SourceIndex
            // and the signature refer to the same slime when nothing has changed.
            var sourceSlimes = sourceHutch.characters.OfType<GreenSlime>().ToList();
            if (request.SourceIndex < 0 ||
                request.SourceIndex >= sourceSlimes.Count ||
                !string.Equals(HomesteadResident.GetSlimeSignature(
                    sourceSlimes[request.SourceIndex]), request.Signature,
                    StringComparison.Ordinal))
                return Failure("That slime has moved; reopen the menu and try again.");

            var targetTile = FindOpenSlimeTile(targetHutch);
            var capacityDecision = AnimalRelocationPolicy.ValidateResident(
                target.GetParentLocation() == farm,
                true,
                target.isUnderConstruction(),
                false,
                targetHutch.characters.OfType<GreenSlime>().Count(),
                target.GetData()?.MaxOccupants ?? 20,
                targetTile is not null);
            if (capacityDecision != AnimalRelocationDecision.Allowed)
                return Failure(GetFailureMessage(capacityDecision, "slime"));

            // The slime is taken out of the source characters, added to the target, its
            // currentLocation is set, and it is placed on the open tile in pixels. Tile (3,4)
            // becomes (192,256) at 64 pixels per tile.
            var slime = sourceSlimes[request.SourceIndex];
            sourceHutch.characters.Remove(slime);
            targetHutch.characters.Add(slime);
            slime.currentLocation = targetHutch;
            slime.Position = targetTile!.Value * Game1.tileSize;
            return new AnimalRelocationResult
            {
                Success = true,
                Message = $"Moved the slime to {BuildingLabel(target)}."
            };
        }

        // Reached when a slime request has a building without a SlimeHutch interior, or when the
        // kind is neither fish nor slime.
        return Failure("That resident isn't compatible with the destination building.");
    }

    /// <summary>
    /// Host-side rename. An offline requester counts as not at the owner's farm. When the animal is
    /// missing, its owner id falls back to the Homestead owner, so the policy reports a missing
    /// animal instead of an ownership failure.
    /// </summary>
    private AnimalRelocationResult TryRename(
        long requesterId,
        AnimalRenameRequest request)
    {
        if (Game1.getLocationFromName(request.FarmName) is not Farm farm ||
            !homesteads.IsHomestead(farm) ||
            !long.TryParse(homesteads.GetOwnerId(farm), out var ownerId))
            return Failure("That Homestead is no longer available.");

        var requester = Game1.getOnlineFarmers()
            .FirstOrDefault(player => player.UniqueMultiplayerID == requesterId);
        var atOwnerFarm = requester is not null &&
            homesteads.GetAccessHomestead(requester.currentLocation, requester) == farm;
        var animal = FindAnimal(farm, request.AnimalId);
        var normalized = AnimalRenamePolicy.Normalize(request.Name);
        // A duplicate is reported only when the new name differs from the current one ignoring
        // case and another animal already uses it. Renaming "Bessie" to "bessie" is therefore not
        // a duplicate.
        var duplicate = animal is not null &&
            !string.Equals(
                animal.displayName,
                normalized,
                StringComparison.CurrentCultureIgnoreCase) &&
            Utility.areThereAnyOtherAnimalsWithThisName(normalized);
        var decision = AnimalRenamePolicy.Validate(
            requesterId,
            ownerId,
            animal?.ownerID.Value ?? ownerId,
            atOwnerFarm,
            animal is not null,
            normalized,
            duplicate);
        if (decision != AnimalRenameDecision.Allowed)
            return Failure(GetRenameFailureMessage(decision));
        // An exact ordinal match is reported as success without writing anything. A change that
        // only differs in case goes on to be written.
        if (string.Equals(animal!.displayName, normalized, StringComparison.Ordinal))
            return new AnimalRelocationResult
            {
                Success = true,
                Message = $"{animal.displayName} already has that name."
            };

        var oldName = animal.displayName;
        animal.displayName = normalized;
        animal.Name = normalized;
        monitor.Log(
            $"Renamed animal {animal.myID.Value} from {oldName} to {normalized} on {farm.NameOrUniqueName} for player {requesterId}.",
            LogLevel.Info);
        return new AnimalRelocationResult
        {
            Success = true,
            Message = $"Renamed {oldName} to {normalized}."
        };
    }

    /// <summary>
    /// Returns the first free tile in row-major order from the top left. Rows run from 1 to 11 at
    /// most and columns skip the outer edge. A tile must accept an item with every collision
    /// checked, must have no NPCBarrier property on Back, and must have no character standing on
    /// it. A hutch with no map or layers has width and height 0 and returns null.
    /// </summary>
    private static Vector2? FindOpenSlimeTile(SlimeHutch hutch)
    {
        var width = hutch.Map?.Layers.FirstOrDefault()?.LayerWidth ?? 0;
        var height = Math.Min(12, hutch.Map?.Layers.FirstOrDefault()?.LayerHeight ?? 0);
        for (var y = 1; y < height; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var position = new Vector2(x, y);
                if (!hutch.CanItemBePlacedHere(
                        position,
                        false,
                        CollisionMask.All,
                        CollisionMask.None) ||
                    hutch.doesTileHaveProperty(
                        x,
                        y,
                        "NPCBarrier",
                        "Back") is not null ||
                    hutch.characters.Any(
                        character => character.TilePoint.X == x &&
                            character.TilePoint.Y == y))
                    continue;

                return position;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the outdoor dictionary first, then every AnimalHouse in building order, and returns
    /// null when the id isn't found anywhere.
    /// </summary>
    private static FarmAnimal? FindAnimal(Farm farm, long animalId)
    {
        if (farm.animals.TryGetValue(animalId, out var animal))
            return animal;

        return farm.buildings
            .Select(building => building.GetIndoors())
            .OfType<AnimalHouse>()
            .SelectMany(house => house.animals.Values)
            .FirstOrDefault(animal => animal.myID.Value == animalId);
    }

    /// <summary>
    /// Messages for farm animal moves. Decisions not listed fall back to a general failure.
    /// </summary>
    private static string GetFailureMessage(
        AnimalRelocationDecision decision,
        FarmAnimal animal) => decision switch
    {
        AnimalRelocationDecision.NotOwner => "Only the homestead owner can move this animal.",
        AnimalRelocationDecision.WrongFarm =>
            "Animals can only move between buildings on the same homestead.",
        AnimalRelocationDecision.Incompatible =>
            $"{animal.shortDisplayType()} can't live in that building.",
        AnimalRelocationDecision.UnderConstruction => "That building is still under construction.",
        AnimalRelocationDecision.AlreadyHome => $"{animal.displayName} already lives there.",
        AnimalRelocationDecision.Full => "That building is full.",
        _ => "The animal couldn't be moved."
    };

    /// <summary>
    /// Messages for resident moves, named by display name or "slime". Any decision not listed,
    /// Incompatible included, reads as "can't live there".
    /// </summary>
    private static string GetFailureMessage(
        AnimalRelocationDecision decision,
        string residentName) => decision switch
    {
        AnimalRelocationDecision.AlreadyHome => $"{residentName} already lives there.",
        AnimalRelocationDecision.Full => "That destination is full.",
        AnimalRelocationDecision.Occupied => "That tank is occupied.",
        AnimalRelocationDecision.NoEmptyTank => "That Aquarium has no empty tank.",
        AnimalRelocationDecision.Busy => "That resident is currently busy.",
        AnimalRelocationDecision.NoSafeTile => "That Slime Hutch has no safe open floor tile.",
        AnimalRelocationDecision.UnderConstruction => "That building is still under construction.",
        AnimalRelocationDecision.WrongFarm =>
            "Residents can only move within the same Homestead.",
        _ => $"{residentName} can't live there."
    };

    private static string GetRenameFailureMessage(AnimalRenameDecision decision)
    {
        return decision switch
        {
            AnimalRenameDecision.NotOwner => "Only the Homestead owner can rename this animal.",
            AnimalRenameDecision.WrongFarm => "You must be at your Homestead to rename its animals.",
            AnimalRenameDecision.MissingAnimal => "That animal is no longer available.",
            AnimalRenameDecision.Empty => "Enter a name for the animal.",
            AnimalRenameDecision.TooLong => "Animal names can have at most 24 characters.",
            AnimalRenameDecision.Duplicate => "Another animal already has that name.",
            _ => "The animal couldn't be renamed."
        };
    }

    private static string BuildingLabel(Building building) =>
        $"{building.buildingType.Value} ({building.tileX.Value},{building.tileY.Value})";

    /// <summary>
    /// Success is left false, so every result built here is shown as a failure.
    /// </summary>
    private static AnimalRelocationResult Failure(string message) => new() { Message = message };

    /// <summary>
    /// Success and failure use different HUD message types. After a success the open matrix is
    /// refreshed so its lists show the move or rename. This runs on the host directly, or on a
    /// farmhand when the reply arrives.
    /// </summary>
    private void ShowResult(AnimalRelocationResult result)
    {
        Game1.addHUDMessage(
            new HUDMessage(result.Message, result.Success ? 2 : 3));
        if (result.Success &&
            Game1.activeClickableMenu is AnimalHomeMatrixMenu menu)
            menu.RefreshResidents();
    }

    /// <summary>
    /// Serialized through SMAPI multiplayer messages. Which fields matter depends on Kind: AnimalId
    /// for farm animals, and the source and target building ids, indexes and signatures for
    /// residents.
    /// </summary>
    private sealed class AnimalRelocationRequest
    {
        public long PlayerId { get; set; }
        public string FarmName { get; set; } = null!;
        public HomesteadResidentKind Kind { get; set; }
        public long AnimalId { get; set; }
        public Guid SourceBuildingId { get; set; }
        public int SourceIndex { get; set; }
        public string Signature { get; set; } = null!;
        public Guid TargetBuildingId { get; set; }
        /// <summary>
        /// -1 means no tank, matching destinations built for non-Aquarium buildings.
        /// </summary>
        public int TargetIndex { get; set; } = -1;
        public string TargetSignature { get; set; } = null!;
    }

    private sealed class AnimalRenameRequest
    {
        public long PlayerId { get; set; }
        public string FarmName { get; set; } = null!;
        public long AnimalId { get; set; }
        public string Name { get; set; } = null!;
    }

    /// <summary>
    /// Shared reply for both moves and renames. Message is always filled in and shown to the
    /// player.
    /// </summary>
    private sealed class AnimalRelocationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = null!;
    }
}
