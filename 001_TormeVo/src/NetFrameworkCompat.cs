/*
 * Compiled for .NET Framework 4.8 only: the few newer APIs the other files call that neither the
 * framework nor the Polyfill package gives it, with the behaviour they have on newer .NET. The DPI
 * mode cannot be changed after start on .NET Framework, so SetHighDpiMode only reports that;
 * SetLastPInvokeError calls the framework's internal setter of the last error.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }
}

namespace TormeVo
{
    internal static class NetFrameworkCompat
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(Marshal)
        {
            // The framework keeps this setter internal.
            public static void SetLastPInvokeError(int error) =>
                typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { error });
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        /// <summary>
        /// Cancelling stops the listener, and the pending accept then ends as cancelled.
        /// </summary>
        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparisonType)
        {
            var sb = new StringBuilder();
            int start = 0, at;
            while ((at = s.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                sb.Append(s, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return sb.Append(s, start, s.Length - start).ToString();
        }
    }
}
