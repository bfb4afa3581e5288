namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// One machine, for the machine page and the machine API
    /// </summary>
    public class MachineModel : BaseModel
    {
        /// <summary>
        /// The machine
        /// </summary>
        public Machine Machine { get; set; }
    }
}
