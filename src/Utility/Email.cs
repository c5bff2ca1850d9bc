/*
 * Turns one queued EmailQueue into an SMTP message and sends it unless a duplicate check reports
 * it was already sent. The outcome is recorded through EmailBAL. SendEmail replaces the recipient
 * with the result of Crypto.DecryptString and builds the To, CC and Bcc lists from
 * semicolon-separated strings. It gathers attachments from an SFTP server or from HTTP(S)
 * addresses, and only then asks EmailBAL.IsEmailSent whether to send. Success is recorded with
 * TrackEmail. Any exception is recorded with TrackEmailError and swallowed, so callers see only
 * the boolean result.
 */
using BAL;
using FileLogger;
using Model;
using MSMQEmailService_Belverex.Model;
using MSMQEmailService_Belverex.Repository;
using System.Net;
using System.Net.Mail;
using Renci.SshNet;
using MSMQEmailService_Belverex.Utility;
using System.Threading;
using System.IO;
using CryptoLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSMQEmailService_Belverex.Utility
{
    public class Email
    {
        private static readonly FileLogger.FileLogger Logger = FileLogger.FileLogger.SingleInstance;
        /// <summary>
        /// A single EmailBAL instance is shared by all calls; QueueService handles messages one at
        /// a time, so calls arriving through it do not overlap.
        /// </summary>
        private static EmailBAL objEmailBAL = new EmailBAL();
        /// <summary>
        /// Returns true only when the whole try block finishes, including TrackEmail; this covers
        /// both a mail that was sent and one skipped as already sent. Returns false when EmailTo is
        /// null or empty or when any step throws.
        /// </summary>
        public static bool SendEmail(EmailQueue queue)
        {
            bool isSent = false;

            // The check runs on the value as received, and the log line below records that value
            // before the next line replaces it.
            if (!string.IsNullOrEmpty(queue.EmailTo))
            {
                Logger.LogMessage("MSMQ Email - EmailTo: " + queue.EmailTo, FileLogger.MessageType.Event);
                // Overwrites EmailTo on the queue object itself, so every later step and the
                // tracking model use the returned value.
                queue.EmailTo = Crypto.DecryptString(queue.EmailTo);

                // The tracking model is built before the try block so the catch can record a
                // failure against the same details. IsSent starts false and becomes true only
                // after smtp.Send.
                EmailDetailModel objEmailDetailModel = new EmailDetailModel();
                objEmailDetailModel.IsSent = false;
                objEmailDetailModel.EmailBody = queue.EmailBodyContent;
                objEmailDetailModel.EmailFrom = Config.SenderEmail;
                objEmailDetailModel.EmailSubject = queue.EmailSubject;
                objEmailDetailModel.EmailTo = queue.EmailTo;
                objEmailDetailModel.EmailCC = queue.EmailCC;
                objEmailDetailModel.EmailEventID = queue.EventId;
                objEmailDetailModel.HasAttachment = queue.HasAttachment;
                objEmailDetailModel.OrderDetailID = queue.OrderDetailID;
                try
                {
                    Logger.LogMessage("MSMQ Email - SendEmail Function, TO - " + queue.EmailTo, FileLogger.MessageType.Event);
                    Logger.LogMessage("MSMQ Email - EmailSubject - " + queue.EmailSubject, FileLogger.MessageType.Event);

                    //Create an MailAddress object to store the sender email and name                  
                    MailAddress fromMail = new MailAddress(Config.SenderEmail, Config.SenderName);

                    //Sender email password                    
                    string senderPassword = Config.SenderPassword;
                    //Create an email subject
                    string subject = queue.EmailSubject;

                    #region Map Windows server config values 
                    // The SMTP client and the message are created for each call and disposed when
                    // their using blocks end. Disposing the MailMessage also disposes the
                    // attachments added to it.
                    using (SmtpClient smtp = new SmtpClient
                    {
                        Host = Config.Host,
                        Port = Config.Port,
                        EnableSsl = Config.EnableSsl,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(fromMail.Address, senderPassword)
                    })
                    #endregion
                    using (MailMessage mail = new MailMessage())
                    {
                        mail.From = new MailAddress(Config.SenderEmail, Config.SenderName);
                        if (queue.EmailTo.Contains(";"))
                        {
                            Logger.LogMessage("MSMQ Email - multiple recipients - " + queue.EmailTo, FileLogger.MessageType.Event);
                            List<string> ToMailAddress = queue.EmailTo.Split(';').ToList();
                            foreach (var item in ToMailAddress)
                            {
                                // Only null, "" and " " pieces are skipped; MailAddress throws
                                // FormatException for invalid text, which abandons the whole send
                                // and lands in the outer catch.
                                if (item != null && item != "" && item != " ")
                                    mail.To.Add(new MailAddress(item));
                            }
                        }
                        else
                        {
                            Logger.LogMessage("MSMQ Email - single recipients - " + queue.EmailTo, FileLogger.MessageType.Event);
                            mail.To.Add(new MailAddress(queue.EmailTo, queue.Name));
                        }

                        //Append CCs based on queue.EmailCC

                        #region CC Emails

                        Logger.LogMessage("MSMQ Email - CC recipients - " + queue.EmailCC, FileLogger.MessageType.Event);

                        // CC uses the same split rule but never takes a display name; a null or
                        // empty EmailCC adds no CC recipient.
                        if (!string.IsNullOrEmpty(queue.EmailCC) && queue.EmailCC.Contains(";"))
                        {
                            
                            List<string> CCMailAddress = queue.EmailCC.Split(';').ToList();
                            foreach (var item in CCMailAddress)
                            {
                                if (item != null && item != "" && item != " ")
                                    mail.CC.Add(new MailAddress(item));
                            }
                        }
                        else if(!string.IsNullOrEmpty(queue.EmailCC))
                        {
                            mail.CC.Add(new MailAddress(queue.EmailCC));
                        }
                        #endregion

                        //Always add default 'Bcc' email from App.config

                        #region Bcc Emails. Always add default 'Bcc' email from App.config
                        if (Config.Bcc.Contains(";"))
                        {
                            // Every message gets the configured Bcc. If the bcc key is missing,
                            // Config.Bcc is null, so the Contains call above throws and the outer
                            // catch runs.
                            List<string> BccMailAddress = Config.Bcc.Split(';').ToList();
                            Logger.LogMessage("MSMQ Email - Bcc recipients - " + Config.Bcc, FileLogger.MessageType.Event);
                            foreach (var item in BccMailAddress)
                            {
                                if (item != null && item != "" && item != " ")
                                    mail.Bcc.Add(new MailAddress(item));
                            }
                        }
                        else
                        {
                            mail.Bcc.Add(new MailAddress(Config.Bcc));
                        }
                        #endregion  
                        mail.Subject = subject;
                        mail.Body = queue.EmailBodyContent;
                        // The body is always marked as HTML, whatever its content.
                        mail.IsBodyHtml = true;
                        // A null attachment list is treated as empty, so both branches below can
                        // loop without a null check.
                        var attachments = queue.Attachments ?? new List<AttachmentsFiles>();
                        if (queue.IsSftpLocation)
                        {
                            //For SFTP Location     
                            var ftpServer = Config.Ftp;
                            var ftpPort = Config.FtpPort;
                            var ftpUsername = Config.FtpUserName;
                            var ftpPassword = Config.FtpPassword;

                            // One SftpClient serves all attachments, but it connects and
                            // disconnects once per file; the finally block disconnects even when a
                            // download fails.
                            using (var sftpClient = new SftpClient(ftpServer, ftpPort, ftpUsername, ftpPassword))
                            {

                                foreach (var file in attachments)
                                {
                                    Logger.LogMessage("MSMQ Email - SendEmail Function, SFTP FilePath - " + file.FilePath, FileLogger.MessageType.Event);
                                    try
                                    {
                                        sftpClient.Connect();
                                        MemoryStream sftpStream = new MemoryStream();
                                        sftpStream.Position = 0;
                                        // Attempt to check whether the file exists or not
                                        if (sftpClient.Exists(file.FilePath))
                                        {
                                            sftpClient.DownloadFile(file.FilePath, sftpStream);
                                            // ToArray copies all downloaded bytes whatever the
                                            // stream position, and each attachment gets its own
                                            // new stream starting at 0, so it is read from the
                                            // beginning when the mail is sent.
                                            var sftpFileBytes = sftpStream.ToArray();
                                            mail.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(sftpFileBytes), file.FileName));
                                        }
                                        else
                                        {
                                            // When the path is not visible yet, the code waits
                                            // 10000 ms and downloads anyway. If the file is still
                                            // missing, DownloadFile throws, and the catch below
                                            // logs and rethrows.
                                            Thread.Sleep(10000);
                                            sftpClient.DownloadFile(file.FilePath, sftpStream);
                                            var sftpFileBytes = sftpStream.ToArray();
                                            mail.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(sftpFileBytes), file.FileName));
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogMessage("MSMQ Email - Error in " + ex.Message, FileLogger.MessageType.Error);
                                        // The rethrow sends the failure to the outer catch, so one
                                        // failed attachment means no mail is sent and an error is
                                        // tracked.
                                        throw;
                                    }
                                    finally
                                    {
                                        sftpClient.Disconnect();
                                    }
                                }

                            }
                        }

                        else
                        {
                            //For Server Location                            
                            foreach (var file in attachments)
                            {
                                Logger.LogMessage("MSMQ Email - SendEmail Function, Server FilePath - " + file.FilePath, FileLogger.MessageType.Event);
                                Uri serverUri;
                                // Only absolute http or https addresses are fetched. A local path
                                // such as C:\files\a.pdf parses with the file scheme and throws
                                // here, as does an ftp: address, and both end in the outer catch.
                                if (!Uri.TryCreate(file.FilePath, UriKind.Absolute, out serverUri)
                                    || (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps))
                                {
                                    throw new InvalidOperationException("Attachment location is not a web address: " + file.FilePath);
                                }
                                using (WebClient serverClient = new WebClient())
                                {
                                    // Loads the whole file into memory before attaching it; a
                                    // download error is not caught here and also ends in the outer
                                    // catch.
                                    var serverfile = serverClient.DownloadData(serverUri);

                                    mail.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(serverfile), file.FileName));
                                }
                            }

                        }

                        // Subjects containing ':' are reduced to a template form, which is only
                        // logged, and the text after the last colon can supply the order id. For
                        // example, "Order shipped: 1234" splits into "Order shipped" and " 1234".
                        // The logged subject becomes "Order shipped:{XXXX}", and int.TryParse
                        // accepts the leading space and gives 1234.
                        string subjectArg = objEmailDetailModel.EmailSubject;
                        if (subjectArg.Contains(":"))
                        {
                            Logger.LogMessage("OrderDetailID extract from subject: Starts " + subjectArg, FileLogger.MessageType.Event);
                            string[] words = subjectArg.Split(':');
                            subjectArg = words[0] + ":{XXXX}";
                            Logger.LogMessage("DB Template EmailSubject: " + subjectArg, FileLogger.MessageType.Event);
                            int n;
                            // When the last piece is not an integer, as in "Re: hello", the id
                            // falls back to queue.OrderDetailID, which may be null.
                            objEmailDetailModel.OrderDetailID = int.TryParse(words.Last(), out n) ? n : queue.OrderDetailID;
                        }
                        EventEmailResponseModel IsEmailSent = new EventEmailResponseModel();
                        // Without an order id there is nothing to look up, so the message is
                        // treated as not yet sent and goes out.
                        if (objEmailDetailModel.OrderDetailID.HasValue)
                        {
                            IsEmailSent = objEmailBAL.IsEmailSent(objEmailDetailModel);
                        }
                        else
                        {
                            IsEmailSent.IsSent = false;
                        }

                        // A message already reported as sent is not sent again, but TrackEmail
                        // still runs below with IsSent false, and the method returns true.
                        if (!IsEmailSent.IsSent)
                        {
                            smtp.Send(mail);
                            objEmailDetailModel.IsSent = true;
                            Logger.LogMessage("MSMQ Email - Mail sent", FileLogger.MessageType.Event);
                        }
                        else
                        {
                            objEmailDetailModel.IsSent = false;
                            Logger.LogMessage("MSMQ Email - Mail already sent", FileLogger.MessageType.Warning);
                        }

                    }

                    // Tracking runs after the using blocks have disposed the client and the
                    // message. If it throws, the catch below records an error even though the mail
                    // may already have been sent.
                    objEmailBAL.TrackEmail(objEmailDetailModel);
                    isSent = true;
                }
                catch (Exception ex)
                {
                    // Any failure, whether address parsing, an attachment download, SMTP or
                    // tracking, is recorded with the fixed code "500" and the exception message.
                    // The exception is then swallowed, so the method returns false.
                    objEmailDetailModel.IsSent = false;
                    EmailErrorLogModel emailErrorLog = new EmailErrorLogModel();
                    emailErrorLog.ErrorCode = "500";
                    emailErrorLog.ErrorDescription = "Email Not send " + ex.Message;

                    objEmailBAL.TrackEmailError(objEmailDetailModel, emailErrorLog);
                    Logger.LogMessage(ex.Message, FileLogger.MessageType.Error);
                }
            }
            else
            {
                // An empty recipient is only logged; nothing is tracked, and false is returned.
                Logger.LogMessage("MSMQ Email - EmailTo is empty", FileLogger.MessageType.Warning);
            }
            return isSent;
        }
    }
}
