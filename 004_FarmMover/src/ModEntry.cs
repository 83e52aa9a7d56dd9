/*
 * Adds a Farm Mover big craftable that, used on a farm, opens the game's carpenter menu in move
 * mode for that farm. Asset events register its item data and texture. The button handler checks
 * the held item and the menu set-up before opening the menu, and GetApi hands out one validation
 * object. Given each building's original tile, building point lists and construction records are
 * shifted to the new positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.BigCraftables;
using StardewValley.Menus;

namespace FarmMover
{
	/// <summary>The Farm Mover: an item that opens the game's building-move menu for the farm it is used on.</summary>
	public sealed class ModEntry : Mod
	{
		/// <summary>
		/// Data key of the big craftable; the held item is matched against it with the (BC) prefix.
		/// </summary>
		private const string ItemId = "org.draronex.farmmoever_FarmMover";
		private const string TextureName = "LooseSprites/org.draronex.farmmoever";
		/// <summary>
		/// Building modData keys whose values are point lists of the form x,y;x,y.
		/// </summary>
		private const string GrowerPerimeterKey = "garnovex.HomesteadFarmhands/Zone/Grower";
		private const string GrowerTargetKey = "garnovex.HomesteadFarmhands/Target/Grower";

		private FarmMoverValidationApi? api;

		public override void Entry(IModHelper helper)
		{
			helper.Events.Content.AssetRequested += OnAssetRequested;
			helper.Events.Input.ButtonPressed += OnButtonPressed;
		}

		public override object GetApi()
		{
			// Created on first request and reused afterwards.
			return api ??= new FarmMoverValidationApi(this);
		}

		/// <summary>Checks, without moving anything, that the move entry point can open its menu for this farm.</summary>
		internal bool ValidateMoveCapability(Farm farm)
		{
			// A menu is built but never shown. The check passes only when the farm is the instance
			// registered under its name and the menu targets it, is on the farm and is set to
			// Move.
			CarpenterMenu menu = CreateMoveMenu(farm);
			return Game1.getLocationFromName(farm.NameOrUniqueName) == farm
				&& menu.TargetLocation == farm
				&& menu.onFarm
				&& menu.Action == CarpenterMenu.CarpentryAction.Move;
		}

		/// <summary>Points the grower zones and the construction records at the buildings' new tiles.</summary>
		internal void ReconcileMovedBuildingReferences(Farm farm, Dictionary<Building, Point> originalTiles)
		{
			foreach (Building building in farm.buildings)
			{
				foreach (string key in new[] { GrowerPerimeterKey, GrowerTargetKey })
				{
					if (building.modData.TryGetValue(key, out string? points))
						building.modData[key] = string.Join(";", ParsePoints(points).Select(point => FollowMove(point, originalTiles)).Select(point => $"{point.X},{point.Y}"));
				}
			}

			HashSet<Building> recorded = [];
			// Records are visited in ordinal key order, so when several match one building's old
			// tile the lowest key is kept and the rest are removed.
			foreach (KeyValuePair<string, BuilderData> pair in Game1.netWorldState.Value.Builders.Pairs
				.Where(pair => pair.Value.buildingLocation.Value == farm.NameOrUniqueName)
				.OrderBy(pair => pair.Key, StringComparer.Ordinal))
			{
				// With no match, FirstOrDefault yields a pair with a null key, and the record is
				// left unchanged.
				Building? building = originalTiles.FirstOrDefault(entry => entry.Value == pair.Value.buildingTile.Value).Key;
				if (building is null)
					continue;
				if (!recorded.Add(building))
				{
					Game1.netWorldState.Value.Builders.Remove(pair.Key);
					continue;
				}
				pair.Value.buildingTile.Value = new Point(building.tileX.Value, building.tileY.Value);
			}
		}

		/// <summary>Reads "x,y;x,y" points, skipping blank and malformed ones.</summary>
		internal static IEnumerable<Point> ParsePoints(string? value)
		{
			foreach (string token in (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] coordinates = token.Split(',', StringSplitOptions.TrimEntries);
				if (coordinates.Length == 2 && int.TryParse(coordinates[0], out int x) && int.TryParse(coordinates[1], out int y))
					yield return new Point(x, y);
			}
		}

		/// <summary>Moves a point inside a building's old area by the same offset as the building.</summary>
		private static Point FollowMove(Point point, Dictionary<Building, Point> originalTiles)
		{
			foreach ((Building building, Point original) in originalTiles)
			{
				// Rectangle.Contains excludes the right and bottom edges, so a width-3 building at
				// X 10 covers X 10 to 12; the first matching building wins.
				if (new Rectangle(original.X, original.Y, building.tilesWide.Value, building.tilesHigh.Value).Contains(point))
					return new Point(point.X + building.tileX.Value - original.X, point.Y + building.tileY.Value - original.Y);
			}
			return point;
		}

		private static CarpenterMenu CreateMoveMenu(Farm farm)
		{
			CarpenterMenu menu = new CarpenterMenu("Robin", farm) { Action = CarpenterMenu.CarpentryAction.Move };
			menu.setUpForBuildingPlacement();
			return menu;
		}

		private void OnAssetRequested(object? sender, AssetRequestedEventArgs e)
		{
			if (e.NameWithoutLocale.IsEquivalentTo("Data/BigCraftables"))
			{
				e.Edit(asset => asset.AsDictionary<string, BigCraftableData>().Data[ItemId] = new BigCraftableData
				{
					Name = "Farm Mover",
					DisplayName = "Farm Mover",
					Description = "Use it on a farm to move that farm's buildings.",
					Texture = TextureName,
					SpriteIndex = 0,
				});
			}
			else if (e.NameWithoutLocale.IsEquivalentTo(TextureName))
			{
				e.LoadFromModFile<Texture2D>("assets/FarmMover.png", AssetLoadPriority.Exclusive);
			}
		}

		private void OnButtonPressed(object? sender, ButtonPressedEventArgs e)
		{
			if (!Context.IsPlayerFree || !e.Button.IsActionButton() || Game1.player.ActiveItem?.QualifiedItemId != "(BC)" + ItemId)
				return;
			if (Game1.currentLocation is Farm farm && ValidateMoveCapability(farm))
			{
				// Suppressing the button keeps the game from also handling the press.
				Helper.Input.Suppress(e.Button);
				Game1.activeClickableMenu = CreateMoveMenu(farm);
			}
		}
	}
}
