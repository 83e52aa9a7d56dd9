// Stand-in for SMAPI's event groups and event args: handlers are kept per args type and raised by the host program.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Objects;

namespace StardewModdingAPI.Enums
{
    public enum LoadStage { None, CreatedBasicInfo, CreatedInitialLocations, CreatedLocations, SaveParsed, SaveLoadedBasicInfo, SaveAddedLocations, SaveLoadedLocations, Preloaded, Loaded, Ready, ReturningToTitle }
}

namespace StardewModdingAPI.Events
{
    public interface IGameLoopEvents
    {
        event EventHandler<GameLaunchedEventArgs> GameLaunched;
        event EventHandler<UpdateTickingEventArgs> UpdateTicking;
        event EventHandler<UpdateTickedEventArgs> UpdateTicked;
        event EventHandler<SaveCreatedEventArgs> SaveCreated;
        event EventHandler<SaveLoadedEventArgs> SaveLoaded;
        event EventHandler<SavingEventArgs> Saving;
        event EventHandler<SavedEventArgs> Saved;
        event EventHandler<DayStartedEventArgs> DayStarted;
        event EventHandler<DayEndingEventArgs> DayEnding;
        event EventHandler<TimeChangedEventArgs> TimeChanged;
        event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle;
    }

    public interface IInputEvents { event EventHandler<ButtonPressedEventArgs> ButtonPressed; }
    public interface IPlayerEvents { event EventHandler<WarpedEventArgs> Warped; event EventHandler<InventoryChangedEventArgs> InventoryChanged; }
    public interface IDisplayEvents { event EventHandler<RenderedWorldEventArgs> RenderedWorld; event EventHandler<RenderedHudEventArgs> RenderedHud; event EventHandler<MenuChangedEventArgs> MenuChanged; }
    public interface IContentEvents { event EventHandler<AssetRequestedEventArgs> AssetRequested; event EventHandler<AssetsInvalidatedEventArgs> AssetsInvalidated; }
    public interface IMultiplayerEvents { event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived; event EventHandler<PeerConnectedEventArgs> PeerConnected; event EventHandler<PeerDisconnectedEventArgs> PeerDisconnected; }
    public interface ISpecializedEvents { event EventHandler<LoadStageChangedEventArgs> LoadStageChanged; }
    public interface IWorldEvents
    {
        event EventHandler<ObjectListChangedEventArgs> ObjectListChanged;
        event EventHandler<BuildingListChangedEventArgs> BuildingListChanged;
        event EventHandler<FurnitureListChangedEventArgs> FurnitureListChanged;
        event EventHandler<DebrisListChangedEventArgs> DebrisListChanged;
        event EventHandler<ChestInventoryChangedEventArgs> ChestInventoryChanged;
    }

    public interface IModEvents
    {
        IGameLoopEvents GameLoop { get; }
        IInputEvents Input { get; }
        IPlayerEvents Player { get; }
        IDisplayEvents Display { get; }
        IContentEvents Content { get; }
        IMultiplayerEvents Multiplayer { get; }
        ISpecializedEvents Specialized { get; }
        IWorldEvents World { get; }
    }

    public class GameLaunchedEventArgs : EventArgs { }
    public class SaveCreatedEventArgs : EventArgs { }
    public class SaveLoadedEventArgs : EventArgs { }
    public class SavingEventArgs : EventArgs { }
    public class SavedEventArgs : EventArgs { }
    public class DayStartedEventArgs : EventArgs { }
    public class DayEndingEventArgs : EventArgs { }
    public class ReturnedToTitleEventArgs : EventArgs { }

    public class TimeChangedEventArgs(int oldTime, int newTime) : EventArgs
    {
        public int OldTime { get; } = oldTime;
        public int NewTime { get; } = newTime;
    }

    public class UpdateTickingEventArgs(uint ticks) : EventArgs
    {
        public uint Ticks { get; } = ticks;
    }

    public class UpdateTickedEventArgs(uint ticks) : EventArgs
    {
        public uint Ticks { get; } = ticks;
        public bool IsOneSecond => this.Ticks % 60 == 0;
        public bool IsMultipleOf(uint number) => this.Ticks % number == 0;
    }

    public class ButtonPressedEventArgs(SButton button, ICursorPosition cursor) : EventArgs
    {
        public SButton Button { get; } = button;
        public ICursorPosition Cursor { get; } = cursor;
        /// <summary>
        /// True only for the button that raised this event, unlike SMAPI's IsDown, which reports
        /// whether the given button is held in the current input state.
        /// </summary>
        public bool IsDown(SButton button) => button == this.Button;
    }

    public class WarpedEventArgs(Farmer player, GameLocation oldLocation, GameLocation newLocation) : EventArgs
    {
        public Farmer Player { get; } = player;
        public GameLocation OldLocation { get; } = oldLocation;
        public GameLocation NewLocation { get; } = newLocation;
        public bool IsLocalPlayer => this.Player == Game1.player;
    }

