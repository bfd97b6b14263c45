using System.Xml.Serialization;

namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Represents any special message parameters received with a message.
    /// </summary>
    public class MessageParameter
    {
        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public string Value { get; set; }
    }
}
