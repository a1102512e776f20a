/*
 * Reports whether the active process is in private mode, using the IsPrivate flag last sent for it
 * over the socket.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Realtime)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            // Null when no message is cached or the message leaves IsPrivate unset; otherwise true
            // maps to Private and false to NotPrivate.
            var state = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            if (state == null)
                return null;

            return state.Value
                ? ApplicationStatus.Private
                : ApplicationStatus.NotPrivate;
        }
    }
}
