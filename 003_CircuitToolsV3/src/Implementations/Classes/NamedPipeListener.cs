using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melmevo.Utilities;
using Encoding = System.Text.Encoding;

namespace CircuitToolsV3.Implementations.Classes;

#nullable disable
internal class NamedPipeListener : IDisposable
{
  private string _pipeName;
  private readonly CancellationTokenSource cancellationTokenSource;

  public event Action<string> MessageReceived;

  public NamedPipeListener(string pipeName)
  {
    this._pipeName = pipeName;
    this.cancellationTokenSource = new CancellationTokenSource();
  }

  public void Start() => Task.Run(new Func<Task>(this.RunListenerAsync), this.cancellationTokenSource.Token);

  private async Task ListenForMessagesAsync()
  {
    while (!this.cancellationTokenSource.Token.IsCancellationRequested)
    {
      try
      {
        NamedPipeServerStream pipeServer = new NamedPipeServerStream(this._pipeName, PipeDirection.In, -1);
        await pipeServer.WaitForConnectionAsync(this.cancellationTokenSource.Token);
        Task.Run(async () =>
        {
          try
                    {
                        byte[] buffer = new byte[1024];
                        int length = await pipeServer.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token);

                        if (length > 0)
                        {
                            var message = Encoding.UTF8.GetString(buffer, 0, length);
                            MessageReceived?.Invoke(message);
                        }
                    }
                    finally
                    {
                        pipeServer.Disconnect();
                        await pipeServer.DisposeAsync();
                    }
        });
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch (Exception ex)
      {
        RLLogger.GetLogger().LogException(ex, false);
        await Task.Delay(1000, this.cancellationTokenSource.Token);
      }
    }
  }

  public void Dispose()
  {
    this.cancellationTokenSource.Cancel();
    this.cancellationTokenSource.Dispose();
  }

  private async Task RunListenerAsync() => await this.ListenForMessagesAsync();
}
