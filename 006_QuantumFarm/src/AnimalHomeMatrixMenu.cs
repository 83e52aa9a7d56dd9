/*
 * Lets a player move animal-home residents between homes of one kind and rename farm animals,
 * passing every request to AnimalRelocationManager and keeping only view state itself.
 * RefreshResidents reloads the residents and destinations for the current tab, then clamps the row
 * and column offsets. Every rectangle is derived from the menu's position and the layout
 * constants. Drawing, hovering and clicking all walk the same GetCells sequence, so a click lands
 * on what was drawn there. Cell labels and hover text ask the manager for a fresh decision on each
 * call, so they follow any change in the manager's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using DalroVel.Shared;

namespace QuantumFarm;

/// <summary>
/// The resident register of a homestead: one tab per kind of animal home. Rows are the residents
/// and columns the homes of that kind; Aquariums show up to three 4-by-2 tank boards instead.
/// Clicking a cell asks the manager to move the row's resident there. A selected barn or coop
/// animal can be renamed from the bottom row.
/// </summary>
internal sealed class AnimalHomeMatrixMenu : IClickableMenu
{
    /// <summary>
    /// The grid begins at Padding plus LabelWidth from the left and at Padding plus TabHeight plus
    /// HeaderHeight from the top, which is 352 px across and 160 px down inside the menu.
    /// </summary>
    private const int Padding = 32;
    private const int TabHeight = 48;
    private const int HeaderHeight = 80;
    private const int RowHeight = 48;
    private const int LabelWidth = 320;
    private const int ColumnWidth = 132;
    private const int BoardWidth = 168;
    private const int BoardGap = 8;
    /// <summary>
    /// Caps how many aquarium boards are counted when working out how many fit.
    /// </summary>
    private const int MaxBoards = 3;
    private const int TankHeight = 64;
    /// <summary>
    /// Tab clicks map to this array by index, and the Tab key cycles through it in this order.
    /// </summary>
    private static readonly AnimalHomeMatrixNavigation.BuildingGroup[] Tabs =
    [
        AnimalHomeMatrixNavigation.BuildingGroup.Coops,
        AnimalHomeMatrixNavigation.BuildingGroup.Barns,
        AnimalHomeMatrixNavigation.BuildingGroup.Aquariums,
        AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches,
        AnimalHomeMatrixNavigation.BuildingGroup.Other,
    ];

    private readonly AnimalRelocationManager Manager;
    private readonly Farm Farm;
    /// <summary>
    /// Lives as long as the menu, so slime row order is kept across refreshes and tab switches.
    /// </summary>
    private readonly Dictionary<string, int> SlimeRows = new();
    private readonly TextBox NameBox;
    private AnimalHomeMatrixNavigation.BuildingGroup Group;
    private IReadOnlyList<HomesteadResident> Residents = [];
    private IReadOnlyList<HomesteadResidentDestination> Destinations = [];
    /// <summary>
    /// The selection is held by signature rather than by row index, so it survives a reload that
    /// reorders or shrinks the list.
    /// </summary>
    private string? SelectedSignature;
    /// <summary>
    /// Index of the first shown resident row; ColumnOffset is the first shown home, or the first
    /// shown board on the aquarium tab.
    /// </summary>
    private int RowOffset;
    private int ColumnOffset;
    private string HoverText = "";

    /// <summary>
    /// An animal without a home passes null to GetBuildingGroup. The chained constructor already
    /// selected the first resident, so this sets the animal's id as the selection and refreshes
    /// again to scroll it into view.
    /// </summary>
    internal AnimalHomeMatrixMenu(AnimalRelocationManager manager, Farm farm, FarmAnimal animal)
        : this(manager, farm, AnimalHomeMatrixNavigation.GetBuildingGroup(animal.home?.buildingType.Value))
    {
        SelectedSignature = animal.myID.Value.ToString();
        RefreshResidents();
    }

    /// <summary>
    /// The menu is centred in the UI viewport, with a size that shrinks on small screens.
    /// </summary>
    internal AnimalHomeMatrixMenu(AnimalRelocationManager manager, Farm farm, AnimalHomeMatrixNavigation.BuildingGroup group)
        : base(MenuLayout.Center(Game1.uiViewport.Width, MenuWidth()), MenuLayout.Center(Game1.uiViewport.Height, MenuHeight()), MenuWidth(), MenuHeight(), true)
    {
        Manager = manager;
        Farm = farm;
        Group = group;
        NameBox = new TextBox(null, null, Game1.smallFont, Game1.textColor);
        RefreshResidents();
    }

    /// <summary>Reloads residents and homes for the current tab, keeping the selection and slime row positions.</summary>
    internal void RefreshResidents()
    {
        var residents = Manager.GetResidents(Farm, Group);
        Residents = Group == AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches
            ? AnimalHomeMatrixNavigation.PreserveRowOrder(residents, resident => resident.Signature, SlimeRows)
            : residents;
        Destinations = Manager.GetDestinations(Farm, Group);
        // If the selected resident is gone, the first resident becomes selected, or nothing when
        // the tab is empty.
        if (Residents.All(resident => resident.Signature != SelectedSignature))
            SelectedSignature = Residents.FirstOrDefault()?.Signature;

        // A selected row outside the visible window becomes the top row: with 10 visible rows,
        // offset 0 and selection 12, the offset becomes 12 before ClampOffset runs with a zero
        // step.
        var selected = Residents.ToList().FindIndex(resident => resident.Signature == SelectedSignature);
        if (selected >= 0 && (selected < RowOffset || selected >= RowOffset + VisibleRows))
            RowOffset = selected;
        RowOffset = AnimalHomeMatrixNavigation.ClampOffset(RowOffset, 0, Residents.Count, VisibleRows);
        ColumnOffset = AnimalHomeMatrixNavigation.ClampOffset(ColumnOffset, 0, ColumnCount, VisibleColumnCount);
    }

    /// <summary>
    /// Hit tests run in order (close button, tabs, row labels, cells, rename) and the first match
    /// ends the click.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        if (upperRightCloseButton?.containsPoint(x, y) == true)
        {
            exitThisMenu(playSound);
            return;
        }

        for (var index = 0; index < Tabs.Length; index++)
        {
            if (TabBounds(index).Contains(x, y))
            {
                SelectTab(index);
                return;
            }
        }

        for (var row = 0; row < VisibleRows && RowOffset + row < Residents.Count; row++)
        {
            if (RowBounds(row).Contains(x, y))
            {
                Select(Residents[RowOffset + row]);
                return;
            }
        }

        // Cells with no resident ignore clicks. A matrix cell moves its own row's resident, while
        // an aquarium tank moves the selected resident.
        foreach (var (bounds, resident, destination) in GetCells())
        {
            if (resident is not null && bounds.Contains(x, y))
            {
                Manager.RequestMove(resident, Farm, destination);
                return;
            }
        }

        // Sends whatever the text box holds when Rename is clicked; any checks on the name are
        // left to the manager.
        if (Selected is { Kind: HomesteadResidentKind.FarmAnimal } animal && RenameBounds.Contains(x, y))
            Manager.RequestRename(animal, Farm, NameBox.Text);
    }

    public override void receiveKeyPress(Keys key)
    {
        // While the name box has focus, every key except Escape is ignored here, so typing doesn't
        // switch tabs or scroll columns.
        if (NameBox.Selected && key != Keys.Escape)
            return;

        switch (key)
        {
            case Keys.Tab:
                // Moves to the next tab index through WrapIndex with a step of 1 over the tab
                // count.
                SelectTab(MenuLayout.WrapIndex(Array.IndexOf(Tabs, Group), 1, Tabs.Length));
                break;
            case Keys.Left:
                ColumnOffset = AnimalHomeMatrixNavigation.ClampOffset(ColumnOffset, -1, ColumnCount, VisibleColumnCount);
                break;
            case Keys.Right:
                ColumnOffset = AnimalHomeMatrixNavigation.ClampOffset(ColumnOffset, 1, ColumnCount, VisibleColumnCount);
                break;
            default:
                base.receiveKeyPress(key);
                break;
        }
    }

    public override void receiveScrollWheelAction(int direction)
    {
        // A positive wheel direction scrolls up one row and any other value scrolls down one.
        RowOffset = AnimalHomeMatrixNavigation.ClampOffset(RowOffset, direction > 0 ? -1 : 1, Residents.Count, VisibleRows);
    }

    public override void performHoverAction(int x, int y)
    {
        // Cleared first so the tooltip disappears once the pointer leaves every cell.
        HoverText = "";
        foreach (var (bounds, resident, destination) in GetCells())
        {
            if (bounds.Contains(x, y))
            {
                HoverText = Manager.GetDestinationLabel(destination);
                if (resident is not null)
                    HoverText += "\n" + resident.DisplayName + ": " + Manager.GetLocalDecision(resident, Farm, destination);
                return;
            }
        }
    }

    public override void draw(SpriteBatch b)
    {
        // Dims the whole screen with black at half opacity behind the dialogue box.
        b.Draw(Game1.fadeToBlackRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.Black * 0.5f);
        Game1.drawDialogueBox(xPositionOnScreen, yPositionOnScreen, width, height, false, true);
        for (var index = 0; index < Tabs.Length; index++)
        {
            var tab = TabBounds(index);
            // Tabs other than the active one are drawn at 45% opacity.
            b.DrawString(Game1.smallFont, TabName(Tabs[index]), new Vector2(tab.X + 8, tab.Y + 8), Game1.textColor * (Tabs[index] == Group ? 1f : 0.45f));
        }

        foreach (var (bounds, destination) in GetHeaders())
        {
            b.DrawString(Game1.smallFont, Manager.GetDestinationTitle(destination), new Vector2(bounds.X, bounds.Y), Game1.textColor);
            b.DrawString(Game1.smallFont, Manager.GetDestinationDetails(destination), new Vector2(bounds.X, bounds.Y + bounds.Height / 2), Game1.textColor);
        }

        for (var row = 0; row < VisibleRows && RowOffset + row < Residents.Count; row++)
        {
            var resident = Residents[RowOffset + row];
            var color = resident.SlimeTier is { } tier ? SlimeResidentVisual.GetTierTint(tier) : Game1.textColor;
            var label = (resident.Signature == SelectedSignature ? "> " : "") + resident.DisplayType + ": " + resident.DisplayName;
            b.DrawString(Game1.smallFont, label, new Vector2(RowBounds(row).X, RowBounds(row).Y + 8), color);
        }

        foreach (var (bounds, resident, destination) in GetCells())
        {
            // Cells with a tank index show it counted from 1, and cells with a negative index get
            // no number. Trim removes the leading space that the decision word adds when no number
            // comes first.
            var text = destination.TankIndex >= 0 ? (destination.TankIndex + 1).ToString() : "";
            if (resident is not null)
            {
                text += Manager.GetLocalDecision(resident, Farm, destination) switch
                {
                    AnimalRelocationDecision.Allowed => " Move",
                    AnimalRelocationDecision.AlreadyHome => " Home",
                    _ => " -",
                };
            }
            b.DrawString(Game1.smallFont, text.Trim(), new Vector2(bounds.X + 8, bounds.Y + 8), Game1.textColor);
        }

        if (Selected is { Kind: HomesteadResidentKind.FarmAnimal })
        {
            NameBox.X = xPositionOnScreen + Padding;
            NameBox.Y = RenameBounds.Y;
            NameBox.Draw(b);
            b.DrawString(Game1.smallFont, "Rename", new Vector2(RenameBounds.X + 8, RenameBounds.Y + 8), Game1.textColor);
        }

        // The base menu is drawn after the content so the close button sits on top, with the
        // tooltip and cursor drawn last.
        base.draw(b);
        if (HoverText.Length > 0)
            drawHoverText(b, HoverText, Game1.smallFont);
        drawMouse(b);
    }

    /// <summary>
    /// Width is 1200 at most, otherwise the viewport minus 64: a 1000 px viewport gives a 936 px
    /// menu.
    /// </summary>
    private static int MenuWidth() => Math.Min(1200, Game1.uiViewport.Width - 64);

    private static int MenuHeight() => Math.Min(720, Game1.uiViewport.Height - 64);

    private static string TabName(AnimalHomeMatrixNavigation.BuildingGroup group) => group switch
    {
        AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches => "Slime Hutches",
        _ => group.ToString(),
    };

    private HomesteadResident? Selected => Residents.FirstOrDefault(resident => resident.Signature == SelectedSignature);

    private bool IsAquarium => Group == AnimalHomeMatrixNavigation.BuildingGroup.Aquariums;

    private List<StardewValley.Buildings.Building> Boards => Destinations.Select(destination => destination.Building).Distinct().ToList();

    private int GridLeft => xPositionOnScreen + Padding + LabelWidth;

    private int GridTop => yPositionOnScreen + Padding + TabHeight + HeaderHeight;

    private int GridWidth => width - Padding * 2 - LabelWidth;

    /// <summary>
    /// Rows that fit once padding, tabs, header and the bottom rename row are taken off, never
    /// fewer than one. A 720 px menu gives (720 − 64 − 48 − 80 − 48) / 48 = 10 rows.
    /// </summary>
    private int VisibleRows => Math.Max(1, (height - Padding * 2 - TabHeight - HeaderHeight - RowHeight) / RowHeight);

    private int ColumnCount => IsAquarium ? Boards.Count : Destinations.Count;

    private int VisibleColumnCount => IsAquarium
        ? AnimalHomeMatrixNavigation.VisibleAquariumBoards(GridWidth, BoardWidth, BoardGap, Math.Min(MaxBoards, Boards.Count))
        : AnimalHomeMatrixNavigation.VisibleColumns(GridWidth, ColumnWidth, Destinations.Count);

    /// <summary>
    /// The rename button sits in the menu's bottom row at the grid's left edge, with the name box
    /// drawn at the same height.
    /// </summary>
    private Rectangle RenameBounds => new(GridLeft, yPositionOnScreen + height - Padding - RowHeight, ColumnWidth, RowHeight - 4);

    private Rectangle TabBounds(int index)
    {
        // Tabs split the inner width equally with integer division: a 1200 px menu gives 1136 / 5
        // = 227 px per tab, drawn 8 px narrower.
        var tabWidth = (width - Padding * 2) / Tabs.Length;
        return new Rectangle(xPositionOnScreen + Padding + index * tabWidth, yPositionOnScreen + Padding, tabWidth - 8, TabHeight - 4);
    }

    private Rectangle RowBounds(int row) => new(xPositionOnScreen + Padding, GridTop + row * RowHeight, LabelWidth - 8, RowHeight - 4);

    /// <summary>
    /// The board count is floored at 1 to avoid dividing by zero. With a GridWidth of 816 and three
    /// boards, each board is (816 − 16) / 3 = 266 px wide.
    /// </summary>
    private int BoardPixelWidth(int boards) => (GridWidth - BoardGap * (boards - 1)) / Math.Max(1, boards);

    private void SelectTab(int index)
    {
        // Selection, scroll offsets and name-box focus are reset before the reload, so the new tab
        // opens on its first resident.
        Group = Tabs[index];
        SelectedSignature = null;
        RowOffset = 0;
        ColumnOffset = 0;
        NameBox.Selected = false;
        RefreshResidents();
    }

    private void Select(HomesteadResident resident)
    {
        // Selecting a farm animal focuses the name box, fills it with the animal's name and routes
        // the keyboard to it. Any other kind of resident takes focus away from the box.
        SelectedSignature = resident.Signature;
        NameBox.Selected = resident.Kind == HomesteadResidentKind.FarmAnimal;
        if (NameBox.Selected)
        {
            NameBox.Text = resident.Animal?.displayName ?? resident.DisplayName;
            Game1.keyboardDispatcher.Subscriber = NameBox;
        }
    }

    /// <summary>Column headers: one per visible home, or one per visible Aquarium board.</summary>
    private IEnumerable<(Rectangle Bounds, HomesteadResidentDestination Destination)> GetHeaders()
    {
        var visible = VisibleColumnCount;
        if (!IsAquarium)
        {
            for (var column = 0; column < visible && ColumnOffset + column < Destinations.Count; column++)
                yield return (new Rectangle(GridLeft + column * ColumnWidth, GridTop - HeaderHeight, ColumnWidth - 4, HeaderHeight - 4), Destinations[ColumnOffset + column]);
            yield break;
        }

        // Each board's header shows the first destination found for that board's building.
        var boards = Boards;
        var boardWidth = BoardPixelWidth(visible);
        for (var board = 0; board < visible && ColumnOffset + board < boards.Count; board++)
            yield return (new Rectangle(GridLeft + board * (boardWidth + BoardGap), GridTop - HeaderHeight, boardWidth, HeaderHeight - 4), Destinations.First(destination => destination.Building == boards[ColumnOffset + board]));
    }

    /// <summary>
    /// Clickable cells. In the matrix each visible row meets each visible home; on Aquarium boards
    /// each tank sits at its 4-by-2 position and moves the selected fish population.
    /// </summary>
    private IEnumerable<(Rectangle Bounds, HomesteadResident? Resident, HomesteadResidentDestination Destination)> GetCells()
    {
        var visible = VisibleColumnCount;
        if (!IsAquarium)
        {
            for (var row = 0; row < VisibleRows && RowOffset + row < Residents.Count; row++)
                for (var column = 0; column < visible && ColumnOffset + column < Destinations.Count; column++)
                    yield return (new Rectangle(GridLeft + column * ColumnWidth, GridTop + row * RowHeight, ColumnWidth - 4, RowHeight - 4), Residents[RowOffset + row], Destinations[ColumnOffset + column]);
            yield break;
        }

        // Tank cells are placed by their row and column on the board. Column 2 on a 266 px board
        // starts 2 × 266 / 4 = 133 px in. Every tank carries the selected resident, so a click on
        // any tank moves that one population.
        var boards = Boards;
        var boardWidth = BoardPixelWidth(visible);
        var selected = Selected;
        for (var board = 0; board < visible && ColumnOffset + board < boards.Count; board++)
        {
            foreach (var tank in Destinations.Where(destination => destination.Building == boards[ColumnOffset + board]))
            {
                var (row, column) = AnimalHomeMatrixNavigation.GetAquariumTankPosition(tank.TankIndex);
                var left = GridLeft + board * (boardWidth + BoardGap) + column * boardWidth / 4;
                yield return (new Rectangle(left, GridTop + row * TankHeight, boardWidth / 4 - 4, TankHeight - 4), selected, tank);
            }
        }
    }
}
