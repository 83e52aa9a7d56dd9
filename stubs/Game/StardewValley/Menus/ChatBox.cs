// Stand-in for the game's chat box: each message is printed as a chat line.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;

namespace StardewValley.Menus
{
    public partial class ChatBox
    {
        public void addMessage(string message, Color color) => HostOutput.Print("Chat", message);
    }
}
