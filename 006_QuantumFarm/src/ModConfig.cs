/*
 * User-editable settings for the mod, each property starting at its default value.
 */
using StardewModdingAPI;

namespace QuantumFarm
{
    public sealed class ModConfig
    {
        public int MaxHomesteads { get; set; } = 12;
        public int TeleporterPrice { get; set; } = 15000;
        public int TeleporterSpriteIndex { get; set; } = 152;
        public string HomesteadMapType { get; set; } = "Maps/QuantumFarm_Homestead1";
        public bool RemoveDefaultBuildings { get; set; } = true;
        public bool AllowBuildingPlacement { get; set; } = true;
        /// <summary>
        /// Stored as the enum member's name string, so the default is the text of
        /// HomesteadAccessLevel.Visitors rather than its numeric value.
        /// </summary>
        public string DefaultAccessLevel { get; set; } = HomesteadAccessLevel.Visitors.ToString();
        public bool RemoveMainFarmGreenhouse { get; set; } = true;
        public bool EnableAdminTool { get; set; } = true;
        public SButton AdminToolKey { get; set; } = SButton.F8;
        public SButton HostSoloModeKey { get; set; } = SButton.F9;
        public int ReadyRosterPollTicks { get; set; } = 60;
    }
}
