/*
 * Holds two on/off collision settings with their defaults, pet collision off and walk-through on,
 * plus the key assigned to toggle each.
 */
using StardewModdingAPI;

namespace PetSpawnLocation
{
    internal class ModConfig
    {
        public bool Pets_Collide_With_Others_Allowed { get; set; } = false;
        public bool Player_Walk_Through_Allowed { get; set; } = true;

        public SButton Player_Walk_Through_ToggleKey { get; set; } = SButton.PageUp;
        public SButton Pets_Collide_With_Others_ToggleKey { get; set; } = SButton.PageDown;
    }
}
