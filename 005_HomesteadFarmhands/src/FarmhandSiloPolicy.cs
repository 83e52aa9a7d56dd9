using System;

namespace HomesteadFarmhands;

internal static class FarmhandSiloPolicy
{
	public const string RegularScytheId = "47";
	public const string GoldenScytheId = "53";
	public const string IridiumScytheId = "66";

	/// <summary>
	/// Never harvest into the reserve needed to fill every pasture, and cut
	/// nothing once the silo is full.
	/// </summary>
	public static int GetHarvestableGrassUnits( int grassUnits, int pastureReserve, int storedHay, int siloCapacity )
	{
		if ( siloCapacity <= Math.Max( 0, storedHay ) )
		{
			return 0;
		}
		return Math.Max( 0, grassUnits - Math.Max( 0, pastureReserve ) );
	}

	public static int GetCutPower( string itemId )
	{
		return itemId switch
		{
			IridiumScytheId => 4,
			GoldenScytheId => 2,
			_ => 1
		};
	}

	public static double GetHayChance( string itemId, bool isWinter )
	{
		var baseChance = itemId switch
		{
			IridiumScytheId => 1.0,
			GoldenScytheId => 0.75,
			_ => 0.5
		};
		return isWinter ? baseChance * 0.33 : baseChance;
	}
}
