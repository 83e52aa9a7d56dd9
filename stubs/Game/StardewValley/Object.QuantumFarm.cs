// QuantumFarm's additions to the game's items and objects: flags, the kinds of debris objects and the trash/drop/ship rules.
using System.Runtime.CompilerServices;
using Netcode;

namespace StardewValley
{
    public partial class Item
    {
        public bool specialItem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool canBeTrashed() => !this.specialItem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool canBeDropped() => !this.specialItem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool canBeShipped() => false;
    }

    public partial class Object
    {
        public const int FishCategory = -4;

        public bool CanBeGrabbed, CanBeSetDown = true;
        public int SpecialVariable, shakeTimer;
        private string? customDisplayName;

        public string displayName { get => this.customDisplayName ?? this.DisplayName; set => this.customDisplayName = value; }
        public bool IsWeeds() => this.Name == "Weeds";

        /// <summary>A farm totem takes the player to the farm, in front of the farmhouse.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool totemWarpForReal(Farmer who)
        {
            // Only the farm totem warps here, straight and without animation, while the game also
            // handles other totems.
            if (this.QualifiedItemId != "(O)688")
                return false;
            Microsoft.Xna.Framework.Point door = Game1.getFarm().GetMainFarmHouseEntry();
            Game1.warpFarmer("Farm", door.X, door.Y, false);
            return true;
        }
    }

    public partial class Debris
    {
        public readonly NetString itemId = new();
        public Item? item;
    }

    public partial class Crop
    {
        /// <summary>
        /// Only the day counter rises; the state is ignored, and the phase, watering and death
        /// checks of the game are skipped.
        /// </summary>
        public void newDay(int state) => this.dayOfCurrentPhase.Value++;
    }

    public static partial class ItemRegistry
    {
        public static bool Exists(string itemId) => HasData(itemId);
        public static ItemTypeDefinitions.ParsedItemData GetDataOrErrorItem(string itemId) => HasData(itemId) ? GetData(itemId)! : new ItemTypeDefinitions.ParsedItemData("(O)Error", "Error Item") { IsErrorItem = true };
    }
}

namespace StardewValley
{
    public partial class Object : Netcode.INetObject<Netcode.INetSerializable>
    {
        public Netcode.INetSerializable NetFields => this.itemId;
        public int GetRadiusForScarecrow() => this.Name.Contains("Deluxe") ? 17 : 9;
    }

    public static partial class DataLoader
    {
        public static List<GameData.ModFarmType> AdditionalFarms(LocalizedContentManager content) => content.Load<List<GameData.ModFarmType>>("Data/AdditionalFarms");
        public static List<GameData.FishPonds.FishPondData> FishPondData(LocalizedContentManager content) => content.Load<List<GameData.FishPonds.FishPondData>>("Data/FishPondData");
    }

    public partial class Farmer
    {
        public bool UsingTool { get; set; }
    }

    public partial class Game1
    {
        public static Events.FarmEvent? farmEvent;
        public static bool eventOver, warpingForForcedRemoteEvent;
    }

    public partial class GameLocation
    {
        public void createQuestionDialogue(string question, Response[] answerChoices, string dialogKey) => this.createQuestionDialogue(question, answerChoices, (who, answer) => this.answerDialogueAction(dialogKey + "_" + answer, Array.Empty<string>()));
    }
}

namespace Netcode
{
    public partial class NetDictionary<TKey, TValue, TField, TSerialDict, TSelf>
    {
        public void MoveFrom(NetDictionary<TKey, TValue, TField, TSerialDict, TSelf> other)
        {
            foreach (var pair in other.Pairs)
                this[pair.Key] = pair.Value;
            other.Clear();
        }
    }
}
