using System.Runtime.Versioning;
using Windows.Networking.Connectivity;

namespace FlowIn.Helpers;

/// <summary>Nome (SSID) da rede Wi-Fi ligada, usado como prova de local nas marcações.</summary>
public static class WifiHelper
{
    /// <summary>SSID da ligação à Internet atual, ou null (cabo, sem rede, erro). Nunca lança.</summary>
    public static string? GetCurrentSsid()
    {
        try
        {
            return ReadSsid();
        }
        catch
        {
            return null;
        }
    }

    // Kept apart so that a machine without the WinRT runtime fails inside the try above.
    [SupportedOSPlatform("windows10.0.17763.0")]
    private static string? ReadSsid()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        if (profile is null || !profile.IsWlanConnectionProfile)
            return null;
        var ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid();
        return string.IsNullOrWhiteSpace(ssid) ? null : ssid;
    }
}
