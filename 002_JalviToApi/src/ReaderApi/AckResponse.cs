using System.Xml.Serialization;

namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Contains response data from the JalviTo API's ack message endpoint.
    /// </summary>
    [XmlRoot("AckMessagesResponse")]
    public class AckResponse
    {
        /// <summary>
        /// Gets or sets the status code of the request.
        /// </summary>
        [XmlElement]
        public int? StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the status message of the request.
        /// </summary>
        [XmlElement]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Gets or sets the number of messages acknowledged.
        /// </summary>
        [XmlElement]
        public long AckCount { get; set; }

        /// <summary>
        /// Gets or sets the IDs of messages acknowledged.
        /// </summary>
        [XmlArray("AcknowledgedIds")]
        [XmlArrayItem("Id")]
        public long[] AcknowledgedIds { get; set; }
    }
}
