// Stand-in for the game's content manager: the current language.
namespace StardewValley
{
    public partial class LocalizedContentManager
    {
        public enum LanguageCode { en, ja, ru, zh, pt, es, de, th, fr, ko, it, tr, hu, mod }

        public static LanguageCode CurrentLanguageCode { get; set; } = LanguageCode.en;
    }
}
