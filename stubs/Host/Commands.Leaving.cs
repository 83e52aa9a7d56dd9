// The host program's commands for a farmhand leaving the game (the repeating day's offline owners) and a location that tonight's day update misses.
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        /// <summary>Locations that the coming night's day update leaves out, once.</summary>
        public static readonly HashSet<string> SkipDayUpdate = new();

        private void AddLeavingCommands()
        {
            this.Add("leave", "leave <player>: the farmhand on the last split screen leaves; they stay in the save, offline", a => Leave(ScreenOf(a[0])));
            this.Add("skipdayupdate", "skipdayupdate <location>: tonight's day update misses the location, as when the game finished its day before the overnight synchronization", a => SkipDayUpdate.Add(a[0]));
        }

        private static void Leave(int id)
        {
            if (id == 0 || id != screens.Count - 1)
                throw new InvalidOperationException("Only the farmhand on the last split screen can leave.");
            ScreenHost.SwitchTo(0);
            Farmer farmhand = screens[id].Player;
            long playerId = farmhand.UniqueMultiplayerID;
            screens.RemoveAt(id);
            ScreenHost.ScreenCount = screens.Count;
            Game1.otherFarmers.Remove(playerId);
            HostOutput.Print("Player", $"{farmhand.Name} (id {playerId}) left the game.");
            ModEvents.Raise(new PeerDisconnectedEventArgs(new MultiplayerHelper.Peer(playerId, false, true, true, id)));
        }
    }
}
