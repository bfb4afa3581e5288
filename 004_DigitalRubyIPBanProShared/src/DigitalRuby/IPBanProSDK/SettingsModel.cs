namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// The settings row, for the settings page and API
    /// </summary>
    public class SettingsModel : BaseModel
    {
        /// <summary>
        /// Settings
        /// </summary>
        public Settings Settings { get; set; }
    }
}