    public class InventoryChangedEventArgs(Farmer player, IEnumerable<Item> added, IEnumerable<Item> removed) : EventArgs
    {
        public Farmer Player { get; } = player;
        public IEnumerable<Item> Added { get; } = added;
        public IEnumerable<Item> Removed { get; } = removed;
        /// <summary>
        /// Always empty here, unlike SMAPI, which lists the items whose stack size changed.
        /// </summary>
        public IEnumerable<ItemStackSizeChange> QuantityChanged { get; } = Array.Empty<ItemStackSizeChange>();
        public bool IsLocalPlayer => this.Player == Game1.player;
    }

    public class ItemStackSizeChange(Item item, int oldSize, int newSize)
    {
        public Item Item { get; } = item;
        public int OldSize { get; } = oldSize;
        public int NewSize { get; } = newSize;
    }

    public class RenderedWorldEventArgs(SpriteBatch spriteBatch) : EventArgs
    {
        public SpriteBatch SpriteBatch { get; } = spriteBatch;
    }

    public class RenderedHudEventArgs(SpriteBatch spriteBatch) : EventArgs
    {
        public SpriteBatch SpriteBatch { get; } = spriteBatch;
    }

    public class MenuChangedEventArgs(StardewValley.Menus.IClickableMenu? oldMenu, StardewValley.Menus.IClickableMenu? newMenu) : EventArgs
    {
        public StardewValley.Menus.IClickableMenu? OldMenu { get; } = oldMenu;
        public StardewValley.Menus.IClickableMenu? NewMenu { get; } = newMenu;
    }

    public class AssetsInvalidatedEventArgs(IEnumerable<IAssetName> names) : EventArgs
    {
        public IReadOnlySet<IAssetName> Names { get; } = names.ToHashSet();
        public IReadOnlySet<IAssetName> NamesWithoutLocale => this.Names;
    }

    public class ModMessageReceivedEventArgs(string fromModId, long fromPlayerId, string type, string json) : EventArgs
    {
        public string FromModID { get; } = fromModId;
        public long FromPlayerID { get; } = fromPlayerId;
        public string Type { get; } = type;
        public TModel ReadAs<TModel>() => Newtonsoft.Json.JsonConvert.DeserializeObject<TModel>(json)!;
    }

    public class PeerConnectedEventArgs(IMultiplayerPeer peer) : EventArgs
    {
        public IMultiplayerPeer Peer { get; } = peer;
    }

    public class PeerDisconnectedEventArgs(IMultiplayerPeer peer) : EventArgs
    {
        public IMultiplayerPeer Peer { get; } = peer;
    }

    public class LoadStageChangedEventArgs(LoadStage oldStage, LoadStage newStage) : EventArgs
    {
        public LoadStage OldStage { get; } = oldStage;
        public LoadStage NewStage { get; } = newStage;
    }

    public class ObjectListChangedEventArgs(GameLocation location, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> added, IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> Added { get; } = added;
        public IEnumerable<KeyValuePair<Vector2, StardewValley.Object>> Removed { get; } = removed;
        public bool IsCurrentLocation => this.Location == Game1.currentLocation;
    }

    public class BuildingListChangedEventArgs(GameLocation location, IEnumerable<StardewValley.Buildings.Building> added, IEnumerable<StardewValley.Buildings.Building> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<StardewValley.Buildings.Building> Added { get; } = added;
        public IEnumerable<StardewValley.Buildings.Building> Removed { get; } = removed;
    }

    public class FurnitureListChangedEventArgs(GameLocation location, IEnumerable<Furniture> added, IEnumerable<Furniture> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<Furniture> Added { get; } = added;
        public IEnumerable<Furniture> Removed { get; } = removed;
    }

    public class DebrisListChangedEventArgs(GameLocation location, IEnumerable<Debris> added, IEnumerable<Debris> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<Debris> Added { get; } = added;
        public IEnumerable<Debris> Removed { get; } = removed;
    }

    public class ChestInventoryChangedEventArgs(Chest chest, GameLocation location, IEnumerable<Item> added, IEnumerable<Item> removed) : EventArgs
    {
        public Chest Chest { get; } = chest;
        public GameLocation Location { get; } = location;
        public IEnumerable<Item> Added { get; } = added;
        public IEnumerable<Item> Removed { get; } = removed;
    }

    public enum AssetEditPriority { Early = -1000, Default = 0, Late = 1000 }
    public enum AssetLoadPriority { Low = -1000, Medium = 0, High = 1000, Exclusive = int.MaxValue }

    public class AssetRequestedEventArgs : EventArgs
    {
        internal readonly List<(Func<object> Load, AssetLoadPriority Priority)> Loads = new();
        internal readonly List<(Action<IAssetData> Edit, AssetEditPriority Priority)> Edits = new();
        private readonly Mod? mod;

        public AssetRequestedEventArgs(IAssetName name, Type dataType, Mod? mod)
        {
            this.Name = name;
            this.DataType = dataType;
            this.mod = mod;
        }

        public IAssetName Name { get; }
        public IAssetName NameWithoutLocale => this.Name;
        public Type DataType { get; }

