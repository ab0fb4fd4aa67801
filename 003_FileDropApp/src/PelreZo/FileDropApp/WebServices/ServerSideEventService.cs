using System.Collections.Concurrent;
using PelreZo.Common;
using Microsoft.AspNetCore.Http.Features;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Keeps one open event stream per browser tab, keyed by the tab-supplied uid, and fans updates out
/// to every tab owned by the same user.
/// </summary>
public class ServerSideEventService
{
    private readonly ILogger Logger;
    /// <summary>
    /// Keyed by the query-string uid, not the user; one user can hold several entries, and a reused
    /// uid replaces the earlier tab's entry.
    /// </summary>
    private ConcurrentDictionary<Guid, SseClient> clients = new ();
    
    public enum ToastType
    {
        Success,
        Info,
        Warning,
        Error
    }

    public ServerSideEventService(WebApplication app, ILogger logger)
    {
        this.Logger = logger;
        app.MapGet("/sse", Sse);
    }

    private async Task Sse(HttpContext context)
    {
        // The uid is checked before authentication, so a malformed uid gets 400 even for an
        // anonymous caller.
        if (Guid.TryParse(context.Request.Query["uid"], out Guid sseUid) == false)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync("Missing UID");
            return;
        }

        var user = await context.GetUser();
        if (user == null)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Unauthorized");
            return;
        }
            
        context.Response.Headers.Append("Content-Type", "text/event-stream");
        context.Response.Headers.Append("Cache-Control", "no-cache");
        context.Response.Headers.Append("Connection", "keep-alive");

        // Flushing sends the headers at once so the browser opens the stream before any event is
        // ready.
        await context.Response.Body.FlushAsync();

        // Registered only after headers are flushed, so SendUpdate never writes to a response
        // whose headers are still pending.
        var client = this.clients[sseUid] = new ()
        {
            Response = context.Response,
            UserUid = user.Uid
        };
        try
        {
            while (context.RequestAborted.IsCancellationRequested == false)
            {
                // A line starting with a colon is an SSE comment; browsers ignore it, but it keeps
                // idle proxies from closing the connection.
                await client.Semaphore.WaitAsync();
                try
                {
                    await context.Response.WriteAsync(": keep-alive\n\n");
                    await context.Response.Body.FlushAsync();
                }
                finally
                {
                    client.Semaphore.Release();
                }
                // The delay ignores RequestAborted, so a closed connection can stay registered for
                // up to ten seconds.
                await Task.Delay(10_000); // Wait for 10 seconds before sending another keep-alive message
            }
        }
        catch
        {
            // connection probably closed
        }
        finally
        {
            // Runs on both abort and write failure, so an ended stream never stays in the
            // dictionary; a tab that reconnected with the same uid keeps its new entry.
            this.clients.TryRemove(new KeyValuePair<Guid, SseClient>(sseUid, client));
        }
    }

    public async Task UpdateQueue(Guid userUid, Guid flowUid, string html)
    {
        await SendUpdate(userUid, $"queue-{flowUid}", html, flowUid);
    }

    public async Task AppendCompletedFile(Guid userUid, Guid flowUid, string html)
    {
        await SendUpdate(userUid, $"processed-{flowUid}", html, flowUid);
    }

    private bool IsActiveFlow(Guid userUid, Guid flowUid)
    {
        if (clients.TryGetValue(userUid, out var client) == false)
            return false;
        if (client.UserUid == userUid)
            return false;
        return client.ActiveFlow == flowUid;
    }
    
    public async Task TokensUpdated(Guid userUid, int tokens)
    {
        await SendUpdate(userUid, "token-count", tokens.ToString());
    }

    public async Task SendToast(Guid userUid, ToastType type, string message)
    {
        // Sent under the generic "custom" event; the client tells toast kinds apart by the
        // lower-cased prefix, e.g. "toast-warning: Low balance".
        await SendUpdate(userUid, "custom", $"toast-" + type.ToString().ToLower() + ": " + message);
    }

    public async Task SendUpdate(Guid userUid, string eventName, string html, Guid? activeFlow = null)
    {
        // Find all clients of this user (multiple browsers or tabs might be open)
        var userClients = clients.Where(x => x.Value.UserUid == userUid).ToList();
        if (userClients.Count == 0)
            return;

        // The message payload only contains the HTML for the queue item
        string message =
            $"event: {eventName}\n" +
            $"data: {html.Replace("\n", " ")}\n\n";

        // Send SSE to each of the users clients (in case of multiple browsers or tabs)
        foreach (var sse in userClients)
        {
            try
            {
                var itemResponse = sse.Value.Response;
                if (itemResponse.HttpContext.RequestAborted.IsCancellationRequested)
                {
                    // this item has been cancelled, likely browser closed, clear it from the clients
                    clients.TryRemove(sse);
                    continue;
                }

                // Need to ensure only one message is sent at a time per client, SSE messages cannot overlap
                await sse.Value.Semaphore.WaitAsync();
                try
                {
                    await itemResponse.WriteAsync(message);
                    await itemResponse.Body.FlushAsync();
                }
                finally
                {
                    sse.Value.Semaphore.Release();
                }
            }
            catch (Exception ex)
            {
                // Any write failure drops only this client; the loop goes on to the user's other
                // tabs.
                this.clients.TryRemove(sse);
                this.Logger.ELog("Error sending SSE: " + ex.Message);
            }
        }
    }

    public void UpdateSessionFlow(Guid userUid, Guid sessionUid, Guid flowUid)
    {
        // The session must belong to the given user, so one user cannot set another's active flow.
        if (clients.TryGetValue(sessionUid, out var client) == false)
            return;
        if (client.UserUid != userUid)
            return;
        client.ActiveFlow = flowUid;
    }

    private class SseClient
    {
        public Guid UserUid { get; set; }
        public HttpResponse Response { get; set; }
        public Guid ActiveFlow { get; set; }
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
    }
}
