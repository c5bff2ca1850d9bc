/*
 * Plain data holders. EmailDetailModel carries one e-mail row to EmailBAL, which stores a null
 * OrderDetailID as NULL. EventEmailResponseModel returns the sent check, and EmailErrorLogModel
 * holds an error code and text.
 */
namespace Model
{
    public class EmailDetailModel
    {
        public bool IsSent { get; set; }
        public string EmailFrom { get; set; }
        public string EmailTo { get; set; }
        public string EmailCC { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public int EmailEventID { get; set; }
        public bool HasAttachment { get; set; }
        public int? OrderDetailID { get; set; }
    }

    public class EventEmailResponseModel
    {
        public bool IsSent { get; set; }
    }

    public class EmailErrorLogModel
    {
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
    }
}
