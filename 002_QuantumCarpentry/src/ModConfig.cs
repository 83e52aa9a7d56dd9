/*
 * Holds settings read from config.json by ModEntry. The initialisers supply the defaults, which
 * also apply after a menu reset.
 */
namespace QuantumCarpentry
{
    public class ModConfig
    {
        public bool AllowConcurrentUpgrades { get; set; } = false;
        public bool ShowConstructionNotifications { get; set; } = true;
        public bool EnableDebugLogging { get; set; } = false;
        public bool EnableTestingMode { get; set; } = false; // Set to true for single-player testing
        public bool UseChestMaterials { get; set; } = true;
    }
}
