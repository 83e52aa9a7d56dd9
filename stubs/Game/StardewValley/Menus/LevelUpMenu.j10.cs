// Stand-in for the game's level-up screen: opened for a skill and level, it reports the player's end-of-night status while active and closes itself once no longer active.
using Microsoft.Xna.Framework;

namespace StardewValley.Menus
{
    public partial class LevelUpMenu
    {
        public LevelUpMenu(int skill, int level) { this.currentSkill = skill; this.currentLevel = level; this.isProfessionChooser = level % 5 == 0; }
        public override void update(GameTime time) { if (!this.isActive) this.exitThisMenu(); else Game1.player.team.endOfNightStatus.UpdateState("level"); }
    }
}
