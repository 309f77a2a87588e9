using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PseudoStreamHandler
{
    // the data endpoint of one FTP control connection, listening on its local address
    public class PassiveListener : IDisposable
    {
        public event EventHandler Done;

        private TcpListener _listener;
        private TcpClient _client = null;
        private ManualResetEvent _connected = new ManualResetEvent(false);

        public PassiveListener(TcpClient control)
        {
            // Port 0 lets the system pick a free port. Binding to the control connection's local
            // address offers the data endpoint on the interface the client already reached.
            _listener = new TcpListener(((IPEndPoint)control.Client.LocalEndPoint).Address, 0);
            _listener.Start();
            // Only one accept is issued, so each listener serves exactly one data connection.
            _listener.BeginAcceptTcpClient(ar =>
            {
                // Stopping the listener before a client arrives ends the pending accept with
                // ObjectDisposedException, which is swallowed here.
                try
                {
                    _client = _listener.EndAcceptTcpClient(ar);
                    _connected.Set();
                }
                catch (ObjectDisposedException)
                { }
            }, null);
        }

        public IPEndPoint IPEndPoint
        {
            get { return (IPEndPoint)_listener.LocalEndpoint; }
        }

        // runs the operation once the client has connected to the data endpoint, then raises Done
        public void SetupOperationCallback(Action<PassiveListenerContext> operation, PassiveListenerContext context)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                // This blocks a pool thread until the accept callback has stored the client.
                _connected.WaitOne();
                context.Client = _client;
                try
                {
                    operation(context);
                }
                finally
                {
                    // Done is raised even when the operation throws.
                    if (Done != null)
                    {
                        Done(this, EventArgs.Empty);
                    }
                }
            });
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
