using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// The machines list
    /// </summary>
    public class MachinesModel
    {
        /// <summary>
        /// Machines
        /// </summary>
        public List<Machine> Machines { get; set; }
    }
}
