/*
 * Defines the payload carried by each queued message. Recipient, subject and body are required
 * data members. The other properties carry the display name, CC list, order and event ids, and
 * attachment details that the sender uses to build and record the mail. Each attachment entry
 * holds a file name, a path and a byte array.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.MsmqIntegration;

namespace MSMQEmailService_Belverex.Model
{
    /// <summary>
    /// This type defines the messages that are being sent and received over MSMQ.
    /// </summary>
    [DataContract]
    public class EmailQueue
    {
        public EmailQueue()
        {

        }

        /// <summary>
        /// IsRequired makes data-contract deserialization fail when a message omits this member.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string EmailTo { get; set; }
        [DataMember(IsRequired = true)]
        public string EmailSubject { get; set; }

        [DataMember(IsRequired = true)]
        public string EmailBodyContent { get; set; }

        public string Name { get; set; }
        public int SubscriberId { get; set; }
        public int EventId { get; set; }
        public bool IsSftpLocation { get; set; }
        public bool HasAttachment { get; set; }
        public List<AttachmentsFiles> Attachments { get; set; }
        public int? OrderDetailID { get; set; }
        public string EmailCC { get; set; }
    }

    public class AttachmentsFiles
    {
        public byte[] Files { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}
