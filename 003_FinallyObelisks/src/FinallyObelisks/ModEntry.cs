/*
 * Mod entry point: it creates a Harmony instance keyed on the manifest id, gives
 * `MiniObeliskPatch` its logger and event hooks, then applies every `[HarmonyPatch]` class in the
 * assembly.
 */
using HarmonyLib;
using StardewModdingAPI;
using Microsoft.Xna.Framework;
using StardewValley;
using xTile.Dimensions;
using FinallyObelisks;
using StardewValley.Audio;
using StardewModdingAPI.Events;

namespace FinallyObelisks;

public class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
    {
        var harmony = new Harmony(ModManifest.UniqueID);
        
        // Pass both monitor and helper to the MiniObeliskPatch
        FinallyObelisks.MiniObeliskPatch.Initialize(Monitor, helper);
        
        harmony.PatchAll();
        
        Monitor.Log("Finally Obelisks loaded!", LogLevel.Info);
    }
}
