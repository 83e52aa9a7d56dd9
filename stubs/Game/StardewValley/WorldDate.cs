// Stand-in for the game's calendar date: 28-day seasons, four seasons a year, counted from day 0.
namespace StardewValley
{
    public partial class WorldDate
    {
        public WorldDate() { }
        public WorldDate(int year, string season, int dayOfMonth) => this.TotalDays = ((year - 1) * 4 + Array.IndexOf(new[] { "spring", "summer", "fall", "winter" }, season)) * 28 + dayOfMonth - 1;

        public int TotalDays { get; set; }
        public int Year => this.TotalDays / 112 + 1;
        public Season Season => (Season)(this.TotalDays / 28 % 4);
        public string SeasonKey => this.Season.ToString().ToLowerInvariant();
        public int DayOfMonth => this.TotalDays % 28 + 1;
    }
}
