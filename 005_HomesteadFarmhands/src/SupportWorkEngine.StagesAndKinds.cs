/*
 * Declares the private enumerations that the partial SupportWorkEngine class uses to name each
 * helper's trip stage or chosen task: crabber and grower stages, and gardener and rancher task
 * kinds.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Monsters;
using StardewValley.TerrainFeatures;

namespace HomesteadFarmhands
{
    internal sealed partial class SupportWorkEngine
    {
        /// <summary>
        /// Values are numbered from zero in declared order, so a default CrabberStage is
        /// DepartingHome, and reordering members changes any stored number.
        /// </summary>
        private enum CrabberStage
        {
            DepartingHome,
            TravelingToPot,
            BetweenPots,
            ServicingPot,
            LeavingForNextLocation,
            LeavingForHome,
            ReturningHome
        }
        internal enum GardenerTaskKind
        {
            Debris,
            LooseTreeSeed,
            LooseForage,
            FenceRepair,
            WildSeedling,
            MachineOutput,
            FruitTree,
            TreeMoss,
            ClearGround,
            MowGrass,
            ShineFloor
        }
        private enum GrowerStage { Outbound, Inside, Returning, WaitingAtLodge }
        private enum RancherTaskKind
        {
            AnimalCare,
            AnimalProduce,
            IndoorProduct,
            OutdoorProduct,
            SlimeTrough,
            SiloGrass
        }
    }
}