        /// <summary>
        /// onBehalfOf is discarded here and in LoadFrom, whereas SMAPI records it so the change is
        /// credited to that content pack.
        /// </summary>
        public void Edit(Action<IAssetData> apply, AssetEditPriority priority = AssetEditPriority.Default, string? onBehalfOf = null)
            => this.Edits.Add((apply, priority));

        public void LoadFrom(Func<object> load, AssetLoadPriority priority, string? onBehalfOf = null)
            => this.Loads.Add((load, priority));

        public void LoadFromModFile<TAsset>(string relativePath, AssetLoadPriority priority) where TAsset : notnull
        {
            Mod owner = this.mod ?? throw new InvalidOperationException("No mod raised this request.");
            this.Loads.Add((() => owner.Helper.ModContent.Load<TAsset>(relativePath), priority));
        }
    }
}

namespace StardewModdingAPI.Framework
{
    using StardewModdingAPI.Events;

    /// <summary>The handlers that one mod registered, keyed by event args type; raised by the host for every mod in load order.</summary>
    public class ModEvents : IModEvents, IGameLoopEvents, IInputEvents, IPlayerEvents, IDisplayEvents, IContentEvents, IMultiplayerEvents, ISpecializedEvents, IWorldEvents
    {
        public static readonly List<ModEvents> All = new();
        private readonly Dictionary<Type, Delegate?> handlers = new();

        public ModEvents(Mod mod, IMonitor monitor)
        {
            this.Mod = mod;
            this.Monitor = monitor;
            All.Add(this);
        }

        public Mod Mod { get; }
        public IMonitor Monitor { get; }

        public IGameLoopEvents GameLoop => this;
        public IInputEvents Input => this;
        public IPlayerEvents Player => this;
        public IDisplayEvents Display => this;
        public IContentEvents Content => this;
        public IMultiplayerEvents Multiplayer => this;
        public ISpecializedEvents Specialized => this;
        public IWorldEvents World => this;

        private void Add<T>(EventHandler<T> handler) => this.handlers[typeof(T)] = Delegate.Combine(this.handlers.GetValueOrDefault(typeof(T)), handler);
        private void Remove<T>(EventHandler<T> handler) => this.handlers[typeof(T)] = Delegate.Remove(this.handlers.GetValueOrDefault(typeof(T)), handler);

        /// <summary>Raise an event for every mod, logging a handler's exception as SMAPI does.</summary>
        public static void Raise<T>(T args)
        {
            // Handlers run in the order the mods were registered, and each mod's handlers in
            // subscription order. SMAPI also sorts handlers by an EventPriority attribute, which
            // is not read here.
            foreach (ModEvents events in All.ToArray())
                events.RaiseOne(args);
        }

        /// <summary>Raise an event for this mod alone.</summary>
        public void RaiseOne<T>(T args)
        {
            if (this.handlers.GetValueOrDefault(typeof(T)) is not EventHandler<T> handler)
                return;
            foreach (EventHandler<T> single in handler.GetInvocationList().Cast<EventHandler<T>>())
            {
                try
                {
                    single(null, args);
                }
                catch (Exception ex)
                {
                    this.Monitor.Log($"This mod failed in the {typeof(T).Name.Replace("EventArgs", "")} event. Technical details:\n{ex}", LogLevel.Error);
                }
            }
        }

        public event EventHandler<GameLaunchedEventArgs> GameLaunched { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<UpdateTickingEventArgs> UpdateTicking { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<UpdateTickedEventArgs> UpdateTicked { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<SaveCreatedEventArgs> SaveCreated { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<SaveLoadedEventArgs> SaveLoaded { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<SavingEventArgs> Saving { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<SavedEventArgs> Saved { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<DayStartedEventArgs> DayStarted { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<DayEndingEventArgs> DayEnding { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<TimeChangedEventArgs> TimeChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<ReturnedToTitleEventArgs> ReturnedToTitle { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<ButtonPressedEventArgs> ButtonPressed { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<WarpedEventArgs> Warped { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<InventoryChangedEventArgs> InventoryChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<RenderedWorldEventArgs> RenderedWorld { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<RenderedHudEventArgs> RenderedHud { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<MenuChangedEventArgs> MenuChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<AssetRequestedEventArgs> AssetRequested { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<AssetsInvalidatedEventArgs> AssetsInvalidated { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<PeerConnectedEventArgs> PeerConnected { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<PeerDisconnectedEventArgs> PeerDisconnected { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<LoadStageChangedEventArgs> LoadStageChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<ObjectListChangedEventArgs> ObjectListChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<BuildingListChangedEventArgs> BuildingListChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<FurnitureListChangedEventArgs> FurnitureListChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<DebrisListChangedEventArgs> DebrisListChanged { add => this.Add(value); remove => this.Remove(value); }
        public event EventHandler<ChestInventoryChangedEventArgs> ChestInventoryChanged { add => this.Add(value); remove => this.Remove(value); }
    }
}
