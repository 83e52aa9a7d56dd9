// QuantumFarm's additions to the game's delayed actions.
namespace StardewValley
{
    public partial class DelayedAction
    {
        public static DelayedAction functionAfterDelay(Action func, int delay) => fadeAfterDelay(func, delay);
        /// <summary>
        /// Location and pitch are ignored, unlike the game.
        /// </summary>
        public static DelayedAction playSoundAfterDelay(string soundName, int delay, GameLocation? location = null, int pitch = -1) => fadeAfterDelay(() => Game1.playSound(soundName), delay);
        public static DelayedAction screenFlashAfterDelay(float intensity, int delay, string sound = "") => fadeAfterDelay(() => Game1.flashAlpha = intensity, delay);
    }
}
