// Stand-in for the optional shudnal Seasons mod: the plugin class Seasons.Seasons whose static
// seasonState answers GetCurrentSeason() from the plugin's own config entry.
using BepInEx;
using BepInEx.Configuration;

namespace Seasons
{
    [BepInPlugin("shudnal.Seasons", "Seasons", "1.0.0")]
    public class Seasons : BaseUnityPlugin
    {
        public enum Season
        {
            Spring,
            Summer,
            Fall,
            Winter
        }

        public static SeasonState seasonState;

        private void Awake()
        {
            seasonState = new SeasonState(Config.Bind("General", "Season", Season.Summer, new ConfigDescription("The current season.")));
        }
    }

    public class SeasonState
    {
        private readonly ConfigEntry<Seasons.Season> _season;

        public SeasonState(ConfigEntry<Seasons.Season> season)
        {
            _season = season;
        }

        public Seasons.Season GetCurrentSeason() => _season.Value;
    }
}
