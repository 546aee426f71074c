/*
 * Reports a process as Private or Normal from the IsPrivate flag in the message cached for it,
 * returning null when no message or flag is found.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProviderAttribute(ApplicationStatusPriority = ApplicationStatusPriority.High)]
public class SocketStatusProvider : IApplicationStatusProvider
{
  public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
  {
    var isPrivate = DocumentSocketServer.IsPrivate(
      process.ProcessName,
      process.ProcessId);

    // Это новый документ. Если плагин, которым можно получить такую информацию не установлен - будет null.
    //Это стандарт.
    if (isPrivate is not null)
    {
      // isPrivate is non-null here, so false maps to Normal and true to Private.
      if (isPrivate == false)
      {
        return ApplicationStatus.Normal;
      }
      else
      {
        return ApplicationStatus.Private;
      }
    }

    return null;
  }
}
