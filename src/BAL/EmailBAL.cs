/*
 * Records e-mail attempts in PostgreSQL and answers whether an order's e-mail for an event was
 * already sent. Every method opens and disposes its own connection from Config.EmailConnection.
 * TrackEmail and TrackEmailError share one INSERT text and the Execute helper. Execute binds every
 * detail field, plus the two error fields when an error model is given. AddParameter turns null
 * values into DBNull, so nullable columns receive NULL.
 */
using Model;
using MSMQEmailService_Belverex.Utility;
using Npgsql;
using System;

namespace BAL
{
    /// <summary>
    /// Tracks the e-mails and their errors in PostgreSQL (src/Schema.sql)
    /// </summary>
    public class EmailBAL
    {
        /// <summary>
        /// RETURNING email_detail_id lets TrackEmailError wrap this text in a CTE and pass the new
        /// id on, while TrackEmail runs it with ExecuteNonQuery, which drops the returned id.
        /// </summary>
        private const string InsertEmailDetail = "INSERT INTO email_detail (email_from, email_to, email_cc, email_subject, email_body, email_event_id, order_detail_id, has_attachment, is_sent) "
            + "VALUES (@from, @to, @cc, @subject, @body, @eventId, @orderDetailId, @hasAttachment, @isSent) RETURNING email_detail_id";

        /// <summary>
        /// An e-mail counts as sent when one with the same OrderDetailID and EmailEventID was sent
        /// </summary>
        public EventEmailResponseModel IsEmailSent(EmailDetailModel emailDetail)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(Config.EmailConnection))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM email_detail WHERE order_detail_id = @orderDetailId AND email_event_id = @eventId AND is_sent)", connection))
            {
                AddParameter(command, "orderDetailId", emailDetail.OrderDetailID);
                AddParameter(command, "eventId", emailDetail.EmailEventID);
                connection.Open();
                // EXISTS always yields one non-null boolean, so the cast always gets a bool. A
                // null OrderDetailID is bound as NULL, and order_detail_id = NULL is never true,
                // so such an e-mail always counts as not sent.
                return new EventEmailResponseModel { IsSent = (bool)command.ExecuteScalar() };
            }
        }

        public void TrackEmail(EmailDetailModel emailDetail)
        {
            Execute(InsertEmailDetail, emailDetail, null);
        }

        public void TrackEmailError(EmailDetailModel emailDetail, EmailErrorLogModel emailErrorLog)
        {
            // Both rows go in one statement, so an error entry is never written without its detail
            // row.
            Execute("WITH detail AS (" + InsertEmailDetail + ") INSERT INTO email_error_log (email_detail_id, error_code, error_description) "
                + "SELECT email_detail_id, @errorCode, @errorDescription FROM detail", emailDetail, emailErrorLog);
        }

        private static void Execute(string sql, EmailDetailModel emailDetail, EmailErrorLogModel emailErrorLog)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(Config.EmailConnection))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                AddParameter(command, "from", emailDetail.EmailFrom);
                AddParameter(command, "to", emailDetail.EmailTo);
                AddParameter(command, "cc", emailDetail.EmailCC);
                AddParameter(command, "subject", emailDetail.EmailSubject);
                AddParameter(command, "body", emailDetail.EmailBody);
                AddParameter(command, "eventId", emailDetail.EmailEventID);
                AddParameter(command, "orderDetailId", emailDetail.OrderDetailID);
                AddParameter(command, "hasAttachment", emailDetail.HasAttachment);
                AddParameter(command, "isSent", emailDetail.IsSent);
                // TrackEmail passes null here, and its SQL has no error placeholders to bind.
                if (emailErrorLog != null)
                {
                    AddParameter(command, "errorCode", emailErrorLog.ErrorCode);
                    AddParameter(command, "errorDescription", emailErrorLog.ErrorDescription);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameter(NpgsqlCommand command, string name, object value)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }
}
