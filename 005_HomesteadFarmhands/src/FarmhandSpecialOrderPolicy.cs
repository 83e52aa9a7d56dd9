using System;

namespace HomesteadFarmhands;

internal static class FarmhandSpecialOrderPolicy
{
	/// <summary>
	/// An item that has already been in an inventory adds nothing newly collected.
	/// </summary>
	internal static int GetNewCollectionCount( int stack, bool hasBeenInInventory )
	{
		return hasBeenInInventory ? 0 : Math.Max( 0, stack );
	}
}
