// Stand-in for the game's touch actions (a Back tile's TouchAction property runs the action registered under its first word)
// and its location events (entering a location plays the first unseen event of Data/Events/<location> whose preconditions pass).
using Microsoft.Xna.Framework;

namespace StardewValley
{
    public partial class GameLocation
    {
        public virtual void performTouchAction(string fullActionString, Vector2 playerStandingPosition)
        {
            string[] action = fullActionString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (action.Length > 0 && registeredTouchActions.TryGetValue(action[0], out var run))
                run(this, action, Game1.player, playerStandingPosition);
        }

        private bool PlayFirstUnseenEvent()
        {
            Dictionary<string, string> events;
            try
            {
                events = StardewModdingAPI.Framework.ContentCore.Load<Dictionary<string, string>>("Data/Events/" + this.Name);
            }
            catch (Microsoft.Xna.Framework.Content.ContentLoadException)
            {
                return false;
            }
            foreach (string key in events.Keys)
            {
                string id = Event.SplitPreconditions(key)[0];
                if (Game1.player.eventsSeen.Contains(id) || this.checkEventPrecondition(key, true) == "-1")
                    continue;
                Game1.player.eventsSeen.Add(id);
                StardewModdingAPI.Framework.HostOutput.Print("Event", $"event {id} plays at {this.NameOrUniqueName}");
                return true;
            }
            return false;
        }
    }
}
