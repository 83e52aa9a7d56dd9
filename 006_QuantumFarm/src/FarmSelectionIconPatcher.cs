/*
 * Adds a Harmony postfix to the character-creation menu's farm-type button refresh. The postfix
 * makes the button named ModFarm_FrontierFarm draw the whole 44x40 top-left region of its texture
 * at scale 2, in place of the source rectangle the refresh assigned. IsApplied lets callers check,
 * by Harmony ID, whether this postfix is registered.
 */
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Menus;

namespace QuantumFarm
{
    /// <summary>
    /// Gives the expanded Frontier option its source-sized 4x4 icon.
    /// </summary>
    internal static class FarmSelectionIconPatcher
    {
        private const string ButtonName = "ModFarm_FrontierFarm";
        private const int IconWidth = 11 * 4;
        private const int IconHeight = 10 * 4;
        private const float IconScale = 2f;

        internal static void ApplyPatches(Harmony harmony)
        {
            harmony.Patch(
                original: AccessTools.Method(typeof(CharacterCustomization), nameof(CharacterCustomization.RefreshFarmTypeButtons)),
                prefix: null,
                postfix: new HarmonyMethod(typeof(FarmSelectionIconPatcher), nameof(AfterRefreshFarmTypeButtons)));
        }

        private static void AfterRefreshFarmTypeButtons(CharacterCustomization __instance)
        {
            foreach (ClickableTextureComponent button in __instance.farmTypeButtons)
            {
                if (!string.Equals(button.name, ButtonName, System.StringComparison.Ordinal))
                    continue;

                // A null texture, or one smaller than 44x40, is left alone, so the new source
                // rectangle never reaches past the texture's edge.
                if (button.texture is not { Width: >= IconWidth, Height: >= IconHeight })
                    continue;

                var fullTexture = new Rectangle(0, 0, IconWidth, IconHeight);
                button.sourceRect = fullTexture;
                // Both the current and starting rectangles and both scales are set, so the values
                // the button resets to match the new icon.
                button.startingSourceRect = fullTexture;
                button.baseScale = IconScale;
                button.scale = IconScale;
            }
        }

        internal static bool IsApplied(string harmonyId)
        {
            Patches patches = Harmony.GetPatchInfo(
                AccessTools.Method(typeof(CharacterCustomization), nameof(CharacterCustomization.RefreshFarmTypeButtons)));

            // Matches only postfixes that are owned by the given ID and declared in this class.
            // Missing patch info yields false.
            return patches?.Postfixes?.Any(patch =>
                patch.owner == harmonyId &&
                patch.PatchMethod.DeclaringType == typeof(FarmSelectionIconPatcher)) == true;
        }
    }
}
