// Stand-in for the game's shop data (Data/Shops).
namespace StardewValley.GameData.Shops
{
    public partial class ShopData { }
}
