// Stand-in for the game's content manager: the language and strings loaded from Strings assets.
namespace StardewValley
{
    public partial class LocalizedContentManager
    {
        public enum LanguageCode { en, ja, ru, zh, pt, es, de, th, fr, ko, it, tr, hu, mod }

        public static LanguageCode CurrentLanguageCode { get; set; } = LanguageCode.en;

        /// <summary>A string from a strings asset ("Strings\File:Key"), formatted with the given value.</summary>
        public string LoadString(string path, object sub1) => string.Format(this.Load<Dictionary<string, string>>(path[..path.IndexOf(':')])[path[(path.IndexOf(':') + 1)..]], sub1);
    }
}
