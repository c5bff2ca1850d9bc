/*
 * Integration tests that drive the mail service end to end against live servers. Messages go in
 * three ways: as XML files in the queue folder, through direct QueueService calls, or through
 * Email.SendEmail. Results are read back from the maildir, the PostgreSQL tables and the log
 * files. Each message gets a subject holding a fresh GUID, and Mails and Scalar filter by that
 * subject, so mails and rows from other tests or earlier runs are not counted. NewQueue encrypts
 * EmailTo with the key setting that Crypto decrypts with.
 */
using MSMQEmailService_Belverex.Model;
using MSMQEmailService_Belverex.Repository;
using MSMQEmailService_Belverex.Utility;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel.MsmqIntegration;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace MSMQEmailService_Belverex.Tests
{
    /// <summary>
    /// Runs against the servers that stubs/servers.sh starts, reading what they received
    /// </summary>
    public class EmailServiceTests
    {
        private const string Run = "/tmp/emailservice";

        [Fact]
        public void QueuedMessageIsMailedAndEnterStopsTheService()
        {
            // Only log text written after this length is checked, because the day's log file keeps
            // entries from earlier tests and runs.
            int logLength = ReadLog().Length;
            // The executable is found by mapping the test output folder onto the src one, so a
            // base directory ending in /tests/bin/X/ becomes /src/bin/X/.
            string exe = Path.Combine(AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "MSMQEmailService_Belverex.exe");
            var start = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process service = Process.Start(start))
            {
                // Waiting for this first output line makes sure the service is up before the
                // message file is dropped in.
                Assert.Equal("The service is ready", service.StandardOutput.ReadLine());
                EmailQueue queue = NewQueue("alice@localhost");
                // The queue only picks up *.xml files, so the message is written under a .tmp name
                // and then renamed, and the service never reads a half-written file.
                using (var file = File.Create(Run + "/queue/message.tmp"))
                    new XmlSerializer(typeof(EmailQueue)).Serialize(file, queue);
                File.Move(Run + "/queue/message.tmp", Run + "/queue/" + queue.EmailSubject + ".xml");

                Assert.Contains("X-RcptTo: alice@localhost", WaitForMail(queue.EmailSubject));
                // An empty line on standard input stops the service, which then has 20 seconds to
                // exit.
                service.StandardInput.WriteLine();
                Assert.True(service.WaitForExit(20000));
            }
            Assert.Contains("[Info] Serivce Start", ReadLog().Substring(logLength));
        }

        [Fact]
        public void RecipientsCcAndBccReceiveTheHtmlMail()
        {
            // Semicolon-separated addresses, with spaces and a trailing separator, must come out
            // as a comma-separated To header. X-RcptTo, as the receiving server records it, must
            // also hold every Cc address and Config.Bcc.
            EmailQueue several = NewQueue("alice@localhost; bob@localhost;");
            several.EmailCC = "carol@localhost;dave@localhost";
            several.EmailBodyContent = "<p>Your <b>order</b></p>";
            new QueueService().ProcessIncomingMessage(new MsmqMessage<EmailQueue>(several));
            string mail = WaitForMail(several.EmailSubject);
            Assert.Contains("To: alice@localhost, bob@localhost", mail);
            Assert.Contains("Cc: carol@localhost, dave@localhost", mail);
            Assert.Contains("X-RcptTo: alice@localhost, bob@localhost, carol@localhost, dave@localhost, " + Config.Bcc, mail);
            Assert.Contains("Content-Type: text/html", mail);
            Assert.Contains("<p>Your <b>order</b></p>", mail);

            EmailQueue single = NewQueue("erin@localhost");
            single.Name = "Erin Example";
            single.EmailCC = "frank@localhost";
            // HasAttachment is already false here, so a null attachment list must not stop the
            // mail.
            single.Attachments = null;
            new QueueService().ProcessIncomingMessage(new MsmqMessage<EmailQueue>(single));
            mail = WaitForMail(single.EmailSubject);
            // With Name set, the single recipient's To header carries it as a quoted display name.
            Assert.Contains("To: \"Erin Example\" <erin@localhost>", mail);
            Assert.Contains("X-RcptTo: erin@localhost, frank@localhost, " + Config.Bcc, mail);
        }

        [Fact]
        public void WebAndSftpAttachmentsArriveWhole()
        {
            string name = Guid.NewGuid() + ".txt";
            File.WriteAllText(Run + "/www/" + name, "attachment " + name);
            // The same file is fetched once over HTTP from the test web server and once by path
            // with IsSftpLocation. Each mail must hold the file's content Base64-encoded.
            EmailQueue web = NewQueue("alice@localhost", "http://127.0.0.1:8081/" + name);
            EmailQueue sftp = NewQueue("alice@localhost", Run + "/www/" + name);
            sftp.IsSftpLocation = true;
            foreach (EmailQueue queue in new[] { web, sftp })
            {
                new QueueService().ProcessIncomingMessage(new MsmqMessage<EmailQueue>(queue));
                Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attachment " + name)), WaitForMail(queue.EmailSubject));
            }
        }

        [Fact]
        public void AttachmentThatCannotBeFetchedFailsTheMailWithError500()
        {
            // Both fetches fail: a plain local path is given without IsSftpLocation, and the SFTP
            // path names a file that was never written. No mail may go out, and the error row must
            // carry code 500.
            EmailQueue outsideAWebServer = NewQueue("alice@localhost", "/etc/hostname");
            EmailQueue missingOnSftp = NewQueue("alice@localhost", Run + "/www/" + Guid.NewGuid() + ".txt");
            missingOnSftp.IsSftpLocation = true;
            foreach (EmailQueue queue in new[] { outsideAWebServer, missingOnSftp })
            {
                Assert.False(Email.SendEmail(queue));
                Assert.Equal("500", Scalar("SELECT error_code FROM email_error_log JOIN email_detail USING (email_detail_id) WHERE email_subject = @subject", queue.EmailSubject));
                Assert.Empty(Mails(queue.EmailSubject));
            }
        }

        [Fact]
        public void OrderEmailIsSentOnceAndTrackedEachTime()
        {
            // The upper bound leaves room for orderDetailId + 1: Next(1, int.MaxValue - 1) returns
            // at most int.MaxValue - 2, so adding one cannot overflow.
            int orderDetailId = new Random().Next(1, int.MaxValue - 1);
            EmailQueue fromSubject = NewQueue("alice@localhost");
            // The first case carries the order id only as a ":id" subject suffix, and the second
            // carries its id only in OrderDetailID. The ids differ by one, so the two cases never
            // share an order.
            fromSubject.EmailSubject += ":" + orderDetailId;
            EmailQueue fromMessage = NewQueue("alice@localhost");
            fromMessage.OrderDetailID = orderDetailId + 1;
            foreach (EmailQueue queue in new[] { fromSubject, fromMessage })
            {
                // SendEmail may change EmailTo, so the encrypted value is saved and put back for
                // the repeat send.
                string encryptedTo = queue.EmailTo;
                Assert.True(Email.SendEmail(queue));
                queue.EmailTo = encryptedTo;
                Assert.True(Email.SendEmail(queue));
                Assert.Single(Mails(queue.EmailSubject));
                // Both attempts are tracked, but only the first is marked sent, and only one mail
                // arrives.
                Assert.Equal(2L, Scalar("SELECT count(*) FROM email_detail WHERE email_subject = @subject", queue.EmailSubject));
                Assert.Equal(1L, Scalar("SELECT count(*) FROM email_detail WHERE email_subject = @subject AND is_sent", queue.EmailSubject));
            }
        }

        [Fact]
        public void MessageWithoutEmailToIsRefused()
        {
            int logLength = ReadLog().Length;
            EmailQueue queue = NewQueue("alice@localhost");
            queue.EmailTo = "";
            Assert.False(Email.SendEmail(queue));
            Assert.Empty(Mails(queue.EmailSubject));
            Assert.Contains("[Warning] MSMQ Email - EmailTo is empty", ReadLog().Substring(logLength));
        }

        private static EmailQueue NewQueue(string emailTo, params string[] attachmentPaths)
        {
            return new EmailQueue
            {
                EmailTo = Encrypt(emailTo),
                EmailSubject = "Test " + Guid.NewGuid(),
                EmailBodyContent = "<p>Hello</p>",
                HasAttachment = attachmentPaths.Length > 0,
                Attachments = attachmentPaths.Select(path => new AttachmentsFiles { FilePath = path, FileName = Path.GetFileName(path) }).ToList()
            };
        }

        // AES-256-CBC, the IV before the cipher text, as a sender does it with openssl (README)
        private static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Convert.FromBase64String(Config.CryptoKey), aes.IV))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        private static List<string> Mails(string subject)
        {
            // Matching through the newline compares the whole Subject line, so a subject never
            // matches another that only starts with it.
            return Directory.GetFiles(Run + "/maildir/new").Select(File.ReadAllText).Where(mail => mail.Contains("Subject: " + subject + "\n")).ToList();
        }

        private static string WaitForMail(string subject)
        {
            // Polls up to 100 times at 200 ms, about 20 seconds, before Assert.Single demands
            // exactly one matching mail.
            for (int i = 0; i < 100 && Mails(subject).Count == 0; i++)
                Thread.Sleep(200);
            return Assert.Single(Mails(subject));
        }

        private static string ReadLog()
        {
            // For Log_yyyyMMdd names, name order is date order, so a length taken before an action
            // still marks where that action's new text starts.
            return string.Concat(Directory.GetFiles(Path.Combine(Config.LogPath, Config.LogFolderName)).OrderBy(file => file).Select(File.ReadAllText));
        }

        /// <summary>
        /// Returns the first column of the first row as the driver types it, or null when no row
        /// matches. count(*) therefore comes back as a long, which is why the callers compare with
        /// 2L and 1L.
        /// </summary>
        private static object Scalar(string sql, string subject)
        {
            using (var connection = new NpgsqlConnection(Config.EmailConnection))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("subject", subject);
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
