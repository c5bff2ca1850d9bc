using MSMQEmailService_Belverex.Model;
using System.ServiceModel;
using System.ServiceModel.MsmqIntegration;

namespace MSMQEmailService_Belverex.Interface
{
    /// <summary>
    /// This is a service contract. 
    /// Specifying the type that get serialized and deserialized over MSMQ.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(EmailQueue))]
    public interface IQueueService
    {
        /// <summary>
        /// Receives one MSMQ message whose body is an EmailQueue.
        /// </summary>
        [OperationContract(IsOneWay = true, Action = "*")]
        void ProcessIncomingMessage(MsmqMessage<EmailQueue> incomingEmailMessage);
    }
}
