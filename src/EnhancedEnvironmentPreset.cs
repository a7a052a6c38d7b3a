namespace CloudShadows
{
    internal enum EnhancedEnvironmentPreset
    {
        GoldenSaga,
        VerdantWilds,
        Frostbound,
        Emberfall,
        AuroraVeil,
        Custom
    }

    // The preset names the Fantasy Environment section stored before it was renamed;
    // migration parses each one into EnhancedEnvironmentPreset by name.
    internal enum LegacyFantasyEnvironmentPreset
    {
        GoldenSaga,
        VerdantWilds,
        Frostbound,
        Emberfall,
        AuroraVeil,
        Custom
    }
}
