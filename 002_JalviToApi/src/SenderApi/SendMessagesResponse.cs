using System.Xml.Serialization;

namespace JalviTo.Api.SenderApi
{
    /// <summary>
    /// XML response data from the send.xml endpoint.
    /// </summary>
    [XmlRoot("response")]
    public class Response
    {
        /// <summary>
        /// Gets or sets the results.
        /// </summary>
        [XmlElement("results")]
        public Results Results { get; set; }

        /// <summary>
        /// Gets or sets the balance.
        /// </summary>
        [XmlElement("balance")]
        public decimal Balance { get; set; }
    }

    /// <summary>
    /// Wraps a single result element; only one result per send response is mapped.
    /// </summary>
    public class Results
    {
        [XmlElement("result")]
        public Result Result { get; set; }
    }

    public class Result
    {
        /// <summary>
        /// Status and msgid are unsigned, so a negative or non-numeric value makes deserialization
        /// fail.
        /// </summary>
        [XmlElement("status")]
        public uint Status { get; set; }
        [XmlElement("msgid")]
        public uint MessageId { get; set; }
        [XmlElement("statustext")]
        public string StatusText { get; set; }
    }
}
