using System.Net;

using Finkit.ManicTime.Shared.Logging;

using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
  /// <summary>
  /// Starts the WebSocket server for the browser extensions on this machine, unless it is already listening.
  /// </summary>
  private void CreateExtension()
  {
    if (_socketServer is { IsListening: true })
    {
      return;
    }

    try
    {
      _socketServer = new WebSocketServer(IPAddress.Loopback, _port, false);
      _socketServer.AddWebSocketService<DocumentExtension>("/");
      _socketServer.Start();
    }
    catch (Exception e)
    {
      ApplicationLog.WriteError(e);
    }
  }
}
