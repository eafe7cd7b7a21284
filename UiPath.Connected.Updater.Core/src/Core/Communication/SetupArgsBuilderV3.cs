namespace UiPath.Connected.Updater.Core.Communication;

internal class SetupArgsBuilderV3 : SetupArgsBuilderV2
{
    /// <summary>
    /// The only change in this version is the support for the --nextForcedUpgradeDate argument.
    /// </summary>
    public override string UpgradeCommand(UpgradeCommandParameters parameters)
    {
        var baseCommand = base.UpgradeCommand(parameters);
        // Converted to UTC and written in round-trip form with invariant culture, e.g.
        // "2024-05-01T10:00:00.0000000Z", so the value does not depend on the local zone or
        // culture.
        var nextForcedUpgradeDate = parameters.NextForcedUpgradeDate.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        return baseCommand + $" --nextForcedUpgradeDate \"{nextForcedUpgradeDate}\"";
    }
}
