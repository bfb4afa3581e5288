using DigitalRuby.IPBanProSDK;

namespace DigitalRuby.IPBanProWebAdmin
{
    /// <summary>
    /// Told when the web admin's settings change (on start-up and after each saved change)
    /// </summary>
    public interface ISettingsChangedListener
    {
        /// <summary>
        /// Settings changed
        /// </summary>
        /// <param name="newSettings">The new settings</param>
        void SettingsChanged(Settings newSettings);
    }
}
