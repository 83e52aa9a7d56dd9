// Stand-in for the game's modData dictionary: string keys and values kept on items, locations, buildings and characters.
using Netcode;

namespace StardewValley.Mods
{
    public partial class ModDataDictionary : NetStringDictionary<string, NetString>
    {
        public void CopyFrom(IEnumerable<KeyValuePair<string, string>> pairs) { foreach (var pair in pairs.ToList()) this[pair.Key] = pair.Value; }
    }
}
