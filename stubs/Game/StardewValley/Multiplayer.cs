// Stand-in for the game's multiplayer messages: a global chat info message is printed as a chat line.
using StardewModdingAPI.Framework;

namespace StardewValley
{
    public partial class Multiplayer
    {
        public void globalChatInfoMessage(string messageKey, params string[] args) => HostOutput.Print("Chat", $"{messageKey}: {string.Join(" | ", args)}");
    }
}
