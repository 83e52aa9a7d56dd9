// Stand-in for the game's item registry: tools from Data/Tools, of the class their data names.
using StardewValley.GameData.Tools;

namespace StardewValley
{
    public static partial class ItemRegistry
    {
        private static Tool CreateTool(string id)
        {
            ToolData data = Game1.content.Load<Dictionary<string, ToolData>>("Data/Tools")[id];
            var tool = (Tool)Activator.CreateInstance(typeof(Tool).Assembly.GetType("StardewValley.Tools." + data.ClassName)!)!;
            tool.ItemId = id;
            tool.Name = data.Name;
            return tool;
        }
    }
}
