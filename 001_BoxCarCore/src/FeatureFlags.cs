using BoxCar.Core.Legacy;

namespace BoxCar.Core;

public static class FeatureFlags
{
    /// <summary>
    /// Feature is off unless AGENTS=1 is set.
    /// </summary>
    private const bool AgentsDefault = false;

    /// <summary>AGENTS=1 turns agents on, AGENTS=0 off; anything else uses the default.</summary>
    public static bool Agents => LegacyEnv.Get("AGENTS") switch
    {
        "1" => true,
        "0" => false,
        _ => AgentsDefault,
    };
}
