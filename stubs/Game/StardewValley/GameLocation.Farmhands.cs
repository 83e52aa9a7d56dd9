// Stand-in for the game's locations: the lists, queries and dialogue that HomesteadFarmhands uses.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI.Framework;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public partial class GameLocation
    {
        public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);

        public readonly NetCollection<Furniture> furniture = new();
        public readonly NetCollection<Warp> warps = new();
        public readonly NetCollection<ResourceClump> resourceClumps = new();
        public readonly NetCollection<Debris> debris = new();
        public readonly NetLongDictionary<FarmAnimal, NetRef<FarmAnimal>> animals = new();
        public Event? currentEvent;
        public afterQuestionBehavior? afterQuestion;

        public OverlaidDictionary Objects => this.objects;

        public virtual string GetLocationContextId() => "Default";
        /// <summary>
        /// In this stub, this reads the global season, so every location has winter at the same
        /// time; the game asks for the location's own season.
        /// </summary>
        public bool IsWinterHere() => Game1.currentSeason == "winter";
        public bool isFarmBuildingInterior() => this is AnimalHouse;
        public bool isWaterTile(int xTile, int yTile) => this.doesTileHaveProperty(xTile, yTile, "Water", "Back") != null;
        public virtual bool checkForEvents() => this.PlayFirstUnseenEvent();

        /// <summary>
        /// In this stub, only IsFarm or a name containing "Greenhouse" decides, and deniedMessage
        /// is always null; the game also applies the location's and the crop's planting rules.
        /// </summary>
        public bool CanPlantSeedsHere(string itemId, int tileX, int tileY, bool isGardenPot, out string deniedMessage)
        {
            deniedMessage = null!;
            return this.IsFarm || this.Name.Contains("Greenhouse");
        }

        public virtual void OnHarvestedForage(Farmer who, Object forage) { }

        public static Object? GetHayFromAnySilo(GameLocation currentLocation)
        {
            Farm farm = currentLocation as Farm ?? Game1.getFarm();
            if (farm.piecesOfHay.Value <= 0)
                return null;
            farm.piecesOfHay.Value--;
            return ItemRegistry.Create<Object>("(O)178");
        }

        /// <summary>Shows a question with numbered answers; the host program's answer command calls afterQuestion.</summary>
        public void createQuestionDialogue(string question, Response[] answerChoices, afterQuestionBehavior afterDialogueBehavior, NPC? speaker = null)
        {
            this.afterQuestion = afterDialogueBehavior;
            HostOutput.Print("Question", question);
            for (int i = 0; i < answerChoices.Length; i++)
                HostOutput.Print("Question", $"{i + 1}. {answerChoices[i].responseText} ({answerChoices[i].responseKey})");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void draw(SpriteBatch b) { }
    }

    public partial class Farm
    {
        public readonly NetInt piecesOfHay = new();
        public readonly NetBool greenhouseUnlocked = new();

        public int GetHayCapacity() => this.buildings.Where(b => b.daysOfConstructionLeft.Value <= 0).Sum(b => b.GetData()?.HayCapacity ?? 0);

        /// <summary>Stores hay in the silos; returns how much didn't fit.</summary>
        public int tryToAddHay(int num)
        {
            int added = Math.Min(num, Math.Max(0, this.GetHayCapacity() - this.piecesOfHay.Value));
            this.piecesOfHay.Value += added;
            return num - added;
        }

        public IEnumerable<FarmAnimal> getAllFarmAnimals()
            => this.animals.Values.Concat(this.buildings.Select(b => b.indoors.Value).OfType<AnimalHouse>().SelectMany(h => h.animals.Values)).ToList();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(SpriteBatch b) => base.draw(b);
    }

    public partial class Response(string responseKey, string responseText)
    {
        public string responseKey = responseKey;
        public string responseText = responseText;
    }

    public partial class AnimalHouse : GameLocation
    {
        public readonly NetCollection<long> animalsThatLiveHere = new();

        public AnimalHouse() { }

        public AnimalHouse(string mapPath, string name) : base(mapPath, name) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void feedAllAnimals()
        {
            foreach (FarmAnimal animal in this.animals.Values.Where(a => a.fullness.Value < 255))
                if (GetHayFromAnySilo(this.GetParentLocation() ?? this) != null)
                    animal.fullness.Value = 255;
        }
    }

    public partial class SlimeHutch : GameLocation
    {
        public SlimeHutch() { }

        public SlimeHutch(string mapPath, string name) : base(mapPath, name) { }
    }
}
