/*
 * Receives each queued EmailQueue message and passes its body to Email.SendEmail inside a
 * transaction that WCF completes automatically when the method returns normally. Exceptions from
 * sending are caught and only logged, so the method returns normally and the transaction
 * completes. The single-instance, single-concurrency behavior makes one shared object handle
 * messages one at a time.
 */
using FileLogger;
using MSMQEmailService_Belverex.Interface;
using MSMQEmailService_Belverex.Model;
using MSMQEmailService_Belverex.Utility;
using System;
using System.Net.Mail;
using System.ServiceModel;
using System.ServiceModel.MsmqIntegration;

namespace MSMQEmailService_Belverex.Repository
{
    /// <summary>
    /// This class implements a service that inherits IQueueService Interface. 
    /// This service receives messages from MSMQ.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    public class QueueService : IQueueService
    {
        private FileLogger.FileLogger Logger = FileLogger.FileLogger.SingleInstance;

        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
        public void ProcessIncomingMessage(MsmqMessage<EmailQueue> incomingEmailMessage)
        {
            Logger.LogMessage("MSMQ Email - Process for incoming message ********* Start *********", FileLogger.MessageType.Info);

            // Body is the EmailQueue deserialized from the MSMQ message.
            EmailQueue emailQueue = incomingEmailMessage.Body;

            try
            {
                Email.SendEmail(emailQueue);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("MSMQ Email Send Fail. Error: " + ex.Message, FileLogger.MessageType.Error);
            }
        }


    }
}
