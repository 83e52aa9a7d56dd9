// Stand-in for the game's ready checks: a named check lists the online farmers it needs and who is ready.
namespace StardewValley
{
    public partial class NetReady
    {
        private enum ReadyState { NotReady, Ready, Locked }

        public void SetLocalReady(string checkName, bool ready)
        {
            if (!this.ReadyChecks.TryGetValue(checkName, out ReadyCheck? check))
            {
                this.ReadyChecks[checkName] = check = new ReadyCheck();
                check.RequiredFarmers.AddRange(Game1.getOnlineFarmers().Select(farmer => farmer.UniqueMultiplayerID));
            }
            check.ReadyStates[Game1.player.UniqueMultiplayerID] = ready ? ReadyState.Ready : ReadyState.NotReady;
        }
    }
}
