using System.Linq;
using StardewValley;
using StardewValley.Objects;

namespace HomesteadFarmhands;

internal static class FarmhandSpecialOrderProgress
{
	/// <summary>
	/// Reports only the newly collected quantity to the team's special orders,
	/// then marks the item and its stackable siblings as already collected.
	/// </summary>
	internal static bool RecordAnimalProductCollection(
		Farmer owner,
		Chest harvest,
		Item item,
		int stack )
	{
		var collectedStack = FarmhandSpecialOrderPolicy.GetNewCollectionCount(
			stack,
			item.HasBeenInInventory );
		if ( collectedStack <= 0 )
		{
			return false;
		}

		var matching = harvest.Items.Where( stored => stored is not null
			&& ( (object)stored == item
			|| stored.canStackWith( item ) ) ).ToList();
		var originalStack = item.Stack;
		try
		{
			item.Stack = collectedStack;
			foreach ( var order in owner.team.specialOrders )
			{
				order.onItemCollected?.Invoke( owner, item );
			}
		}
		finally
		{
			item.Stack = originalStack;
			item.HasBeenInInventory = true;
			foreach ( var sibling in matching )
			{
				sibling.HasBeenInInventory = true;
			}
		}
		return true;
	}
}
