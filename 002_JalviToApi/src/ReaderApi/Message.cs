using System;
using System.Xml.Serialization;

namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Contains Message information from downloaded messages.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Gets or sets the message storage identifier.
        /// This is the canonical identifier for a message.
        /// It always matches the MessageId property, unless this is a delivery receipt,
        /// in which case this property is the DLR storage ID.
        /// In most cases you should use the MessageId property.
        /// </summary>
        [XmlElement("MbStorageId")]
        public long MbStorageId { get; set; }

        /// <summary>
        /// Gets or sets the message identifier originally provided on the send response.
        /// If this message is a delivery receipt, this property contains the original message's ID
        /// so that delivery receipts may be anticipated.
        /// </summary>
        [XmlElement("MessageId")]
        public long MessageId { get; set; }

        /// <summary>
        /// Gets or sets the originating account name.
        /// </summary>
        [XmlElement("AccountName")]
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the source address.
        /// </summary>
        [XmlElement("SourceAddr")]
        public string SourceAddr { get; set; }

        /// <summary>
        /// Gets or sets the destination address.
        /// </summary>
        [XmlElement("DestAddr")]
        public string DestAddr { get; set; }

        /// <summary>
        /// Gets or sets the arrival time (UTC).
        /// When sending, this is the time the message was queued for sending.
        /// When receiving, it is the time the message was received at a routing center.
        /// </summary>
        [XmlElement("ArrivalTimeUTC")]
        public DateTime ArrivalTimeUTC { get; set; }

        /// <summary>
        /// Gets or sets the message text.
        /// </summary>
        [XmlElement("MessageContents")]
        public string MessageContents { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this message is a delivery receipt (DLR).
        /// </summary>
        [XmlElement("Dlr")]
        public bool Dlr { get; set; }

        /// <summary>
        /// Gets or sets the message identifier of the original message, if this is a delivery receipt.
        /// </summary>
        [XmlElement("DlrOriginalMessageId")]
        public long DlrOriginalMessageId { get; set; }

        /// <summary>
        /// Gets or sets message parameters.
        /// </summary>
        [XmlElement("MessageParameters")]
        public MessageParameter[] MessageParameters { get; set; }
    }
}
