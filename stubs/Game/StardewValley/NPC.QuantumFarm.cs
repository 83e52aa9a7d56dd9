// QuantumFarm's additions to the game's NPCs: spouses and their patio activity.
using System.Runtime.CompilerServices;
using Netcode;

namespace StardewValley
{
    public partial class NPC
    {
        public readonly NetBool shouldPlaySpousePatioAnimation = new();
        public readonly List<string> currentMarriageDialogue = new();

        public Farmer? getSpouse() => Game1.getAllFarmers().FirstOrDefault(f => f.spouse == this.Name);
        /// <summary>
        /// In this stub only the file and key are kept, joined as one string, and the gendered flag
        /// and substitutions are dropped, while the game keeps all of them in a marriage dialogue
        /// reference.
        /// </summary>
        public void addMarriageDialogue(string dialogue_file, string dialogue_key, bool gendered = false, params string[] substitutions) => this.currentMarriageDialogue.Add(dialogue_file + ":" + dialogue_key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setUpForOutdoorPatioActivity() { }
    }

    public partial class Farmer
    {
        public string? spouse;
    }
}
