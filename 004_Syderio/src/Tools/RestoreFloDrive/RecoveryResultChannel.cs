using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Tools.RestoreFloDrive
{
    /// <summary>
    /// Carries the result text of one elevated attempt back to the window that started it, over
    /// a named pipe named after the attempt. The window opens the pipe before it starts the
    /// elevated copy; the elevated copy connects, writes its result and closes.
    /// </summary>
    internal sealed class RecoveryResultChannel : IDisposable
    {
        /// <summary>The same 1 MiB bound the result file is read with.</summary>
        private const int MaximumResultBytes = 1024 * 1024;
        private readonly NamedPipeServerStream pipe;

        internal RecoveryResultChannel(Guid attempt)
        {
            pipe = new NamedPipeServerStream(PipeName(attempt), PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private static string PipeName(Guid attempt)
        {
            return "Syderio.RestoreFloDrive.Result." + attempt.ToString("N");
        }

        /// <summary>
        /// Waits up to the timeout for the elevated copy to connect and close. Returns null when
        /// nothing arrives in time, the text is too large or the pipe fails, so the caller falls
        /// back to the result file. It never throws.
        /// </summary>
        internal async Task<string> ReceiveAsync(TimeSpan timeout)
        {
            try
            {
                using (var cancel = new CancellationTokenSource(timeout))
                {
                    await pipe.WaitForConnectionAsync(cancel.Token).ConfigureAwait(false);
                    var received = new MemoryStream();
                    var buffer = new byte[4096];
                    int read;
                    while ((read = await pipe.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false)) > 0)
                    {
                        received.Write(buffer, 0, read);
                        if (received.Length > MaximumResultBytes) return null;
                    }
                    return Encoding.UTF8.GetString(received.ToArray());
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Called by the elevated copy. The window may already have gone, so the connection waits
        /// at most 5 s; a failure is the caller's to ignore, since the result file is also written.
        /// </summary>
        internal static void Send(Guid attempt, string result)
        {
            using (var client = new NamedPipeClientStream(".", PipeName(attempt), PipeDirection.Out))
            {
                client.Connect(5000);
                var bytes = Encoding.UTF8.GetBytes(result ?? "");
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
            }
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
