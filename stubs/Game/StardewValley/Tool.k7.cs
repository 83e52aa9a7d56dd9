// Stand-in for the game's tools: a tool made by its constructor has its class's item id.
namespace StardewValley
{
    public abstract partial class Tool
    {
        protected Tool() => this.ItemId = this.GetType().Name;
    }
}
