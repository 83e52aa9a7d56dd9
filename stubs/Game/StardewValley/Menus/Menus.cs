// Stand-in for the game's smaller menus and components that the parts open, patch or inspect.
namespace StardewValley.Menus
{
    public partial class ClickableTextureComponent { }

    public partial class TextBox { }

    public partial class LevelUpMenu : IClickableMenu { }

    public partial class ReadyCheckDialog : IClickableMenu { }

    public partial class ShippingMenu : IClickableMenu { }

    public partial class AnimalQueryMenu : IClickableMenu { }

    public partial class PurchaseAnimalsMenu : IClickableMenu { }

    public partial class CharacterCustomization : IClickableMenu { }

    public partial class SaveGameMenu : IClickableMenu { }

    public partial class ShopMenu : IClickableMenu { }
}
