// Stand-in for the game's calendar date: 28-day seasons, four seasons a year, counted from day 0.
namespace StardewValley
{
    public partial class WorldDate
    {
        public int TotalDays { get; set; }
        public int Year => this.TotalDays / 112 + 1;
        public Season Season => (Season)(this.TotalDays / 28 % 4);
        public int DayOfMonth => this.TotalDays % 28 + 1;
    }
}
