/*
 * Polls two optional season mods and publishes whether it is winter: Update rereads both sources
 * once its interval has passed, the properties hold the last results between reads, and
 * CreateSnapshot copies them into a WinterSeasonSnapshot that later reads leave untouched. Nothing
 * is read before the first Update, so until then every flag is false and SeasonsCurrentSeason is
 * null. Read errors are caught and passed to a CloudShadowsErrorLimiter made from the given
 * logger.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;

namespace CloudShadows
{
    internal sealed class WinterSeasonSnapshot
    {
        internal bool SeasonalityLoaded { get; set; }
        internal bool SeasonalityWinter { get; set; }
        internal bool SeasonsLoaded { get; set; }
        internal string SeasonsCurrentSeason { get; set; }
        internal bool SeasonsWinter { get; set; }
    }

    // Reads winter from the optional RustyMods Seasonality mod (its season_winter global
    // key) and the optional shudnal Seasons mod (Seasons.Seasons.seasonState), at most
    // once a second. Anything that cannot be read counts as not winter.
    internal sealed class WinterSeasonState
    {
        private const float UpdateIntervalSeconds = 1f;
        private const string SeasonalityGuid = "RustyMods.Seasonality";
        private const string SeasonalityWinterKey = "season_winter";
        private const string SeasonsGuid = "shudnal.Seasons";
        private const string SeasonsTypeName = "Seasons.Seasons";
        private const string SeasonsStateFieldName = "seasonState";
        private const string SeasonsCurrentSeasonMethodName = "GetCurrentSeason";
        private const string WinterSeasonName = "Winter";

        private readonly CloudShadowsErrorLimiter _errorLimiter;
        /// <summary>
        /// Starts at 0, so the first Update reads at once; afterwards it holds the unscaled time
        /// from which the next read is allowed.
        /// </summary>
        private float _nextUpdateTime;

        internal WinterSeasonState(ManualLogSource logger)
        {
            _errorLimiter = new CloudShadowsErrorLimiter(logger);
        }

        internal bool SeasonalityLoaded { get; private set; }
        internal bool SeasonalityWinter { get; private set; }
        internal bool SeasonsLoaded { get; private set; }
        internal string SeasonsCurrentSeason { get; private set; }
        internal bool SeasonsWinter { get; private set; }
        /// <summary>
        /// One source is enough: Seasonality reporting winter makes this true even while Seasons
        /// names another season.
        /// </summary>
        internal bool Winter => SeasonalityWinter || SeasonsWinter;

        internal void Update()
        {
            float currentTime = Time.unscaledTime;
            if (currentTime < _nextUpdateTime)
            {
                return;
            }

            // The next read time comes from this call's time, so Update calls at 0.0, 0.7 and 1.2
            // seconds read only at 0.0 and 1.2; unscaled time keeps this pace even when the game's
            // time scale is 0.
            _nextUpdateTime = currentTime + UpdateIntervalSeconds;
            SeasonalityWinter = ReadSeasonalityWinter();
            SeasonsWinter = ReadSeasonsWinter();
        }

        internal WinterSeasonSnapshot CreateSnapshot()
        {
            return new WinterSeasonSnapshot
            {
                SeasonalityLoaded = SeasonalityLoaded,
                SeasonalityWinter = SeasonalityWinter,
                SeasonsLoaded = SeasonsLoaded,
                SeasonsCurrentSeason = SeasonsCurrentSeason,
                SeasonsWinter = SeasonsWinter
            };
        }

        private bool ReadSeasonalityWinter()
        {
            try
            {
                SeasonalityLoaded = Chainloader.PluginInfos.ContainsKey(SeasonalityGuid);
                ZoneSystem zoneSystem = ZoneSystem.instance;
                // Loaded is refreshed on each read, and the global key is only asked while
                // ZoneSystem.instance exists, so with no ZoneSystem the result is false.
                return SeasonalityLoaded &&
                    zoneSystem != null &&
                    zoneSystem.GetGlobalKey(SeasonalityWinterKey);
            }
            catch (Exception exception)
            {
                _errorLimiter.LogError("Seasonality winter state could not be read", exception);
                return false;
            }
        }

        private bool ReadSeasonsWinter()
        {
            // Cleared first, so any early return or exception leaves null rather than the previous
            // read's season.
            SeasonsCurrentSeason = null;
            try
            {
                SeasonsLoaded = Chainloader.PluginInfos.TryGetValue(
                    SeasonsGuid,
                    out PluginInfo seasons);
                if (!SeasonsLoaded || seasons.Instance == null)
                {
                    return false;
                }

                // Each step uses ?., so a missing type, field or method ends in null and a false
                // result without an exception; only errors thrown by the lookups, GetValue or
                // Invoke reach the catch.
                Type seasonsType = seasons.Instance.GetType().Assembly.GetType(SeasonsTypeName);
                object seasonState = seasonsType?
                    .GetField(
                        SeasonsStateFieldName,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?
                    .GetValue(null);
                object season = seasonState?.GetType()
                    .GetMethod(
                        SeasonsCurrentSeasonMethodName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null)?
                    .Invoke(seasonState, null);
                SeasonsCurrentSeason = season?.ToString();
                // The match is exact and case-sensitive against the result's ToString, so "winter"
                // does not count.
                return SeasonsCurrentSeason == WinterSeasonName;
            }
            catch (Exception exception)
            {
                _errorLimiter.LogError("Seasons winter state could not be read", exception);
                return false;
            }
        }
    }
}
