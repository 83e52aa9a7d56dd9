// Stand-in for the game's machine data (Data/Machines).
namespace StardewValley.GameData.Machines
{
    public partial class MachineData { }
}
