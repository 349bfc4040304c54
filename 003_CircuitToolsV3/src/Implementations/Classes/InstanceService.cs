/*
 * Lets only one copy of the program act as the host. The first caller takes a named system-wide
 * mutex and starts a background loop that serves one named-pipe client at a time. Any later copy
 * connects to that pipe and sends its first argument as a 4-byte length prefix followed by UTF-8
 * bytes. The host hands the path to the UI thread, then answers in the same framing with SUCCESS
 * or FAILURE, and the later copy returns whether it got SUCCESS.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using Melmevo.Utilities;

namespace CircuitToolsV3.Implementations.Classes
{
    /// <summary>
    /// Class that is used to prevent opening multiple instances of the software.
    /// </summary>
    public class InstanceService
    {
        /// <summary>
        /// Because this is a constant true, the listening loop ends only through its break on
        /// cancellation.
        /// </summary>
        private const bool isRunning = true;
        /// <summary>
        /// Created by StartServerAsync; its token cancels the connection wait and every pipe read
        /// and write on the host side.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;

        /// <summary>
        /// Every copy must use the same mutex and pipe names, or a later copy cannot find the host.
        /// </summary>
        private const string MutexName = "circuitTools3.application";
        private const string NamedPipeName = "circuitTools3.namedpipe";
        /// <summary>
        /// Upper bound, in bytes, on an accepted request; a 600-character ASCII path is 600 bytes,
        /// but non-ASCII characters take 2 to 4 bytes each.
        /// </summary>
        private const int MaxMessageLength = 1024;
        private const string SUCCESS = "SUCCESS";
        private const string FAILURE = "FAILURE";

        private Mutex? mutex;
        private bool success;

        public async Task<bool> TryActivateExistingInstance(string[] args)
        {
            // The mutex is kept in a field so that the first copy keeps holding it for as long as
            // the object lives.
            this.mutex = new Mutex(false, MutexName);
            try
            {
                // WaitOne(0) returns at once; true means this process now owns the mutex and is
                // the first copy.
                if (this.mutex.WaitOne(0))
                {
                    // StartNew returns a task that wraps ConnectionAsync's task, so this await
                    // ends once the loop reaches its first wait, and the caller gets false while
                    // the loop keeps listening.
                    await StartServerAsync();
                    return false;
                }
                else if (args.Length > 0)
                {
                    // With no arguments nothing is sent and success keeps its default of false.
                    this.success = await SendArgumentsToExistingInstanceAsync(args);
                }
                this.mutex.Close();
                this.mutex.Dispose();
                return this.success;
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
                return false;
            }
        }

        private async Task StartServerAsync()
        {
            cancellationTokenSource = new CancellationTokenSource();
            await Task.Factory.StartNew(ConnectionAsync);
        }

        private async Task ConnectionAsync()
        {
            while (isRunning)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    // A fresh server instance is built for each client; the asynchronous option
                    // lets the wait below be cancelled.
                    server  = new (NamedPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cancellationTokenSource!.Token);
                    await HandleClientAsync(server);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    RLLogger.GetLogger().LogException(ex, false);
                }
                finally
                {
                    // Runs after every client and after errors, so each pass of the loop starts
                    // with a new pipe instance.
                    server?.DisposeAsync();
                }
            }
        }

        private async Task HandleClientAsync(NamedPipeServerStream server)
        {
            try
            {
                if (cancellationTokenSource == null)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                }
                var lengthBuffer = new byte[4];
                // A single read may return fewer than 4 bytes; in that case the request is dropped
                // with no reply.
                var bytesRead = await server.ReadAsync(lengthBuffer.AsMemory(0, 4), cancellationTokenSource.Token);
                if (bytesRead >= 4)
                {
                    int messageLength = BitConverter.ToInt32(lengthBuffer, 0);
                    // A zero, negative or oversized length gets no reply, so the client reads 0
                    // bytes and reports false.
                    if ((messageLength > 0) && (messageLength <= MaxMessageLength))
                    {
                        var messageBuffer = new byte[messageLength];
                        var totalRead = 0;
                        while (totalRead < messageLength)
                        {
                            // Reads repeat until the declared length arrives; if the pipe closes
                            // early, the loop stops and only the bytes received are decoded.
                            bytesRead = await server.ReadAsync(messageBuffer.AsMemory(totalRead, messageLength - totalRead), cancellationTokenSource.Token);
                            if (bytesRead == 0)
                            {
                                break;
                            }
                            totalRead += bytesRead;
                        }
                        var filePath = Encoding.UTF8.GetString(messageBuffer, 0, totalRead);
                        // With no running WPF application there is no dispatcher, and the reply
                        // stays FAILURE.
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        string result = FAILURE;
                        if (dispatcher != null)
                        {
                            // The message is built and sent on the UI thread; the outcome is read
                            // from FailureMessages after Send returns.
                            result = await dispatcher.InvokeAsync(() =>
                            {
                                FileOpenRequestMessage message = FileOpenRequestMessage.Create(new[] { filePath }, true);
                                IServiceHelper.Send(message);
                                if (message.FailureMessages.Count > 0)
                                {
                                    return FAILURE;
                                }

                                return SUCCESS;
                            });
                        }
                        var responseBytes = Encoding.UTF8.GetBytes(result);
                        // The reply uses the same framing: SUCCESS is sent as the length 7
                        // followed by 7 bytes.
                        var responseLength = BitConverter.GetBytes(responseBytes.Length);
                        await server.WriteAsync(responseLength, 0, 4, cancellationTokenSource.Token);
                        await server.WriteAsync(responseBytes, 0, responseBytes.Length, cancellationTokenSource.Token);
                        await server.FlushAsync(cancellationTokenSource.Token);
                        // Pauses 100 ms before returning, after which ConnectionAsync disposes the
                        // pipe.
                        await Task.Delay(100);
                    }
                }
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }
        }


        private async Task<bool> SendArgumentsToExistingInstanceAsync(string[] args)
        {
            try
            {
                string response = string.Empty;
                using (NamedPipeClientStream client = new (".", NamedPipeName, PipeDirection.InOut, PipeOptions.None))
                {
                    // If no host answers within 2000 ms, this throws TimeoutException, which is
                    // logged below.
                    await client.ConnectAsync(2000);

                    // Only the first argument is sent; any others are ignored.
                    var message = args[0];
                    var messageBytes = Encoding.UTF8.GetBytes(message);
                    var lengthBytes = BitConverter.GetBytes(messageBytes.Length);
                    await client.WriteAsync(lengthBytes.AsMemory(0, 4));
                    await client.WriteAsync(messageBytes.AsMemory(0, messageBytes.Length));
                    await client.FlushAsync();
                    var lengthBuffer = new byte[4];
                    var bytesRead = await client.ReadAsync(lengthBuffer.AsMemory(0, 4));
                    // Zero bytes means the host closed without replying, for example after
                    // rejecting the length.
                    if (bytesRead == 0)
                    {
                        return false;
                    }
                    var responseLength = BitConverter.ToInt32(lengthBuffer, 0);
                    var responseBuffer = new byte[responseLength];

                    var totalRead = 0;

                    while (totalRead < responseLength)
                    {
                        bytesRead = await client.ReadAsync(responseBuffer.AsMemory(totalRead, responseLength - totalRead));
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        totalRead += bytesRead;
                    }
                    response = Encoding.UTF8.GetString(responseBuffer, 0, totalRead);
                    // Plain ordinal comparison, so only the exact text SUCCESS counts as success.
                    return string.Equals(response, SUCCESS);
                }
            }
            catch (TimeoutException)
            {
                RLLogger.GetLogger().LogMessage($"Named pipe connection to existing instance timed out.");
            }
            catch (Exception ex)
            {
                RLLogger.GetLogger().LogException(ex, false);
            }

            return false;
        }
    }
}
