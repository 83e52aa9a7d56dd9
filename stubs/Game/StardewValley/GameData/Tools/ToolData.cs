// Stand-in for the game's tool data (Data/Tools).
namespace StardewValley.GameData.Tools
{
    public partial class ToolData
    {
        public string? ClassName { get; set; }
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public string? Texture { get; set; }
        public int SpriteIndex { get; set; }
        public int MenuSpriteIndex { get; set; } = -1;
        public int AttachmentSlots { get; set; } = -1;
        public int UpgradeLevel { get; set; }
        public bool CanBeLostOnDeath { get; set; }
    }
}
