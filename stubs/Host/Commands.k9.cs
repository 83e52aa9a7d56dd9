// The host program's command for a farmhand leaving the game (the repeating day's offline owners).
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddK9Commands()
        {
            this.Add("leave", "leave <player>: the farmhand on the last split screen leaves; they stay in the save, offline", a => Leave(ScreenOf(a[0])));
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
