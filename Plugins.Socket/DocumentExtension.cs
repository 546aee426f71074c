/*
 * Receives messages over the web socket, deserializes each JSON payload into a BrowserMessage and
 * stores it in one of DocumentSocketServer's static caches, where later lookups by process read
 * it. A message with a ProcessId is keyed by that id; one without is keyed by its lower-cased
 * ProcessName.
 */
using System.Timers;

using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using Newtonsoft.Json;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
  public class DocumentExtension : WebSocketBehavior
  {
    public DocumentExtension()
    {
      IgnoreExtensions = true;
    }

    protected override void OnMessage(MessageEventArgs e)
    {
      var jsonMessage = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
      if (!jsonMessage.ProcessId.HasValue)
      {
        // Lower-casing matches GetMessage, which also lower-cases the name it looks up.
        DocumentSocketServer.DocumentCacheByProcessName[jsonMessage.ProcessName.ToLower()] = jsonMessage;
      }
      else
      {
        DocumentSocketServer.DocumentCacheById[jsonMessage.ProcessId.Value] = jsonMessage;
      }
    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose(CloseEventArgs e)
    {
    }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e)
    {
    }
  }
}
