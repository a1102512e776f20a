/*
 * Tests the Socket plug-in through its websocket server on the fixed port 55123: pages and typed
 * documents sent as JSON, lookup by process id or name, status for private windows, and that the
 * server is not restarted repeatedly. SendUntil connects, sends and polls the host until an answer
 * appears. The document retriever and the application status provider both read what the plug-in
 * received.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace Plugins.Tests;

[Collection("host")]
public class SocketPluginTests(PluginHostFixture fixture)
{
    /// <summary>
    /// Sends the message, as a browser does, until the host's answer shows it arrived: the
    /// websocket library can drop a message that comes in the same instant as the handshake or the close.
    /// </summary>
    private static T SendUntil<T>(string json, Func<T> answer) where T : class
    {
        // At most 20 connections, each polled 10 times 30 ms apart, which is about six seconds of
        // polling; it returns null if no answer ever appears.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // A new socket each time, disposed at the end of the iteration, so every attempt has
            // its own handshake and close.
            using var socket = new WebSocket("ws://127.0.0.1:55123/browser");
            socket.Connect();
            socket.Send(json);
            for (var poll = 0; poll < 10; poll++)
            {
                if (answer() is { } result)
                    return result;
                Thread.Sleep(30);
            }
        }
        return null;
    }

    private DocumentInfo Document(string processName, int? processId) =>
        fixture.Retriever<SocketDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });

    private ApplicationStatus? Status(string processName, int processId) =>
        fixture.Host.Services.GetRequiredService<IApplicationStatusProvider>().GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0);

    [Fact]
    public void PageMessageGivesHostAsGroupAndUrlAsName()
    {
        var document = SendUntil("""{"ProcessName":"firefox","ProcessId":4101,"Title":"Docs","Url":"https://docs.example.org/guide?page=2"}""",
            () => Document("firefox", 4101));

        // A page gives the URL's host as the group and the full URL, query included, as the name,
        // plus its title.
        Assert.Equal("docs.example.org", document.DocumentGroupName);
        Assert.Equal("https://docs.example.org/guide?page=2", document.DocumentName);
        Assert.Equal(DocumentTypes.HtmlAddress, document.DocumentType);
        Assert.Equal("Docs", document.Title);
    }

    [Fact]
    public void TypedMessageGivesItsOwnNamesAndAChatItsFileNameAsGroup()
    {
        var typed = SendUntil("""{"ProcessName":"writer","ProcessId":4102,"DocumentType":"Text","DocumentName":"plan.txt","DocumentGroup":"Plans"}""",
            () => Document("writer", 4102));
        var chat = SendUntil("""{"ProcessName":"chatapp","ProcessId":4103,"DocumentType":"Chat","Document":"/chats/team/Alice"}""",
            () => Document("chatapp", 4103));
        var unnamedGroup = SendUntil("""{"ProcessName":"notes","ProcessId":4104,"DocumentType":"Note","Document":"ideas"}""",
            () => Document("notes", 4104));

        // A typed message keeps its own group, name and type. A chat's group is the last path
        // segment of Document. A message of another type with no group uses Document as both group
        // and name.
        Assert.Equal(("Plans", "plan.txt", "Text"), (typed.DocumentGroupName, typed.DocumentName, typed.DocumentType));
        Assert.Equal(("Alice", "/chats/team/Alice"), (chat.DocumentGroupName, chat.DocumentName));
        Assert.Equal(("ideas", "ideas"), (unnamedGroup.DocumentGroupName, unnamedGroup.DocumentName));
    }

    [Fact]
    public void MessageIsFoundByProcessIdBeforeProcessName()
    {
        // One message carries a process id and one only the process name.
        SendUntil("""{"ProcessName":"browser","ProcessId":4105,"Url":"https://by-id.example/"}""", () => Document("browser", 4105));
        SendUntil("""{"ProcessName":"browser","Url":"https://by-name.example/"}""", () => Document("browser", null));

        // Asking with the sent id finds the first message; an unknown id with the name in another
        // case falls back to the name, so name matching ignores case.
        Assert.Equal("by-id.example", Document("browser", 4105).DocumentGroupName);
        Assert.Equal("by-name.example", Document("Browser", 999999).DocumentGroupName);
    }

    [Fact]
    public void ChatAppIsFoundUnderItsMappedProcessName()
    {
        // The message names the desktop process "Telegram Desktop", and it is found under
        // "Telegram".
        var document = SendUntil("""{"ProcessName":"Telegram Desktop","DocumentType":"Chat","Document":"chats/Bob"}""",
            () => Document("Telegram", 4106));

        // The null-conditional makes a missing answer fail the assertion instead of throwing.
        Assert.Equal("Bob", document?.DocumentGroupName);
    }

    [Fact]
    public void ListeningServerIsNotStartedAgainEachSecond()
    {
        var failedStarts = 0;
        // Counts first-chance InvalidOperationExceptions thrown in the websocket library,
        // including ones caught later, so a failed start on the taken port is seen. The handler
        // sees every thread.
        EventHandler<FirstChanceExceptionEventArgs> count = (_, e) =>
        {
            if (e.Exception is InvalidOperationException && e.Exception.TargetSite?.DeclaringType?.Assembly == typeof(WebSocketServer).Assembly)
                Interlocked.Increment(ref failedStarts);
        };
        AppDomain.CurrentDomain.FirstChanceException += count;
        // Waits two and a half seconds, long enough for a start that repeats every second to
        // happen at least twice.
        Thread.Sleep(2500);
        AppDomain.CurrentDomain.FirstChanceException -= count;

        Assert.Equal(0, failedStarts);
    }

    [Fact]
    public void StatusFollowsIsPrivate()
    {
        // A process that sent nothing has no status.
        Assert.Null(Status("nobody", 4107));

        var status = SendUntil("""{"ProcessName":"private-browser","ProcessId":4108,"IsPrivate":true,"Url":"https://secret.example/"}""",
            () => Status("private-browser", 4108) is { } s ? (object)s : null);
        var notPrivate = SendUntil("""{"ProcessName":"public-browser","ProcessId":4109,"IsPrivate":false,"Url":"https://open.example/"}""",
            () => Status("public-browser", 4109) is { } s ? (object)s : null);

        Assert.Equal(ApplicationStatus.Private, status);
        Assert.Equal(ApplicationStatus.NotPrivate, notPrivate);
    }
}
