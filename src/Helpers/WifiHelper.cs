using System.Runtime.Versioning;
using Windows.Networking.Connectivity;

namespace FlowIn.Helpers;

/// <summary>Nome (SSID) da rede Wi-Fi ligada, usado como prova de local nas marcações.</summary>
public static class WifiHelper
{
    /// <summary>SSID da ligação à Internet atual, ou null (cabo, sem rede, erro, fora do Windows). Nunca lança.</summary>
    public static string? GetCurrentSsid()
    {
        // Off Windows the WinRT projection loads but its runtime does not exist.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            return null;
        try
        {
            return ReadSsid();
        }
        catch
        {
            return null;
        }
    }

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
