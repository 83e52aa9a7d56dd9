// Stand-in for the game's carpenter menu: the permission checks before moving or demolishing a building.
using StardewValley.Buildings;

namespace StardewValley.Menus
{
    public partial class CarpenterMenu
    {
        private bool BuilderBusy() => Game1.netWorldState.Value.Builders.ContainsKey(this.Builder) || Game1.locations.Any(l => l.buildings.Any(b => b.owner.Value == Game1.player.UniqueMultiplayerID && b.isUnderConstruction()));

        private bool MayMove(Building building)
        {
            if (this.hasPermissionsToMove(building))
                return true;
            Game1.addHUDMessage(new HUDMessage("You don't have permission to move this building.", HUDMessage.error_type));
            return false;
        }

        private void Demolish(Building? building)
        {
            if (building == null)
                return;
            if (!this.CanDemolishThis(building))
            {
                Game1.addHUDMessage(new HUDMessage("You can't demolish this building.", HUDMessage.error_type));
                return;
            }
            this.TargetLocation.buildings.Remove(building);
            Game1.addHUDMessage(new HUDMessage($"Demolished the {building.buildingType.Value}."));
        }
    }
}
