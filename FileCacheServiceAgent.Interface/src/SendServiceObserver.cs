/*
 * Lazily created singleton that relays Send and GetStatus to a statically attached ISendObserver.
 * AttachSendObserver must run before either call, because both call the attached observer
 * directly.
 */
using System;
using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Interface
{
  public class SendServiceObserver
  {
    private static SendServiceObserver _instance;
    /// <summary>
    /// This field is static, so one attached observer serves every caller whichever instance is
    /// used.
    /// </summary>
    private static ISendObserver _sendObserver;

    public static SendServiceObserver Instance()
    {
      return SendServiceObserver._instance ?? (SendServiceObserver._instance = new SendServiceObserver());
    }

    private SendServiceObserver()
    {
    }

    public static void AttachSendObserver(ISendObserver observer) => SendServiceObserver._sendObserver = observer;

    public Guid Send(object message, string handlerType)
    {
      return SendServiceObserver._sendObserver.Send(message, handlerType);
    }

    public SendResult GetStatus(Guid id)
    {
      return SendServiceObserver._sendObserver.GetStatus(id);
    }
  }
}
