using Melmevo.Utilities;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CircuitToolsV3.Implementations.Classes
{
    internal class PipeMessageListener : IDisposable
    {
        private string pipeName;
        private NamedPipeServerStream pipeServer;
        private readonly CancellationTokenSource cancellationTokenSource;

        public PipeMessageListener(string pipeName)
        {
            this.pipeName = pipeName;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public event Action<string> MessageReceived;

        public void StartListening()
        {
            Task.Run(ListenAsync, cancellationTokenSource.Token);
        }

        private async Task ListenLoopAsync()
        {
            byte[] buffer;
            while (!cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In);
                    await pipeServer.WaitForConnectionAsync(cancellationTokenSource.Token);

                    buffer = new byte[1024];
                    int bytesRead = await pipeServer.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token);
                    if (bytesRead > 0)
                    {
                        string message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        MessageReceived?.Invoke(message);
                    }

                    pipeServer.Disconnect();
                    await pipeServer.DisposeAsync();
                    buffer = null;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    RLLogger.GetLogger().LogException(ex, false);
                    await Task.Delay(1000, cancellationTokenSource.Token);
                }
            }
        }

        public void Dispose()
        {
            cancellationTokenSource.Cancel();
            pipeServer?.Dispose();
            cancellationTokenSource.Dispose();
        }

        private async Task ListenAsync()
        {
            await ListenLoopAsync();
        }
    }
}
