namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// A group of web socket messages that clients can subscribe to
    /// </summary>
    public class WebSocketMessageGroup
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Group id</param>
        /// <param name="name">Group name</param>
        public WebSocketMessageGroup(int id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Group id
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Group name
        /// </summary>
        public string Name { get; }
    }
}
