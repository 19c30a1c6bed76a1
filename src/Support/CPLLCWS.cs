/*
 * Carries text messages over one ClientWebSocket. Link stores the address, and Open starts a
 * background task that connects and then reads whole messages. Send writes one message at a time
 * and blocks the calling thread. Results come back only through the delegate fields, raised on the
 * background task. Link must come before Open, and the socket can connect only once because it is
 * never replaced. Dispose cancels the read and ends the socket for good.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Text WebSocket client over ClientWebSocket. Open connects in the background; onOpened,
    /// onMessageReceived and onError report from there.
    /// </summary>
    public class CPLLCWS
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action<string> onMessageReceived;
        public Action<string> onError;

        /// <summary>
        /// Connects through a handler of its own, which accepts any server certificate, instead of
        /// the shared default one.
        /// </summary>
        public bool UseOwnClient { get; set; }

        private Uri uri;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// The single slot lets only one send run at a time; ClientWebSocket allows just one
        /// outstanding send.
        /// </summary>
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public void Link(string url)
        {
            onConsole?.Invoke($"CPLLCWS.Link({url})");
            // A malformed url throws here on the caller's thread, not through onError.
            uri = new Uri(url);
        }

        /// <summary>
        /// Connects, then reads messages until the socket closes or Dispose is called.
        /// </summary>
        public void Open()
        {
            // The task is not awaited, so any failure reaches the caller only through onException
            // and onError from run's catch.
            Task.Run(run);
        }

        private async Task run()
        {
            try
            {
                if (UseOwnClient)
                {
                    var handler = new SocketsHttpHandler();
                    // The callback returns true for every certificate, so a self-signed server
                    // connects.
                    handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    using (var invoker = new HttpMessageInvoker(handler))
                        await socket.ConnectAsync(uri, invoker, cancel.Token);
                }
                else
                    await socket.ConnectAsync(uri, cancel.Token);
                onConsole?.Invoke("CPLLCWS opened");
                onOpened?.Invoke();

                // A message larger than the buffer is gathered across reads. A 20000-byte message
                // takes at least three reads (8192, 8192, 3616) before EndOfMessage lets it be
                // decoded once.
                var buffer = new byte[8192];
                using (var message = new MemoryStream())
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                        // A close from the server ends the loop after onError; no close reply is
                        // sent.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            onError?.Invoke("Closed by the server");
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                            continue;
                        // Binary messages are gathered like text ones but then dropped. The stream
                        // is emptied after every whole message so that the next one starts clean.
                        // GetBuffer avoids a copy, with Length bounding the bytes decoded.
                        if (result.MessageType == WebSocketMessageType.Text)
                            onMessageReceived?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is reported once Dispose has cancelled the socket.
                if (cancel.IsCancellationRequested)
                    return;
                onException?.Invoke("CPLLCWS", ex);
                onError?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Sends one text message; waits until it is sent.
        /// </summary>
        public void Send(string message)
        {
            onConsole?.Invoke("CPLLCWS.Send");
            // The wait has no timeout. A failed send, including one made before the socket is
            // open, goes only to onException and is not rethrown. A null message is sent as empty
            // text.
            sending.Wait();
            try
            {
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message ?? string.Empty)), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCWS.Send", ex);
            }
            finally
            {
                sending.Release();
            }
        }

        public void Dispose()
        {
            // The cancel comes first so that run's catch sees IsCancellationRequested and reports
            // nothing.
            cancel.Cancel();
            socket.Dispose();
        }
    }
}
