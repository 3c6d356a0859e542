using System;
using System.Diagnostics;
using System.IO;

namespace Satmon.Tests
{
    /// <summary>
    /// Runs the stand-in TMPropagator server (stubs/TMPropagatorServer) with its data file on the
    /// ports that Satmon's DataSource.xml names, until disposed.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        private readonly Process mProcess;
        private bool mDisposed;

        public StandInServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var info = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(dir, "TMPropagatorServer.exe") + "\" \"" + Path.Combine(dir, "TMPropagatorServer", "data.xml") + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            mProcess = Process.Start(info);
            string line = mProcess.StandardOutput.ReadLine();
            if (line == null || !line.Contains("TMPropagator stand-in:"))
            {
                Dispose();
                throw new Exception("the stand-in server did not start: " + line);
            }
            // Keep reading, so that the server never blocks on a full pipe.
            mProcess.StandardOutput.BaseStream.CopyToAsync(System.IO.Stream.Null);
        }

        public void Dispose()
        {
            if (mDisposed)
                return;
            mDisposed = true;
            if (!mProcess.HasExited)
            {
                mProcess.Kill();
            }
            mProcess.WaitForExit();
            mProcess.Dispose();
        }
    }
}
