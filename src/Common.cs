using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

// ReSharper disable InconsistentNaming

namespace waveAppsDataTransfer;

/// <summary>
/// Defines constants related to the protocol.
/// </summary>
public static class Common
{
    /// <summary>
    /// Defines the protocol name.
    /// </summary>
    public const string ProtocolName = nameof(waveAppsDataTransfer);
}
