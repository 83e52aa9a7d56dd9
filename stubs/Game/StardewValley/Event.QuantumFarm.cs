// QuantumFarm's additions to the game's events: festivals, exit location and the host actions of the intro events.
using System.Runtime.CompilerServices;

namespace StardewValley
{
    public partial class Event
    {
        public bool isFestival;
        public string? exitLocation;
        public int exitX, exitY;

        public static string[] SplitPreconditions(string preconditions) => preconditions.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        public void setExitLocation(string location, int x, int y) => (this.exitLocation, this.exitX, this.exitY) = (location, x, y);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void exitEvent()
        {
            Game1.CurrentEvent = null;
            DelayedAction.functionAfterDelay(() => { if (this.exitLocation != null) Game1.warpFarmer(this.exitLocation, this.exitX, this.exitY, false); }, 0);
        }

        /// <summary>
        /// These bodies are empty here and read nothing from the reader, while the game's host
        /// actions read the player's choice from it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void hostActionChooseCave(Farmer who, BinaryReader reader) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void hostActionNamePet(Farmer who, BinaryReader reader) { }
    }
}
