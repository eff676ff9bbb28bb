/*
 * Lets one process per logon session act as the primary instance and lets later launches hand it a
 * text command instead of running on their own. The constructor decides primacy from a named
 * mutex; only the primary calls Start, which runs a background loop on a named pipe that reads one
 * line per connection and passes it to the callback. Secondary instances call Forward to send
 * their command over the same pipe. Dispose sets the stop flag, wakes the blocked listener with a
 * dummy connection, waits briefly for it, then releases and closes the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace CaptureToText
{
    internal sealed class SingleInstanceCoordinator : IDisposable
    {
        /// <summary>
        /// The Local\ prefix places the mutex in the current session's namespace, so instances in
        /// other sessions do not see each other.
        /// </summary>
        private const string MutexName = @"Local\CaptureToText.Singleton.v1";
        private const string PipeName = "CaptureToText.Command.v1";

        private readonly Mutex _mutex;
        private readonly bool _ownsMutex;
        private Thread _serverThread;
        /// <summary>
        /// Written by Dispose on one thread and read by the listener thread, so it is volatile to
        /// make the stop request visible without a lock.
        /// </summary>
        private volatile bool _stopping;

        public bool IsPrimary
        {
            get { return _ownsMutex; }
        }

        public SingleInstanceCoordinator()
        {
            bool created;
            // When the mutex already exists, asking for initial ownership does not grant it and
            // created comes back false, so ownership has to be won by the wait below.
            _mutex = new Mutex(true, MutexName, out created);
            if (created)
            {
                _ownsMutex = true;
                return;
            }
            /* A prior instance may be mid-exit — wait briefly before conceding. */
            try
            {
                // Waits up to 1.5 s; success means the earlier holder released the mutex and this
                // instance becomes primary.
                if (_mutex.WaitOne(1500))
                {
                    _ownsMutex = true;
                    Program.Log("singleton: acquired existing mutex (prior instance gone)");
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still handed to the waiting thread, so this instance owns
                // it and is treated as primary.
                _ownsMutex = true;
                Program.Log("singleton: took abandoned mutex after LIVE kill");
                return;
            }
            catch (Exception ex)
            {
                Program.Log("singleton WaitOne: " + ex.Message);
            }
            _ownsMutex = false;
        }

        public void Start(Action<string> onCommand)
        {
            // Only the primary listens, and a second Start call is ignored, so at most one
            // listener thread exists.
            if (!_ownsMutex || _serverThread != null) return;
            _serverThread = new Thread(() => Listen(onCommand));
            _serverThread.IsBackground = true;
            _serverThread.Name = "CaptureToText command listener";
            _serverThread.Start();
        }

        public bool Forward(string command)
        {
            // Up to 12 tries of a 300 ms connect plus a 120 ms pause, about 5 s in all before
            // giving up with false; exceptions other than timeout and IO propagate to the caller.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                        ".",
                        PipeName,
                        PipeDirection.Out))
                    {
                        pipe.Connect(300);
                        using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)))
                        {
                            writer.AutoFlush = true;
                            // A null command is sent as "activate"; the writer is created without
                            // a byte order mark.
                            writer.WriteLine(command ?? "activate");
                        }
                    }
                    return true;
                }
                catch (TimeoutException)
                {
                    Thread.Sleep(120);
                }
                catch (IOException)
                {
                    Thread.Sleep(120);
                }
            }
            return false;
        }

        private void Listen(Action<string> onCommand)
        {
            while (!_stopping)
            {
                try
                {
                    // A single server instance per pass: each connection yields one line, then the
                    // pipe is disposed and a new one is created for the next client.
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        pipe.WaitForConnection();
                        using (StreamReader reader = new StreamReader(pipe, Encoding.UTF8))
                        {
                            string command = reader.ReadLine();
                            // Null or blank lines are dropped, as is anything received after
                            // shutdown began, such as the dummy connection from Dispose.
                            if (!_stopping && !string.IsNullOrWhiteSpace(command))
                                onCommand(command);
                        }
                    }
                }
                catch (IOException)
                {
                    // A short pause keeps a repeating pipe error from spinning the loop.
                    if (!_stopping) Thread.Sleep(100);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void Dispose()
        {
            _stopping = true;

            if (_serverThread != null && _serverThread.IsAlive)
            {
                try
                {
                    // Connecting once unblocks WaitForConnection; the listener then reads no line,
                    // sees _stopping and leaves its loop.
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                        ".",
                        PipeName,
                        PipeDirection.Out))
                    {
                        pipe.Connect(100);
                    }
                }
                catch
                {
                    // The listener loop also ends as soon as _stopping is visible.
                }
                // Waits at most 500 ms; because the thread is a background thread it cannot keep
                // the process alive if it is still running.
                _serverThread.Join(500);
            }

            // Release is attempted only by the owner, and any error from releasing or disposing is
            // swallowed so Dispose never throws.
            if (_ownsMutex)
            {
                try { _mutex.ReleaseMutex(); }
                catch { }
            }
            try { _mutex.Dispose(); }
            catch { }
        }
    }
}
