/*
 * Runs a local HTTP and WebSocket server on a single HttpListener prefix. Listen accepts one
 * request at a time, re-arms itself, refuses non-local callers and hands WebSocket upgrades and
 * plain requests to pool threads. HTTP requests must carry a localhost Origin and an /api/ path,
 * and are answered as JSON by HTTPHandlers routes under per-route timeouts. Each WebSocket gets a
 * receive loop that tracks editor projects in connectedProjects, reports their connects and
 * disconnects to the first connected client and passes messages to WSHandlers. Every send goes
 * through one static semaphore, and Close shuts the sockets first, then the listener.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VCCApp.Models;
using System.Text.Json;
using VCCApp.Extensions;
using VRC.PackageManagement.Core.Types;
using VRC.CreatorCompanion.Core;
using VRC.CreatorCompanion.Core.Models;

namespace VCCApp.Services;

public class ApiServer
{
    /// <summary>
    /// Raised after a WebSocket joins only when it is the sole connected client, i.e. the first
    /// after a time with none.
    /// </summary>
    public event EventHandler<WebSocket>? OnFrontendConnected;
    private WSHandlers _wsHandlers;
    private HTTPHandlers _httpHandlers;
    private HttpListener _listener;
    private CancellationToken _cancellationToken;
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// SendWSMessage serializes without these options; only HTTP responses use them.
    /// </summary>
    public static JsonSerializerOptions JsonOptions; // Should be initialized once in the constructor
    /// <summary>
    /// Order matters: index 0 is treated as the primary client that receives project connect and
    /// disconnect notices.
    /// </summary>
    private List<WebSocket> ConnectedClients = new();
    /// <summary>
    /// A lock around each send keeps two messages from being sent on one socket at the same
    /// time. A semaphore, since a send may resume on another thread than the one that took it.
    /// </summary>
    private static SemaphoreSlim WSLock = new(1, 1);
    /// <summary>
    /// Wait for the send lock, in milliseconds; past it the send is dropped and logged.
    /// </summary>
    private static int WS_LOCK_TIMEOUT = 10000;
    const int FORCE_CLOSE_TIMEOUT = 3000; // ms
    /// <summary>
    /// Maps a project socket to the project path it announced; each path is kept on at most one
    /// socket, because a newer connection evicts the older one.
    /// </summary>
    public Dictionary<WebSocket, string> connectedProjects = new();

    /// <summary>
    /// Binds and starts the listener right away, so a prefix that cannot be bound throws to the
    /// caller, then begins the accept loop.
    /// </summary>
    public ApiServer(string httpListenerPrefix)
    {
        this._cancellationTokenSource = new CancellationTokenSource();
        this._cancellationToken = _cancellationTokenSource.Token;
        JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new ObjectIdConverter() }
        };
        _listener = new HttpListener();
        _listener.Prefixes.Add(httpListenerPrefix);
        _listener.Start();

        _httpHandlers = new HTTPHandlers();
        _wsHandlers = new WSHandlers();

        if (_listener.IsListening)
            _listener.BeginGetContext(Listen, this._listener);
    }

    /// <summary>
    /// Serializes once and sends the same bytes to every open client while holding the lock for the
    /// whole loop, so one slow client delays the rest. The ToArray snapshot keeps joins and leaves
    /// during the loop from breaking the enumeration.
    /// </summary>
    public async Task SendWSMessage(WSMessage message)
    {
        var sendBuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)));
        await SendLocked(async () =>
        {
            // Distribute the messages asynchronously to all frontend connections
            foreach (var client in ConnectedClients.ToArray())
                if (client.State == WebSocketState.Open)
                    await client.SendAsync(sendBuffer, WebSocketMessageType.Text, true, _cancellationToken);
        });
    }

    /// <summary>
    /// A string is sent as it stands; any other object is serialized to JSON first.
    /// </summary>
    public async Task SendWSMessage(WebSocket client, object message)
    {
        string msgData;
        if (message is string s)
            msgData = s;
        else
            msgData = JsonSerializer.Serialize(message);
        var sendBuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(msgData));
        await SendLocked(() => client.SendAsync(sendBuffer, WebSocketMessageType.Text, true, _cancellationToken));
    }

    /// <summary>
    /// Runs a send under WSLock. A lock timeout throws, and is logged like any send failure. The
    /// lock is released before a failure is logged, since the log is itself sent here.
    /// </summary>
    private async Task SendLocked(Func<Task> send)
    {
        try
        {
            // WaitAsync returns false after the timeout, and the throw routes that case into the
            // same catch as a failed send.
            if (!await WSLock.WaitAsync(WS_LOCK_TIMEOUT))
                throw new TimeoutException("Timed out waiting to send on the WebSocket");
            try
            {
                await send();
            }
            finally
            {
                WSLock.Release();
            }
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e.Message);
        }
    }

    /// <summary>
    /// The cancellation check ends the loop after Close. EndGetContext comes before
    /// BeginGetContext, so the next accept is queued before this request is checked or processed.
    /// Only requests that IsLocal reports as local go on; others get 401.
    /// </summary>
    private void Listen(IAsyncResult result)
    {
        if (_cancellationToken.IsCancellationRequested)
            return;
        var context = _listener.EndGetContext(result);
        _listener.BeginGetContext(Listen, _listener); // Continue the loop
        if (!context.Request.IsLocal)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            context.Response.OutputStream.Flush();
            context.Response.Close();
            return;
        }
        // Both kinds run on the pool without being awaited, so Listen returns at once.
        if (context.Request.IsWebSocketRequest)
            Task.Run(() => HandleWSRequest(context).ConfigureAwait(false), _cancellationToken);
        else
            Task.Run(() => HandleHttpRequest(context).ConfigureAwait(false), _cancellationToken);
    }

    private async Task HandleWSRequest(HttpListenerContext context)
    {
        try {
            // Browsers always send an Origin on WebSocket upgrades; only accept those from localhost pages.
            // Editor projects connect without a browser and send no Origin.
            var originHeader = context.Request.Headers.Get("Origin");
            if (originHeader != null && (!Uri.TryCreate(originHeader, UriKind.Absolute, out var wsOrigin) || wsOrigin.Host != "localhost"))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
                return;
            }
            var socketCtx = await context.AcceptWebSocketAsync(null);
            var socket = socketCtx.WebSocket;
            // Added before the welcome and before the count check, so the count below includes
            // this socket.
            ConnectedClients.Add(socket); // Add the client to the list of active connections
            var welcomeMessage = new {
                success = true,
                message = "Welcome to the VCC WebSocket API"
            };
            await SendWSMessage(socket, new WSMessage()
            {
                messageType = "welcome",
                data = welcomeMessage
            }); // Send a welcome message to the client
            // E.g. the frontend opens first, the count is 1 and the event fires; an editor joining
            // while it is open makes 2, and nothing fires.
            if (ConnectedClients.Count == 1)
                OnFrontendConnected?.Invoke(this, socket);
            try
            {
                while (socket.State == WebSocketState.Open && !_cancellationToken.IsCancellationRequested)
                {
                    // Reads of 4096 bytes are joined until the end of the message.
                    var receiveBuffer = new ArraySegment<byte>(new byte[4096]);
                    // A fresh stream per message, so bytes never carry over between messages.
                    var received = new MemoryStream();
                    WebSocketReceiveResult receiveResult;
                    do
                    {
                        receiveResult = await socket.ReceiveAsync(receiveBuffer, _cancellationToken);
                        received.Write(receiveBuffer.Array!, 0, receiveResult.Count);
                    } while (!receiveResult.EndOfMessage);
                    // A close frame from the peer is answered and ends the loop; the finally then
                    // removes the socket.
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", _cancellationToken);
                        break;
                    }
                    // GetBuffer exposes the stream's whole backing array, so the length limits the
                    // decode to the bytes actually received.
                    var message = Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length);
                    // Malformed JSON throws here; the catch below logs it unless the socket is a
                    // registered project, and the finally drops the connection.
                    var receivedMessage = JsonSerializer.Deserialize<WSMessage>(message);
                    if (receivedMessage.messageType == "projectConnected")
                    {
                        // The data's string form is used as the project path and matched against
                        // the stored Path below.
                        string? projectFullName = receivedMessage.data.ToString();
                        // A socket that has already registered is ignored here, so repeating the
                        // message changes nothing, though it still reaches WSHandlers below.
                        if (projectFullName is not null && !connectedProjects.ContainsKey(socket))
                        {
                            // The same path on another socket means the old connection is stale:
                            // it is closed and removed, and the new socket takes over. With its
                            // entry gone, the old socket's own finally sends no disconnect notice.
                            if (connectedProjects.ContainsValue(projectFullName))
                            {
                                WebSocket? staleSocket = connectedProjects.FindFirstKeyByValue(projectFullName);
                                if (staleSocket != null)
                                {
                                    try
                                    {
                                        await staleSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", _cancellationToken);
                                        staleSocket.Dispose();
                                    }
                                    catch (Exception)
                                    {
                                        // A socket that dropped without a clean close cannot be
                                        // closed again; the new connection goes on.
                                    }
                                    finally
                                    {
                                        connectedProjects.Remove(staleSocket);
                                    }
                                }
                            }
                            connectedProjects.Add(socket, projectFullName);
                            VRCLibLogger.LogInfo($"{projectFullName} has connected to the VCC.");
                            // Update the project in the database.
                            var project = VCCDatabase.Instance.ProjectsCollection.FindOne(p => p.Path == projectFullName);
                            // Refreshes the stored record from a UnityProject built from the path
                            // when a record with that Path exists; otherwise nothing is updated.
                            project?.UpdateFromUnityProject(new UnityProject(projectFullName));
                            WebSocket firstSocket = ConnectedClients[0]; // As this runs for every new socket, there is always at least one. 
                            // Forwards the original projectConnected message to the first
                            // connected client.
                            await SendWSMessage(firstSocket, receivedMessage);
                        }
                    }
                    // Every message, projectConnected included, is offered to WSHandlers; a null
                    // response sends nothing back.
                    if (_wsHandlers.TryGetHandler(receivedMessage, out var handler))
                    {
                        var response = await handler(receivedMessage);
                        if (response != null)
                            await SendWSMessage(socket, response);
                    }
                }
            }
            catch (OperationCanceledException)   // Ignore when the main token is cancelled, normal exit
            {
            }
            catch (Exception e)
            {
                // Failures on sockets registered as projects are not logged; failures on any other
                // socket are.
                if (!connectedProjects.ContainsKey(socket))
                {
                    VRCLibLogger.LogError($"Socket exception {e.GetType().Name}: {e.Message}");
                }
            }
            finally
            {
                // A registered project socket is reported as disconnected while it is still in the
                // list, and is removed only afterwards.
                if (ConnectedClients.Count > 0 && connectedProjects.ContainsKey(socket))
                {
                    await NotifyProjectClosure(socket);
                }
                ConnectedClients.Remove(socket);
                socket.Dispose();
                VRCLibLogger.LogInfo("Closing a websocket connection.");
            }
        }
        catch (Exception)
        {
            // Reached when the upgrade or a step before the receive loop throws; errors inside the
            // loop are handled above.
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Sends projectDisconnected with the project path to the first connected client only if that
    /// socket is open, then drops the mapping either way.
    /// </summary>
    private async Task NotifyProjectClosure(WebSocket socket)
    {
        if (connectedProjects.ContainsKey(socket))
        {
            VRCLibLogger.LogInfo(connectedProjects[socket] + " has disconnected.");
            WebSocket primarySocket = ConnectedClients[0];
            if(primarySocket.State == WebSocketState.Open)
            {
                var response = new WSMessage
                {
                    messageType = "projectDisconnected",
                    data = connectedProjects[socket]
                };
                await SendWSMessage(primarySocket, response);
            }
            connectedProjects.Remove(socket);
        }
    }


    /// <summary>
    /// Runs the request through fixed gates in order: a URL and an Origin must exist, the Origin
    /// host must be localhost, OPTIONS ends as a preflight, and the path must start with /api/.
    /// Only then is a route looked up.
    /// </summary>
    private async Task HandleHttpRequest(HttpListenerContext context)
    {
        // A missing Origin gets 500 with no body.
        if (context.Request.Url == null || context.Request.Headers.Get("Origin") == null)
        {
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            await context.Response.OutputStream.FlushAsync(_cancellationToken);
            context.Response.Close();
            return;
        }
        // An Origin that is not an absolute URI, such as "null", is treated like a foreign one.
        Uri.TryCreate(context.Request.Headers.Get("Origin"), UriKind.Absolute, out var origin);

        // We're going to be very permissive here, because we're only running locally and we don't want to break anything
        if (origin?.Host == "localhost")
        {
            context.Response.AddHeader("Access-Control-Allow-Origin", origin.Scheme + "://" + origin.Authority);
            context.Response.AddHeader("Access-Control-Allow-Headers", "*");
            context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
        }
        else
        {
            // A foreign origin is closed with no CORS headers and no body, under the default 200
            // status.
            await context.Response.OutputStream.FlushAsync(_cancellationToken);
            context.Response.Close();
            return;
        }

        if (context.Request.HttpMethod == "OPTIONS")
        {
            // Preflight answers 200 with the CORS headers set above, before the path is checked.
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            await context.Response.OutputStream.FlushAsync(_cancellationToken);
            context.Response.Close();
            return;
        }

        // Process the request and generate a response
        if (!context.Request.Url.AbsolutePath.StartsWith("/api/"))
        {
            // E.g. /index.html is refused with 400; only paths under /api/ reach the routes.
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await context.Response.OutputStream.FlushAsync(_cancellationToken);
            context.Response.Close();
            return;
        }

        // The options carry the route's Timeout in milliseconds.
        if (_httpHandlers.TryGetHandler(context.Request, out var handler, out var options))
        {
            IApiResponse? result = null;
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.ContentType = "application/json";
            var timeoutTokenSource = new CancellationTokenSource(options.Timeout);
            // E.g. a Timeout of 15000 prints as "15.0" in the messages below.
            var timeoutFormatted = TimeSpan.FromMilliseconds(options.Timeout).TotalSeconds.ToString("F1");
            try
            {
                timeoutTokenSource.Token.ThrowIfCancellationRequested();
                // WaitAsync stops waiting when the timeout token fires but does not stop the
                // handler, which keeps running in the background.
                await Task.Run(async () =>
                {
                    result = await handler(context.Request);
                    // ApiError results are forced to report failure whatever the handler set.
                    if (result is ApiError)
                        result.success = false;
                }, _cancellationToken).WaitAsync(timeoutTokenSource.Token);
            }
            catch (TaskCanceledException) when (timeoutTokenSource.IsCancellationRequested)  // Internal timeout
            {
                // Return 408 Request Timeout
                VRCLibLogger.LogError($"Request timed out after {timeoutFormatted} seconds");
                // The 408 branch is taken only when the timeout token caused the cancel.
                context.Response.StatusCode = (int)HttpStatusCode.RequestTimeout;
                result = new ApiError()
                {
                    success = false,
                    error = "Request Timeout",
                    data = $"Request timed out after {timeoutFormatted} seconds"
                };
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested || timeoutTokenSource.IsCancellationRequested)  // External timeout
            {
                // Return 400 Bad Request
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                // Reached when the server token cancels, as after Close, or on an
                // OperationCanceledException while the timeout token is set; both map to 400.
                result = new ApiError()
                {
                    success = false,
                    error = "Request Canceled",
                    data = $"Request was canceled after {timeoutFormatted} seconds"
                };
            }
            catch (Exception e)
            {
                // Return 500 Internal Server Error
                VRCLibLogger.LogError($"Failed to handle HTTP request: {e.Message}");
                // Any other failure returns a generic 500 body; the detail goes only to the log.
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                result = new ApiError()
                {
                    success = false,
                    error = "Internal Server Error",
                    data = "An internal server error occurred"
                };
            }
            finally
            {
                // Cancelling and then disposing stops the source's timer on every path.
                timeoutTokenSource.Cancel();
                timeoutTokenSource.Dispose();
            }

            // A handler that returned null produces the JSON literal null as the body.
            var jsonString = JsonSerializer.Serialize(result, JsonOptions);
            await new MemoryStream(Encoding.UTF8.GetBytes(jsonString)).CopyToAsync(context.Response.OutputStream, _cancellationToken);
        }
        else
        {
            // An unmatched /api/ path drains any request body and answers 404.
            if (context.Request.InputStream != Stream.Null)
                _ = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            await context.Response.OutputStream.FlushAsync(_cancellationToken);
            context.Response.Close();
            return;
        }

        await context.Response.OutputStream.FlushAsync(_cancellationToken);
        context.Response.Close();
    }

    /// <summary>
    /// Sockets are closed one after another, each given up to 3 s, and any that time out or fail
    /// are aborted. Only then is the token cancelled, which stops the accept loop and the receive
    /// loops, and the listener is stopped and released.
    /// </summary>
    public void Close()
    {
        // First try to close all the sockets gracefully, respecting the timeout
        foreach (var socket in ConnectedClients.ToArray())
            try
            {
                // Waits up to 3 s per socket; a close that times out or fails is aborted.
                if (!socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "VCC is shutting down", _cancellationToken).Wait(FORCE_CLOSE_TIMEOUT, _cancellationToken))
                    socket.Abort();
            }
            catch (Exception)
            {
                socket.Abort();
            }
        _cancellationTokenSource.Cancel();
        _listener.Stop();
        _listener.Close();
    }

    ~ApiServer()
    {
        // After Close the listener no longer reports listening, so the finalizer does not close a
        // second time.
        if (_listener.IsListening)
            Close();
    }
}
