/*
 * Tracks and draws walking farmhand avatars for worker houses, reading each worker's assigned
 * role, location, start, target and phase from the building's mod data. Update creates, moves or
 * drops avatars for the current screen, and UpdateCrabbers handles the crabber slot separately so
 * it can follow its route into non-farm locations. The draw methods only paint avatars that Update
 * already placed, and they record draw-time details that GetMovementSnapshots later reports.
 * Avatar state is kept per split-screen player, while loaded textures are shared by all screens.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Network;
using StardewValley.Objects;

namespace HomesteadFarmhands;

internal sealed class WorkerRenderer
{
    private readonly IMonitor monitor;
    private readonly IModHelper helper;
    /// <summary>
    /// Read for MaximumBuildingDetourTiles when planning regular farm routes.
    /// </summary>
    private readonly ModConfig config;
    private readonly BuildingManager buildings;
    /// <summary>
    /// Supplies the speed multiplier applied to every avatar's per-call movement.
    /// </summary>
    private readonly WorkerRuntimeSettings runtime;
    /// <summary>
    /// One avatar dictionary per local screen, keyed by building key plus "|" plus worker slot, so
    /// each split-screen player moves and draws only the avatars for the location that screen is
    /// viewing.
    /// </summary>
    private readonly PerScreen<Dictionary<string, AvatarState>> screenAvatars = new(() => new Dictionary<string, AvatarState>(StringComparer.Ordinal));
    private Dictionary<string, AvatarState> avatars => this.screenAvatars.Value;
    /// <summary>
    /// Textures are cached by appearance Id with case-insensitive keys and shared across screens,
    /// so workers with the same appearance load the asset once.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new(StringComparer.OrdinalIgnoreCase);

    public WorkerRenderer(IModHelper helper, IMonitor monitor, ModConfig config, BuildingManager buildings, WorkerRuntimeSettings runtime)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.config = config;
        this.buildings = buildings;
        this.runtime = runtime;
    }
    /// <summary>
    /// Advances the avatars relevant to this screen by one step; the draw methods only read the
    /// positions stored here, so they show whatever the latest Update produced.
    /// </summary>
    public void Update()
    {
        if (!Context.IsWorldReady)
            return;
        // Farm-side walking only happens while this screen is on a farm; crabbers are still
        // updated afterwards wherever the player stands.
        if (Game1.currentLocation is Farm farm)
        {
            foreach (Building building in farm.buildings.Where(FarmhandData.IsWorkerHouse))
            {
                foreach (string worker in FarmhandData.WorkerSlots)
                {
                    string key = FarmhandData.GetBuildingKey(building) + "|" + worker;
                    // The assigned capability counts here only if it exactly matches one of the
                    // legacy roles; any other value yields null and the avatar is removed.
                    string? role = FarmhandData.LegacyRoles.FirstOrDefault(capability =>
                        string.Equals(building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(worker)), capability,
                            StringComparison.Ordinal));
                    if (!FarmhandData.IsPaidToday(building, worker) || role == null)
                    {avatars.Remove(key); continue;}
                    // Crabber avatars are left untouched here, not removed, because UpdateCrabbers
                    // owns that key and moves it between locations.
                    if (role == "Crabber")
                        continue;
                    // An empty location keeps the role on its home farm; a location naming some
                    // other place removes the avatar so it is not drawn here.
                    string? locationName = building.modData.GetValueOrDefault(FarmhandData.RoleLocationKey(role));
                    if (!string.IsNullOrWhiteSpace(locationName) &&
                        !string.Equals(locationName, farm.NameOrUniqueName, StringComparison.Ordinal))
                    {
                        avatars.Remove(key);
                        continue;
                    }
                    string? phase = building.modData.GetValueOrDefault(FarmhandData.RolePhaseKey(role));
                    // Gardeners appear only in phases the visibility logic accepts; once removed,
                    // the avatar is recreated at the front door when it becomes visible again.
                    if (role == "Gardener" && !SupportWorkerVisibilityLogic.ShouldRenderGardener(phase))
                    {avatars.Remove(key); continue;}
                    // Without a saved target the worker lines up beside the front door by slot
                    // index: index 0 stands one tile left of the door tile, index 1 on it, index 2
                    // one tile right.
                    Point exterior = WorkerRoutePlanner.GetFrontDoorPoint(building);
                    Point target = FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleTargetKey(role)), out Point savedTarget)
                        ? savedTarget
                        : new Point(exterior.X + Array.IndexOf(FarmhandData.WorkerSlots, worker) - 1, exterior.Y);
                    // A new avatar starts at the front door, converted from tiles to pixels by
                    // Game1.tileSize, and walks to its target from there.
                    if (!avatars.TryGetValue(key, out AvatarState? avatar))
                    {
                        avatar = CreateAvatar(building, worker, exterior.ToVector2() * Game1.tileSize, farm.NameOrUniqueName);
                        avatars[key] = avatar;
                    }
                    // Gardeners and Ranchers use the constrained route planner; other roles use
                    // the regular route with the configured building detour limit.
                    MoveAlongRoute(avatar, farm, target, role is "Gardener" or "Rancher");
                }
            }
            // Second pass: workers from houses on other farms whose role location is this farm;
            // they need both a saved start and target, and appear at the start point rather than
            // at a door.
            foreach ((Farm houseFarm, Building building) in this.buildings.GetWorkerHouses())
            {
                if (houseFarm == farm)
                    continue;
                foreach (string worker in FarmhandData.WorkerSlots)
                {
                    string? role = building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(worker));
                    string key = FarmhandData.GetBuildingKey(building) + "|" + worker;
                    if (role == "Crabber")
                        continue;
                    if (role == null ||
                        !string.Equals(building.modData.GetValueOrDefault(FarmhandData.RoleLocationKey(role)), farm.NameOrUniqueName, StringComparison.Ordinal) ||
                        !FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleStartKey(role)), out Point start) ||
                        !FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleTargetKey(role)), out Point target))
                    {avatars.Remove(key); continue;}
                    // An avatar tracked for a different location is replaced, so a worker arriving
                    // from elsewhere starts fresh at its planned start tile.
                    if (!avatars.TryGetValue(key, out AvatarState? avatar) ||
                        !string.Equals(avatar.LocationName, farm.NameOrUniqueName, StringComparison.Ordinal))
                    {
                        avatar = CreateAvatar(building, worker, start.ToVector2() * Game1.tileSize, farm.NameOrUniqueName);
                        avatars[key] = avatar;
                    }
                    MoveAlongRoute(avatar, farm, target, role is "Gardener" or "Rancher");
                }
            }
        }
        this.UpdateCrabbers();
    }
    /// <summary>
    /// Handles at most one crabber per building, the first slot whose capability is exactly
    /// "Crabber", and runs on any location, not just farms.
    /// </summary>
    private void UpdateCrabbers()
    {
        foreach ((Farm farm, Building building) in this.buildings.GetWorkerHouses())
        {
            string? worker = FarmhandData.WorkerSlots.FirstOrDefault(slot => string.Equals(building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(slot)), "Crabber", StringComparison.Ordinal));
            if (worker == null)
                continue;
            string key = FarmhandData.GetBuildingKey(building) + "|" + worker;
            string? phase = building.modData.GetValueOrDefault(FarmhandData.RolePhaseKey("Crabber"));
            string? location = building.modData.GetValueOrDefault(FarmhandData.RoleLocationKey("Crabber"));
            // The crabber is dropped when unpaid, in a phase the visibility logic hides, assigned
            // to a location other than the one on screen, or lacking a parsable start or target.
            if (!FarmhandData.IsPaidToday(building, worker) || !SupportWorkerVisibilityLogic.ShouldRenderCrabber(phase) ||
                !string.Equals(location, Game1.currentLocation.NameOrUniqueName, StringComparison.Ordinal) ||
                !FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleStartKey("Crabber")), out Point start) ||
                !FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleTargetKey("Crabber")), out Point target))
            {avatars.Remove(key); continue;}
            if (!avatars.TryGetValue(key, out AvatarState? avatar) ||
                !string.Equals(avatar.LocationName, location, StringComparison.Ordinal))
            {
                avatar = CreateAvatar(building, worker, start.ToVector2() * Game1.tileSize, location);
                avatars[key] = avatar;
            }
            // Crabbers use the location route planner against the current location, even when that
            // location is a farm.
            MoveAlongLocationRoute(avatar, Game1.currentLocation, target);
            // Once the crabber has stopped, the saved facing from mod data overrides the walk
            // direction; it is clamped into 0 to 3, so a stored 7 becomes 3.
            if (!avatar.Moving && int.TryParse(building.modData.GetValueOrDefault(FarmhandData.RoleFacingKey("Crabber")), out int crabberFacing))
                avatar.Facing = Math.Clamp(crabberFacing, 0, 3);
        }
    }
    /// <summary>
    /// Reports only the avatars tracked for the calling screen.
    /// </summary>
    public void LogAllStatuses()
    {
        if (this.avatars.Count == 0)
        {
            this.monitor.Log("Farmhand renderer status: no on-screen farmhand avatars are currently tracked.", LogLevel.Info);
            return;
        }
        foreach ((string key, AvatarState avatar) in this.avatars)
            this.LogAvatar(key, avatar);
    }
    /// <summary>
    /// Builds one diagnostic record per paid worker with a non-blank capability across all worker
    /// houses, whether or not an avatar exists on this screen; fields read from the avatar fall
    /// back to defaults when it does not.
    /// </summary>
    public IReadOnlyList<WorkerMovementSnapshot> GetMovementSnapshots()
    {
        List<WorkerMovementSnapshot> snapshots = [];
        string? currentLocation = Game1.currentLocation?.NameOrUniqueName;
        foreach ((Farm _, Building building) in this.buildings.GetWorkerHouses())
        {
            foreach (string worker in FarmhandData.WorkerSlots)
            {
                if (!FarmhandData.IsPaidToday(building, worker))
                    continue;
                string? capability = building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(worker));
                if (string.IsNullOrWhiteSpace(capability))
                    continue;
                string workerKey = FarmhandData.GetBuildingKey(building) + "|" + worker;
                this.avatars.TryGetValue(workerKey, out AvatarState? avatar);
                Point? plannedStart = FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleStartKey(capability)), out Point parsedStart) ? parsedStart : null;
                Point? plannedTarget = FarmhandData.TryParsePoint(building.modData.GetValueOrDefault(FarmhandData.RoleTargetKey(capability)), out Point parsedTarget) ? parsedTarget : null;
                string? assignedLocation = building.modData.GetValueOrDefault(FarmhandData.RoleLocationKey(capability));
                // A live avatar's route is reported as it is walked, already lacking its first
                // planned point; otherwise the route is recomputed from mod data without dropping
                // any point.
                var plannedRoute = avatar?.Route ?? GetExpectedRoute(assignedLocation, plannedStart, plannedTarget, capability);
                // DrawnRecently holds when the last draw was at most two ticks ago; the initial
                // LastDrawTick of int.MinValue / 2 keeps the subtraction from overflowing, e.g. at
                // tick 100 the difference is 1,073,741,924, far above 2.
                snapshots.Add(new WorkerMovementSnapshot
                {
                    WorkerKey = workerKey,
                    WorkerName = FarmhandData.GetWorkerName(building, worker),
                    Capability = capability,
                    Phase = building.modData.GetValueOrDefault(FarmhandData.RolePhaseKey(capability)),
                    AssignedLocation = assignedLocation,
                    PlannedStart = plannedStart,
                    PlannedTarget = plannedTarget,
                    PlannedRoute = plannedRoute,
                    HasAvatar = avatar != null,
                    VisibleOnThisScreen = avatar != null && string.Equals(avatar.LocationName, currentLocation, StringComparison.Ordinal),
                    DrawnRecently = avatar != null && Game1.ticks - avatar.LastDrawTick <= 2,
                    InViewport = avatar?.LastDrawInViewport ?? false,
                    ScreenPosition = avatar?.LastDrawScreenPosition,
                    AnimationPhase = avatar?.LastAnimationPhase ?? 0,
                    AnimationFrame = avatar?.LastAnimationFrame ?? 0,
                    AnimationOffsetY = avatar?.LastAnimationOffsetY ?? 0,
                    Facing = avatar?.Facing ?? Game1.down,
                    ActualPosition = avatar?.Position,
                    RouteIndex = avatar?.RouteIndex ?? 0,
                    RouteCount = avatar?.Route.Count ?? 0,
                    Moving = avatar?.Moving ?? false
                });
            }
        }

        return snapshots;
    }
    /// <summary>
    /// Returns an empty route when the location name is blank, either point is missing or the
    /// location cannot be found; farms pick the same planner as MoveAlongRoute, other locations the
    /// generic location route.
    /// </summary>
    private IReadOnlyList<Point> GetExpectedRoute(string? locationName, Point? start, Point? target, string capability)
    {
        if (string.IsNullOrWhiteSpace(locationName) || start == null || target == null || Game1.getLocationFromName(locationName) is not { } location)
            return [];
        if (location is Farm farm)
            return capability is "Gardener" or "Rancher"
                ? WorkerRoutePlanner.GetGardenerRoute(farm, start.Value, target.Value)
                : WorkerRoutePlanner.GetRoute(farm, start.Value, target.Value, this.config.MaximumBuildingDetourTiles);
        return WorkerRoutePlanner.GetLocationRoute(location, start.Value, target.Value);
    }
    /// <summary>
    /// Draws only while the given farm is this screen's current location; houses on this farm draw
    /// any tracked avatar, defaulting the role to "Farmer" when none is assigned.
    /// </summary>
    public void DrawFarmhands(Farm farm, SpriteBatch batch)
    {
        if (!Context.IsWorldReady || Game1.currentLocation != farm)
            return;
        foreach (Building building in farm.buildings.Where(FarmhandData.IsWorkerHouse))
        {
            foreach (string worker in FarmhandData.WorkerSlots)
            {
                string key = FarmhandData.GetBuildingKey(building) + "|" + worker;
                if (!this.avatars.TryGetValue(key, out AvatarState? avatar))
                    continue;
                string role = building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(worker)) ?? "Farmer";
                this.DrawAvatar(batch, building, worker, role, avatar);
            }
        }
        // Avatars from houses on other farms are drawn only when their tracked location is this
        // farm, matching the second pass in Update.
        foreach ((Farm houseFarm, Building building) in this.buildings.GetWorkerHouses())
        {
            if (houseFarm == farm)
                continue;
            foreach (string worker in FarmhandData.WorkerSlots)
            {
                string? role = building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(worker));
                string key = FarmhandData.GetBuildingKey(building) + "|" + worker;
                if (role != null && this.avatars.TryGetValue(key, out AvatarState? avatar) && string.Equals(avatar.LocationName, farm.NameOrUniqueName, StringComparison.Ordinal))
                    this.DrawAvatar(batch, building, worker, role, avatar);
            }
        }
    }

    /// <summary>
    /// Covers non-farm locations only, where crabbers are the avatars Update moves; farms draw
    /// through DrawFarmhands instead.
    /// </summary>
    public void DrawTravelingCrabbers(SpriteBatch batch)
    {
        if (!Context.IsWorldReady || Game1.currentLocation is Farm)
            return;
        foreach ((Farm _, Building building) in this.buildings.GetWorkerHouses())
        {
            string? worker = FarmhandData.WorkerSlots.FirstOrDefault(slot => string.Equals(building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(slot)), "Crabber", StringComparison.Ordinal));
            if (worker == null)
                continue;
            string key = FarmhandData.GetBuildingKey(building) + "|" + worker;
            if (this.avatars.TryGetValue(key, out AvatarState? avatar) && string.Equals(avatar.LocationName, Game1.currentLocation.NameOrUniqueName, StringComparison.Ordinal))
                this.DrawAvatar(batch, building, worker, "Crabber", avatar);
        }
    }
    /// <summary>
    /// Draws shadow, sprite, owner hat, held item and name at layer depths derived from the
    /// avatar's position, and records where it was drawn for GetMovementSnapshots.
    /// </summary>
    private void DrawAvatar(SpriteBatch batch, Building building, string worker, string role, AvatarState avatar)
    {
        // The sprite is drawn 32 pixels above the avatar's position; its 64 by 128 screen bounds
        // are four times the 16 by 32 frame set in CreateAvatar.
        Vector2 local = Game1.GlobalToLocal(Game1.viewport, avatar.Position - new Vector2(0, 32));
        var avatarBounds = new Rectangle((int)local.X, (int)local.Y, 64, 128);
        avatar.LastDrawTick = Game1.ticks;
        // Only records whether those bounds touch the viewport; drawing goes ahead either way.
        avatar.LastDrawInViewport = avatarBounds.Intersects(new Rectangle(0, 0, Game1.viewport.Width, Game1.viewport.Height));
        avatar.LastDrawScreenPosition = local;
        // Record the sprite's current frame for telemetry.
        avatar.LastAnimationPhase = WorkerAnimationLogic.GetDirectionalFrame(avatar.Sprite.CurrentFrame);
        avatar.LastAnimationFrame = avatar.LastAnimationPhase;
        avatar.LastAnimationOffsetY = 0;
        // Depth grows with Y so lower avatars draw over higher ones; for Y = 640 the layer is 672
        // / 10000 = 0.0672, and the clamp keeps it within SpriteBatch's 0 to 1 range.
        float avatarLayer = Math.Clamp((avatar.Position.Y + 32f) / 10000f, 0f, 1f);
        // The shadow sits 0.0001 below the sprite, and the later offsets stack name shadow, name,
        // held item and hat above it in that order.
        batch.Draw(Game1.shadowTexture, Game1.GlobalToLocal(Game1.viewport, avatar.Position + new Vector2(0, 18)), Game1.shadowTexture.Bounds, Color.White * 0.45f, 0, new Vector2(Game1.shadowTexture.Width / 2f, Game1.shadowTexture.Height / 2f), 3f, SpriteEffects.None, avatarLayer - 0.0001f);
        avatar.Sprite.draw(batch, local, avatarLayer);
        DrawOwnerHat(batch, building, avatar, local, avatarLayer + 0.0004f);
        // Farmers show the CarriedItem key, falling back to WorkerHeldItem; crabbers show the
        // first parsed cargo entry; every other role holds nothing.
        string? heldId = role == "Farmer"
            ? building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/CarriedItem") ?? building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/WorkerHeldItem")
            : role == "Crabber"
            ? CrabberLogic.ParseCargo(building.modData.GetValueOrDefault(FarmhandData.RoleCarriedItemsKey(role))).FirstOrDefault().ItemId
            : null;
        // An id the item registry does not recognize is skipped rather than drawn.
        if (!string.IsNullOrWhiteSpace(heldId) && ItemRegistry.GetData(heldId) is ParsedItemData itemData)
        {
            // The item is drawn 32 pixels square, offset 42 right and 34 down from the sprite's
            // top-left corner.
            var itemBounds = new Rectangle((int)local.X + 42, (int)local.Y + 34, 32, 32);
            batch.Draw(itemData.GetTexture(), itemBounds, itemData.GetSourceRect(), Color.White, 0f, Vector2.Zero, SpriteEffects.None, avatarLayer + 0.0003f);
        }
        string displayName = FarmhandData.GetWorkerName(building, worker);
        Vector2 nameSize = Game1.smallFont.MeasureString(displayName);
        // The name is centred over the 64-pixel-wide sprite and placed 18 pixels above it; a black
        // copy 2 pixels down and right is drawn first as a drop shadow.
        var namePosition = local + new Vector2(32 - nameSize.X / 2f, -18);
        batch.DrawString(Game1.smallFont, displayName, namePosition + Vector2.One * 2, Color.Black * 0.7f, 0f, Vector2.Zero, 1f, SpriteEffects.None, avatarLayer + 0.0001f);
        batch.DrawString(Game1.smallFont, displayName, namePosition, Color.White, 0f, Vector2.Zero, 1f, SpriteEffects.None, avatarLayer + 0.0002f);
    }

    /// <summary>
    /// Draws the hat of the farmer whose multiplayer id is stored on the building's parent farm;
    /// nothing is drawn when that id is missing or unparsable, no such farmer is found, or the
    /// farmer wears no hat.
    /// </summary>
    private void DrawOwnerHat(SpriteBatch batch, Building building, AvatarState avatar, Vector2 local, float layer)
    {
        if (!long.TryParse(this.buildings.GetParentFarm(building)?.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), out long ownerId))
            return;
        Hat? hat = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == ownerId)?.hat.Value;
        if (hat == null)
            return;
        (float hatOffsetX, float hatOffsetY) = WorkerHatLayout.GetAnchor(avatar.Facing);
        var hatOffset = new Vector2(hatOffsetX, hatOffsetY);
        // The anchor offset is looked up per facing, and the same facing is passed to the hat so
        // it turns with the avatar; snapDrawPosition aligns the result to whole pixels.
        hat.draw(batch, Utility.snapDrawPosition(local + hatOffset), 1, 1, layer, avatar.Facing);
    }
    /// <summary>
    /// Clears only the calling screen's avatars but all cached textures, which every screen shares.
    /// </summary>
    public void Reset()
    {
        avatars.Clear();
        textures.Clear();
    }
    /// <summary>
    /// Prints each worker house's payroll balance above the building's top edge, centred
    /// horizontally; N0 adds group separators and no decimals, so 12500 shows as 12,500 in an
    /// English culture.
    /// </summary>
    public void DrawExteriorLabels(SpriteBatch batch)
    {
        if (!Context.IsWorldReady || Game1.currentLocation is not Farm farm) return;
        foreach (Building building in farm.buildings.Where(FarmhandData.IsWorkerHouse))
        {
            string label = $"Remaining Funds: {FarmhandData.GetPayrollBalance(building):N0}G";
            // Measured at 1.5 times so the size matches the 1.5 scale used when drawing.
            Vector2 size = Game1.smallFont.MeasureString(label) * 1.5f;
            var position = new Vector2((building.tileX.Value + building.tilesWide.Value / 2f) * Game1.tileSize, building.tileY.Value * Game1.tileSize - 12);
            Vector2 local = Game1.GlobalToLocal(Game1.viewport, position);
            Vector2 textPosition = new(local.X - size.X / 2f, local.Y - size.Y);
            // The backdrop is padded 8 pixels left and right and 3 above and below the text.
            var backdrop = new Rectangle((int)textPosition.X - 8, (int)textPosition.Y - 3, (int)size.X + 16, (int)size.Y + 6);
            batch.Draw(Game1.staminaRect, backdrop, Color.Black * 0.68f);
            batch.DrawString(Game1.smallFont, label, textPosition + new Vector2(3, 3), Color.Black * 0.8f, 0, Vector2.Zero, 1.5f, SpriteEffects.None, 0f);
            batch.DrawString(Game1.smallFont, label, textPosition, Color.White, 0, Vector2.Zero, 1.5f, SpriteEffects.None, 0f);
        }
    }
    /// <summary>
    /// One texture per appearance id; the first worker needing an appearance loads it from the
    /// mod's content and later calls reuse it.
    /// </summary>
    private Texture2D GetTexture(Building building, string worker)
    {
        FarmhandAppearance appearance = FarmhandAppearanceCatalog.GetForWorker(worker);
        if (!textures.TryGetValue(appearance.Id, out Texture2D? texture))
        {
            texture = this.helper.ModContent.Load<Texture2D>(appearance.AssetPath);
            textures[appearance.Id] = texture;
        }
        return texture;
    }
    /// <summary>
    /// Avatars face down at creation; the given position is in pixels, and the location name
    /// decides where they are drawn and when Update replaces them.
    /// </summary>
    private AvatarState CreateAvatar(Building building, string worker, Vector2 position, string locationName)
    {
        // Four-frame walk cycles at a 175ms per-frame interval.
        var sprite = new AnimatedSprite
        {
            spriteTexture = GetTexture(building, worker),
            framesPerAnimation = WorkerAnimationLogic.FramesPerDirection,
            interval = 175f
        };
        // Each animation frame is cut from the texture as 16 by 32 pixels.
        sprite.SpriteWidth = 16;
        sprite.SpriteHeight = 32;
        sprite.loadedTexture = sprite.textureName.Value;
        sprite.CurrentFrame = 0;
        sprite.faceDirection(WorkerAnimationLogic.GetAuthoredSpriteFacing(Game1.down));
        return new AvatarState { Position = position, Facing = Game1.down, LocationName = locationName, Sprite = sprite };
    }
    /// <summary>
    /// Replans only when the target changes, so a steady target keeps the current route and index
    /// across ticks.
    /// </summary>
    private void MoveAlongLocationRoute(AvatarState avatar, GameLocation location, Point target)
    {
        if (avatar.RouteTarget != target)
        {
            // The current tile is the rounded pixel position; at (650, 300) it is tile (10, 5),
            // since 650 / 64 = 10.16 and 300 / 64 = 4.69.
            var start = new Point((int)Math.Round(avatar.Position.X / Game1.tileSize), (int)Math.Round(avatar.Position.Y / Game1.tileSize));
            // The first point of the planned route is dropped, so walking heads for the following
            // point.
            avatar.Route = WorkerRoutePlanner.GetLocationRoute(location, start, target).Skip(1).ToArray();
            avatar.RouteIndex = 0;
            avatar.RouteTarget = target;
        }
        MoveAlongCurrentRoute(avatar, target);
    }
    /// <summary>
    /// Same replanning rule as MoveAlongLocationRoute, but with the farm planners: the constrained
    /// one when the flag is set, else the regular route limited by MaximumBuildingDetourTiles.
    /// </summary>
    private void MoveAlongRoute(AvatarState avatar, Farm farm, Point target, bool constrainToVisibleWalkableArea)
    {
        if (avatar.RouteTarget != target)
        {
            var start = new Point((int)Math.Round(avatar.Position.X / Game1.tileSize), (int)Math.Round(avatar.Position.Y / Game1.tileSize));
            avatar.Route = (constrainToVisibleWalkableArea ? WorkerRoutePlanner.GetGardenerRoute(farm, start, target) : WorkerRoutePlanner.GetRoute(farm, start, target, this.config.MaximumBuildingDetourTiles)).Skip(1).ToArray();
            avatar.RouteIndex = 0; avatar.RouteTarget = target;
        }
        MoveAlongCurrentRoute(avatar, target);
    }

    /// <summary>
    /// Moves the avatar up to 3 pixels times the speed multiplier per call, following route points
    /// in order and finally the target itself; the loop keeps spending leftover distance across
    /// several points in one call.
    /// </summary>
    private void MoveAlongCurrentRoute(AvatarState avatar, Point target)
    {
        float speed = 3f * this.runtime.SpeedMultiplier;
        float movedPixels = 0f;
        avatar.Moving = false;

        // Track the movement that actually occurs this tick, and drive the sprite
        // animation with that same moved distance.
        while (speed > 0)
        {
            Vector2 destination = avatar.RouteIndex < avatar.Route.Count ? avatar.Route[avatar.RouteIndex].ToVector2() * Game1.tileSize : target.ToVector2() * Game1.tileSize;
            Vector2 delta = destination - avatar.Position;
            // Movement is one axis at a time, X before Y, so paths are L-shaped between points;
            // the distance used is the remaining X gap, or the Y gap once X is done.
            float axisDistance = Math.Abs(delta.X) > 0.01f ? Math.Abs(delta.X) : Math.Abs(delta.Y);
            // Already at this point: snap to it and advance to the next route point without
            // spending speed, or stop once the target itself is reached.
            if (axisDistance <= 0.01f)
            {
                avatar.Position = destination;
                if (avatar.RouteIndex < avatar.Route.Count)
                {
                    avatar.RouteIndex++;
                    continue;
                }
                avatar.Moving = false;
                break;
            }
            float spend = Math.Min(speed, axisDistance);
            if (Math.Abs(delta.X) > 0.01f)
            {
                avatar.Position.X += Math.Sign(delta.X) * spend;
                // Facing uses 0 up, 1 right, 2 down, 3 left.
                avatar.Facing = delta.X > 0 ? 1 : 3;
            }
            else
            {
                avatar.Position.Y += Math.Sign(delta.Y) * spend;
                avatar.Facing = delta.Y > 0 ? 2 : 0;
            }
            avatar.Moving = true;
            speed -= spend;
            movedPixels += spend;
            // Worked trace with speed 3 at (100, 64) heading for (101, 128): X needs 1, so X snaps
            // to 101 and the loop continues; Y then takes the remaining 2, ending at (101, 66)
            // with 3 pixels moved.
            if (spend >= axisDistance)
            {
                // When only X was finished, X is snapped and Y is walked next; otherwise the point
                // is reached and the index advances, or movement ends at the target.
                if (Math.Abs(delta.X) > 0.01f && Math.Abs(delta.Y) > 0.01f)
                {
                    avatar.Position.X = destination.X;
                    continue;
                }
                avatar.Position = destination;
                if (avatar.RouteIndex < avatar.Route.Count)
                    avatar.RouteIndex++;
                else
                {
                    avatar.Moving = false;
                    break;
                }
            }
        }
        // Moving reflects any distance covered this call, even if the target was reached partway
        // through.
        avatar.Moving = movedPixels > 0f;
        UpdateNativeAnimation(avatar, movedPixels);
    }

    /// <summary>
    /// Drives the sprite animation from the distance actually covered rather than from wall time
    /// alone.
    /// </summary>
    private static void UpdateNativeAnimation(AvatarState avatar, float movedPixels)
    {
        // Maps the avatar's 0 to 3 facing to the direction the sprite sheet uses before choosing
        // the animation.
        int nativeDirection = WorkerAnimationLogic.GetAuthoredSpriteFacing(avatar.Facing);
        if (movedPixels <= 0f)
        {
            // A settled worker shows its stationary frame for the current facing.
            avatar.Sprite.faceDirection(nativeDirection);
            avatar.Sprite.StopAnimation();
            return;
        }

        // Scale the animation's elapsed time by the distance actually moved.
        double spriteGameMilliseconds = WorkerAnimationLogic.GetAnimationElapsedMilliseconds(
            Game1.currentGameTime.ElapsedGameTime.TotalMilliseconds,
            movedPixels,
            3f);
        // The animation sees the real total game time but an elapsed time derived from the pixels
        // moved against the base speed of 3, so its frame timer advances by that amount.
        var spriteGameTime = new GameTime(
            Game1.currentGameTime.TotalGameTime,
            TimeSpan.FromMilliseconds(spriteGameMilliseconds));
        // Direction 3 and any other value fall through to the left-walking animation.
        switch (nativeDirection)
        {
            case 0: avatar.Sprite.AnimateUp(spriteGameTime); break;
            case 1: avatar.Sprite.AnimateRight(spriteGameTime); break;
            case 2: avatar.Sprite.AnimateDown(spriteGameTime); break;
            default: avatar.Sprite.AnimateLeft(spriteGameTime); break;
        }
    }

    /// <summary>
    /// Position is logged in tiles with two decimals; a target of none means no route has been
    /// planned yet.
    /// </summary>
    private void LogAvatar(string key, AvatarState avatar)
    {
        string target = avatar.RouteTarget is { } point ? $"{point.X},{point.Y}" : "none";
        this.monitor.Log(
            $"Farmhand avatar [{key}]: position={avatar.Position.X / Game1.tileSize:0.00},{avatar.Position.Y / Game1.tileSize:0.00}, " +
                                     $"target={target}, routeStep={avatar.RouteIndex}/{avatar.Route.Count}, moving={avatar.Moving}.",
                                 LogLevel.Info);
    }
    /// <summary>
    /// Mutable per-avatar state shared by the movement, drawing and snapshot code.
    /// </summary>
    private sealed class AvatarState
    {
        /// <summary>
        /// World position in pixels, i.e. tile coordinates times Game1.tileSize.
        /// </summary>
        public Vector2 Position;
        /// <summary>
        /// 0 up, 1 right, 2 down, 3 left, as set by MoveAlongCurrentRoute.
        /// </summary>
        public int Facing;
        public bool Moving;
        /// <summary>
        /// Null until the first plan, so the first movement call always builds a route.
        /// </summary>
        public Point? RouteTarget;
        /// <summary>
        /// Route points in tiles without the planner's first point; RouteIndex is the next point to
        /// walk to and equals Route.Count once only the target remains.
        /// </summary>
        public IReadOnlyList<Point> Route = [];
        public int RouteIndex;
        /// <summary>
        /// Location the avatar belongs to; draw methods skip it elsewhere, and several Update paths
        /// recreate it when this no longer matches.
        /// </summary>
        public string LocationName = null!;
        public AnimatedSprite Sprite = null!;
        /// <summary>
        /// Starts far in the past so DrawnRecently is false before the first draw without the
        /// subtraction overflowing.
        /// </summary>
        public int LastDrawTick = int.MinValue / 2;
        public bool LastDrawInViewport;
        public Vector2 LastDrawScreenPosition;
        public int LastAnimationPhase;
        public int LastAnimationFrame;
        public int LastAnimationOffsetY;
    }
}
