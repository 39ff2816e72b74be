using Bridge.Host.Storage;

namespace Bridge.Host.Web;

/// <summary>The browser's switches that the settings imply, given to WebView2 when its environment is made.</summary>
internal static class BrowserSwitches
{
    /// <summary>
    /// Https on: Chromium's HttpsUpgrades, which loads pages over https and falls back to http where a site has none;
    /// off, it is switched off. Fingerprinting protection: ReduceAcceptLanguage, which sends sites one language rather
    /// than the whole list, and WebRTC kept to the public interface, so sites aren't told the private network addresses.
    /// </summary>
    public static string For(Settings settings)
    {
        List<string> enable = [], disable = [], switches = [];
        (settings.ShieldsHttps ? enable : disable).Add("HttpsUpgrades");
        if (settings.ShieldsFingerprint)
        {
            enable.Add("ReduceAcceptLanguage");
            switches.Add("--force-webrtc-ip-handling-policy=default_public_interface_only");
        }
        if (disable.Count > 0) switches.Insert(0, "--disable-features=" + string.Join(',', disable));
        if (enable.Count > 0) switches.Insert(0, "--enable-features=" + string.Join(',', enable));
        return string.Join(' ', switches);
    }
}
