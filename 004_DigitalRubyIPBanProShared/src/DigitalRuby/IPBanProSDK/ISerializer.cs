using System;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// Turns objects into bytes and back
    /// </summary>
    public interface ISerializer
    {
        /// <summary>
        /// Description of the format, announced to each web socket client when it connects
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Serialize an object
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns>Bytes</returns>
        byte[] Serialize(object obj);

        /// <summary>
        /// Deserialize an object
        /// </summary>
        /// <param name="data">Bytes</param>
        /// <param name="type">Type to read</param>
        /// <returns>Object</returns>
        object Deserialize(byte[] data, Type type);
    }
}
