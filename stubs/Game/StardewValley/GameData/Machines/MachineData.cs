// Stand-in for the game's machine data (Data/Machines).
namespace StardewValley.GameData.Machines
{
    public partial class MachineData
    {
        public List<MachineOutputRule>? OutputRules { get; set; }
    }

    public partial class MachineOutputRule
    {
        public string Id { get; set; } = "";
        public List<MachineOutputTriggerRule>? Triggers { get; set; }
    }

    public partial class MachineOutputTriggerRule
    {
        public string Id { get; set; } = "";
        public MachineOutputTrigger Trigger { get; set; } = MachineOutputTrigger.ItemPlacedInMachine;
    }

    [Flags]
    public enum MachineOutputTrigger { None = 0, ItemPlacedInMachine = 1, OutputCollected = 2, MachinePutDown = 4, DayUpdate = 8 }
}
