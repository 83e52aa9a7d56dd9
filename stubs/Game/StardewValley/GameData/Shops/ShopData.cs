// Stand-in for the game's shop data (Data/Shops).
namespace StardewValley.GameData.Shops
{
    public partial class ShopData
    {
        public List<ShopItemData> Items { get; set; } = new();
    }

    public partial class ShopItemData
    {
        public string? Id { get; set; }
        public string? ItemId { get; set; }
    }
}
