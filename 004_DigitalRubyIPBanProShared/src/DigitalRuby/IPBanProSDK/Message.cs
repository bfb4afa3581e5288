using System;
using System.Collections.Generic;

namespace DigitalRuby.IPBanProSDK
{
    /// <summary>
    /// A message sent over a web socket. After a trip through the serializer, a structured
    /// <see cref="Data"/> arrives as a JSON object that can be indexed by key, a string stays a string.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The type handed to the serializer to read a message back
        /// </summary>
        public static Type Type { get; } = typeof(Message);

        /// <summary>
        /// Message name, tells the receiver how to handle the message, i.e. push_config or ack
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Message id, when set the receiver answers with an ack message carrying the same id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Message data
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Extra named parameters, i.e. the action name of a pushed action
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Parameters { get; set; }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns>Name and id</returns>
        public override string ToString() => "Name: " + Name + ", Id: " + Id;
    }
}
