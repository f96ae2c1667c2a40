/*
 * Opens an IPv4 TCP listening socket and keeps an asynchronous accept pending for its whole life,
 * passing each accepted socket to subscribers of the accept event. The constructor binds, listens
 * and starts the first accept; each callback ends that accept, runs the handler, then starts the
 * next one.
 */
using System;
using System.Net;
using System.Net.Sockets;

using pelrerex.chat.core.util;

namespace pelrerex.chat.core.net
{
    /// <summary>
    /// Listening socket that keeps accepting clients
    /// and hands each one to the accept handler
    /// </summary>
    public class NetListener : Socket, IDisposable
    {
        private const int BackLog = 512;

        public NetListener(IPAddress ipaddr, int port)
            : base(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            Bind(new IPEndPoint(ipaddr, port));
            Listen(BackLog);
            BeginAccept(BeginAcceptCallback, null);
        }

        public delegate void AcceptClientHandler(Socket client);
        public event AcceptClientHandler OnAcceptClientHandler;

        private void BeginAcceptCallback(IAsyncResult ar)
        {
            try
            {
                Socket socket = EndAccept(ar);
                if (OnAcceptClientHandler != null)
                    OnAcceptClientHandler(socket);
            }
            catch (Exception e)
            {
                Logger.ReleaseException(e);
            }
            finally
            {
                try
                {
                    // Re-arming in finally keeps listening after a failed accept or a throwing
                    // handler; the handler runs before this, so a slow handler delays the next
                    // accept.
                    BeginAccept(BeginAcceptCallback, null);
                }
                catch (Exception ex)
                {
                    Logger.LogTimeStamp("FATAL EXCEPTION, CAN NO LONGER LISTEN: SEE FOLLOWING");
                    Logger.ReleaseException(ex);
                }
            }
        }

        public new void Dispose()
        {
            try
            {
                // Shutdown can throw on a socket that is not connected, such as a listener, so
                // errors are ignored and Close still runs.
                Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {

            }
            Close();
        }
    }
}
