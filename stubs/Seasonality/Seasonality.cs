// Stand-in for the optional RustyMods Seasonality mod: a plugin that keeps the world's global key
// season_<season> (season_winter, ...) from its own config entry, as the real mod marks the season.
using BepInEx;
using BepInEx.Configuration;

namespace Seasonality
{
    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "3.0.0")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        public enum Season
        {
            Spring,
            Summer,
            Fall,
            Winter
        }

        private ConfigEntry<Season> _season;

        private void Awake()
        {
            _season = Config.Bind("General", "Season", Season.Summer, new ConfigDescription("The current season."));
        }

        private void Update()
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                return;
            }

            foreach (Season season in System.Enum.GetValues(typeof(Season)))
            {
                string key = "season_" + season.ToString().ToLowerInvariant();
                if (season == _season.Value)
                {
                    zoneSystem.SetGlobalKey(key);
                }
                else
                {
                    zoneSystem.RemoveGlobalKey(key);
                }
            }
        }
    }
}
