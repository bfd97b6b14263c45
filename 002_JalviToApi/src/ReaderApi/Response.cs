using System.Xml.Serialization;

namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Contains response data from the JalviTo API's message read endpoint.
    /// </summary>
    [XmlRoot("GetMessagesResponse")]
    public class Response
    {
        /// <summary>
        /// The name of the account from which the messages originated.
        /// A business unit may be shared across multiple account names.
        /// </summary>
        [XmlElement("AccountName")]
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the status code of the request.
        /// 200 indicates success.
        /// </summary>
        [XmlElement]
        public int? StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the status message of the request.
        /// </summary>
        [XmlElement]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Gets or sets the messages requested.
        /// </summary>
        [XmlArrayItem("Message", IsNullable = false)]
        public Message[] Messages { get; set; }
    }
}
