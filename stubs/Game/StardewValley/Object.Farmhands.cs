// Stand-in for the game's items and objects: the fields, categories and checks that HomesteadFarmhands uses.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.Machines;
using StardewValley.GameData.Objects;

namespace StardewValley
{
    public abstract partial class Item
    {
        public bool HasBeenInInventory { get; set; }
        public NetFields NetFields { get; } = new();

        public virtual bool HasContextTag(string tag)
            => Game1.content.Load<Dictionary<string, ObjectData>>("Data/Objects").TryGetValue(this.ItemId, out ObjectData? data) && data.ContextTags.Contains(tag);
    }

    public partial class Object
    {
        public const int fertilizerCategory = -19;
        public const int baitCategory = -21;
        public const int SeedsCategory = -74;
        public const int fragility_Strong = 2;

        public readonly NetInt fragility = new();
        public readonly NetBool questItem = new();
        public readonly NetBool showNextIndex = new();
        public readonly NetBool isSpawnedObject = new();
        public readonly NetRef<Item> lastInputItem = new();
        public readonly NetString lastOutputRuleId = new();

        public bool IsSpawnedObject { get => this.isSpawnedObject.Value; set => this.isSpawnedObject.Value = value; }
        public bool isForage() => this.Category is -79 or -81 or -80 or -75 or -23 || this.Type == "Arch";
        public bool IsBreakableStone() => this.Name == "Stone";
        public bool IsTwig() => this.Name == "Twig";
        public bool IsFenceItem() => this.Name.EndsWith("Fence");
        public bool IsTapper() => this.Name.Contains("Tapper");
        public bool IsWildTreeSapling() => this.ItemId is "292" or "309" or "310" or "311" or "891";
        public void ResetParentSheetIndex() => this.showNextIndex.Value = false;
        public MachineData? GetMachineData() => DataLoader.Machines(Game1.content).GetValueOrDefault(this.QualifiedItemId);

        /// <summary>Runs a machine rule: the output is the rule's own id as an item, ready when collected.</summary>
        public bool OutputMachine(MachineData machine, MachineOutputRule outputRule, Item inputItem, Farmer who, GameLocation location, bool probe, bool heldObjectOnly = false)
        {
            if (probe || outputRule == null)
                return outputRule != null;
            this.lastOutputRuleId.Value = outputRule.Id;
            this.lastInputItem.Value = inputItem?.getOne();
            return true;
        }

        public virtual bool performToolAction(Tool t) => false;
    }

    public static partial class DataLoader
    {
        public static Dictionary<string, string> Fish(LocalizedContentManager content) => content.Load<Dictionary<string, string>>("Data/Fish");
        public static Dictionary<string, MachineData> Machines(LocalizedContentManager content) => content.Load<Dictionary<string, MachineData>>("Data/Machines");
    }

    public static partial class MachineDataUtility
    {
        /// <summary>Finds the first rule of a machine with a trigger of the given kind.</summary>
        public static bool TryGetMachineOutputRule(Object machine, MachineData machineData, MachineOutputTrigger trigger, Item inputItem, Farmer who, GameLocation location, out MachineOutputRule rule, out MachineOutputTriggerRule triggerRule, out MachineOutputRule ruleIgnoringCount, out MachineOutputTriggerRule triggerIgnoringCount)
        {
            rule = null!;
            triggerRule = null!;
            foreach (MachineOutputRule candidate in machineData?.OutputRules ?? new())
            {
                triggerRule = candidate.Triggers?.FirstOrDefault(t => t.Trigger.HasFlag(trigger))!;
                if (triggerRule != null)
                {
                    rule = candidate;
                    break;
                }
            }
            ruleIgnoringCount = rule;
            triggerIgnoringCount = triggerRule;
            return rule != null;
        }
    }
}

namespace StardewValley.GameData.Objects
{
    public partial class ObjectData
    {
        public List<string> ContextTags { get; set; } = new();
    }
}

namespace StardewValley.GameData.Machines
{
    public partial class MachineOutputRule
    {
        public bool RecalculateOnCollect { get; set; }
    }
}

namespace Netcode
{
    public partial interface INetSerializable
    {
        bool NeedsTick => false;
        bool ChildNeedsTick => false;
    }

    public partial interface INetObject<T> where T : INetSerializable
    {
        T NetFields { get; }
    }

    public partial class NetFields : INetSerializable { }
}
