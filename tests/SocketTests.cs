/*
 * Tests the socket plug-in, which runs a WebSocket server that browser extensions send JSON
 * messages to. Send connects a client to port 4646 and sends messages once the session is open.
 * Track then polls the host until the message has been handled and asks once more for a single
 * answer of document and privacy status. The cases show how a message's process id and name pick
 * the process it answers for, and how URL, document type and privacy become the host's answer.
 */
using Example;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using WebSocketSharp;
using Xunit;

namespace Tests;

public class SocketTests
{
    // Sends the messages (JSON written with ' for ") to the plug-in's server as a browser extension does.
    private static WebSocket Send(params string[] messages)
    {
        // Each host starts its server on this fixed port, which is why test classes must not run
        // in parallel.
        var client = new WebSocket("ws://127.0.0.1:4646/");
        client.Connect();
        // the library drops a message that comes before its session is open; the pong comes a moment before it is
        Assert.True(client.Ping());
        Thread.Sleep(100);
        foreach (var message in messages)
            client.Send(message.Replace('\'', '"'));
        return client;
    }

    // The host's answer for the process once a message for it has been taken (messages are handled asynchronously).
    private static (string? Name, string? Group, string? Type, ApplicationStatus? Status) Track(PluginHost host, string process, int? pid)
    {
        // Gives the server up to 5 seconds, asking every 50 ms.
        for (var until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until; Thread.Sleep(50))
        {
            var (documents, status) = host.Track(process, pid, "title");
            // A document or a status alone is enough to show that the message was handled.
            if (documents[0] != null || status != null)
                break; // taken; ask again for an answer from one moment
        }
        var (answer, privacy) = host.Track(process, pid, "title");
        return (answer[0]?.DocumentName, answer[0]?.DocumentGroupName, answer[0]?.DocumentType, privacy);
    }

    [Fact]
    public void TheServerTakesMessagesFromEveryClientPastABadOne()
    {
        using var host = new PluginHost(TestData.NewFolder());
        // The unparsable first message must not stop the valid one after it on the same
        // connection.
        using var first = Send("not json", "{'ProcessId':101,'Url':'https://one.example/'}");
        using var second = Send("{'ProcessId':102,'Url':'https://two.example/'}");

        Assert.Equal("https://one.example/", Track(host, "p", 101).Name);
        Assert.Equal("https://two.example/", Track(host, "p", 102).Name);
    }

    /// <summary>
    /// For example, pid 201 is answered even though the process is "other", because the id matches.
    /// A 'web.application' document is grouped by its last path segment. An explicit DocumentName
    /// and DocumentGroup replace the Document text. A message without a document can still give a
    /// status.
    /// </summary>
    [Theory] // message -> the document and status of the process it names
    [InlineData("{'ProcessName':'p1','ProcessId':201,'Url':'https://example.org/a?b=1','IsPrivate':true}", "other", 201,
        "https://example.org/a?b=1", "example.org", "web.page", ApplicationStatus.Private)]
    [InlineData("{'ProcessName':'Firefox','Url':'https://example.net/','IsPrivate':false}", "FirefoxNightly", 202,
        "https://example.net/", "example.net", "web.page", ApplicationStatus.Normal)]
    [InlineData("{'ProcessId':203,'DocumentType':'web.application','Document':'https://app.example/suite/editor.html'}", "p", 203,
        "https://app.example/suite/editor.html", "editor.html", "web.application", null)]
    [InlineData("{'ProcessId':204,'DocumentType':'file.accessedName','Document':'Viewing https://files.example/x.pdf now'}", "p", 204,
        "https://files.example/x.pdf", "https://files.example/x.pdf", "file.accessedName", null)]
    [InlineData("{'ProcessId':205,'DocumentType':'mail','Document':'ignored','DocumentName':'Inbox','DocumentGroup':'me@example.org'}", "p", 205,
        "Inbox", "me@example.org", "mail", null)]
    [InlineData("{'ProcessId':206,'Title':'Start','IsPrivate':false}", "p", 206, null, null, null, ApplicationStatus.Normal)]
    [InlineData("{'ProcessId':207,'DocumentType':'file.accessedName','Document':'no address','IsPrivate':true}", "p", 207,
        null, null, null, ApplicationStatus.Private)]
    public void AMessageGivesTheDocumentAndStatusOfItsProcess(string message, string process, int pid,
        string? name, string? group, string? type, ApplicationStatus? status)
    {
        using var host = new PluginHost(TestData.NewFolder());
        using var client = Send(message);

        Assert.Equal((name, group, type, status), Track(host, process, pid));
    }

    [Fact]
    public void AProcessIdComesBeforeItsName()
    {
        using var host = new PluginHost(TestData.NewFolder());
        using var client = Send("{'ProcessName':'edge','ProcessId':301,'Url':'https://by-id.example/'}",
            "{'ProcessName':'edge','Url':'https://by-name.example/'}");

        // Pid 302 has no message of its own, so the name-only message answers, whatever the case.
        // Pid 301 still gets its own message, even though a later one names the same process.
        Assert.Equal("https://by-name.example/", Track(host, "Edge", 302).Name);
        Assert.Equal("https://by-id.example/", Track(host, "edge", 301).Name);
    }
}
