/*
 * Runs a TCP listener on port 777 on all interfaces. One background thread accepts connections and
 * starts a background thread for each, and every connection handles a single exchange. The client
 * first sends a NETMessage. A Test message is echoed back. A DataTransfer message is answered with
 * WaitData, after which the server collects the announced number of bytes as AllData and hands
 * them to the RecieveData handler. If the handler returns data, the server announces its size,
 * waits for WaitData and then sends it; otherwise it sends NotNewData. The accept loop and the
 * connection threads share the connection list under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace Gold_Manager.NET
{
    class Server
    {
        /// <summary>
        /// Fixed port. The error text in SetupServerSocket names it too, so change both together.
        /// </summary>
        private int _port = 777;
        private Socket _serverSocket;
        private Thread _acceptThread;
        private List<ConnectionInfo> _connections = new List<ConnectionInfo>();
        /// <summary>
        /// Cleared by Stop before the socket closes, so the accept loop can tell a shutdown from an
        /// ordinary Accept failure.
        /// </summary>
        private bool work;
        /// <summary>
        /// Each control message is read with a single Receive into a buffer of this size, so it has
        /// to arrive within 2048 bytes.
        /// </summary>
        private int buffer_size = 2048;

        /// <summary>
        /// The handler gets the client's AllData and returns data to send back, or null when there
        /// is nothing new. It is invoked without a null check.
        /// </summary>
        public event OnRecieve RecieveData;

        public Server()
        {

        }

        public void Start()
        {
            if (SetupServerSocket())
            {
                work = true;
                _acceptThread = new Thread(AcceptConnections);
                _acceptThread.IsBackground = true;
                _acceptThread.Start();
            }
        }

        /// <summary>
        /// Closing the listening socket makes the blocking Accept throw. Because work is already
        /// false by then, the loop breaks instead of retrying.
        /// </summary>
        public void Stop()
        {
            work = false;

            if (_serverSocket.Connected)
            {
                _serverSocket.Shutdown(SocketShutdown.Both);
            }
            _serverSocket.Close();
        }

        private bool SetupServerSocket()
        {
            try
            {
                var ServerEndpoint = new IPEndPoint(IPAddress.Any, _port);
                _serverSocket = new Socket(ServerEndpoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
                _serverSocket.Bind(ServerEndpoint);
                // The enum member is cast to int and used as the listen backlog, which makes the
                // backlog a very large number.
                _serverSocket.Listen((int)SocketOptionName.MaxConnections);
                return true;
            }
            catch
            {
                MessageBox.Show("Ошибка прослушивания 777 порта. Режим сервера не активен.");
                return false;
            }
        }

        private void AcceptConnections()
        {
            while (work)
            {
                    var connectionInfo = new ConnectionInfo();
                    try
                    {
                        connectionInfo.Socket = _serverSocket.Accept();
                    }
                    catch
                    {
                        if (work == false)
                            break;
                        else
                            continue;
                    }

                    connectionInfo.Thread = new Thread(ProcessConnection);
                    connectionInfo.Thread.IsBackground = true;
                    // В список до запуска: короткое соединение удаляет себя, уже будучи в нем
                    lock (_connections)
                        _connections.Add(connectionInfo);
                    connectionInfo.Thread.Start(connectionInfo);
            }
        }

        private void ProcessConnection(object state)
        {
            var info = (ConnectionInfo)state;
            // Each Receive waits at most 3 seconds. A stalled client raises an exception, which
            // the empty catch swallows before finally closes the socket.
            info.Socket.ReceiveTimeout = 3000;
            byte[] buffer = new byte[buffer_size];

            try
            {
                // A zero-byte read means the peer closed, so nothing but cleanup follows.
                if (info.Socket.Receive(buffer) > 0)
                {
                    NETMessage res = XmlHealper.Deserealize<NETMessage>(buffer);
                    switch (res.Type)
                    {
                        case NETMessage.NETMessageType.Test:
                            // Echoes the full 2048-byte buffer, not just the bytes received.
                            info.Socket.Send(buffer);
                            break;

                        case NETMessage.NETMessageType.DataTransfer:
                            info.Socket.Send(XmlHealper.Serealize(new NETMessage(NETMessage.NETMessageType.WaitData)));

                            // Gathers chunks until the total reaches the length announced in the
                            // DataTransfer message. For example, 5000 bytes may arrive as 2048 +
                            // 2048 + 904. A zero read means the client quit early, so the method
                            // returns without calling the handler, and finally still cleans up.
                            int total = 0;
                            int size;
                            List<byte> lb = new List<byte>();
                            do
                            {
                                size = info.Socket.Receive(buffer);
                                if (size == 0)
                                    return;
                                total += size;
                                lb.AddRange(buffer.Take<byte>(size));
                            }
                            while (total < res.Length);

                            // The handler runs on this connection thread, not the UI thread.
                            AllData allData = RecieveData(XmlHealper.Deserealize<AllData>(lb.ToArray()));
                            if (allData != null)
                            {
                                byte[] bytes = XmlHealper.Serealize(allData);
                                info.Socket.Send(XmlHealper.Serealize(new NETMessage(bytes.Length)));

                                // A fresh buffer keeps the tail of the last payload chunk from
                                // trailing the WaitData reply.
                                buffer = new byte[buffer_size];
                                if (info.Socket.Receive(buffer) > 0)
                                {
                                    res = XmlHealper.Deserealize<NETMessage>(buffer);
                                    if (res.Type == NETMessage.NETMessageType.WaitData)
                                    {
                                        info.Socket.Send(bytes);
                                    }
                                }
                            }
                            else
                            {
                                info.Socket.Send(XmlHealper.Serealize(new NETMessage(NETMessage.NETMessageType.NotNewData)));
                            }

                            break;
                    }
                }
            }
            catch { }
            finally
            {
                // Shutdown is attempted only on a connected socket, but Close always runs. Removal
                // from the list takes the same lock that the accept loop uses to add.
                if (info.Socket.Connected)
                {
                    info.Socket.Shutdown(SocketShutdown.Both);
                }
                info.Socket.Close();
                lock (_connections)
                    _connections.Remove(info);
            }
        }

        /// <summary>
        /// Pairs each accepted socket with the thread serving it. Entries stay in _connections only
        /// while that thread runs.
        /// </summary>
        class ConnectionInfo
        {
            public Socket Socket;
            public Thread Thread;
        }

        public delegate AllData OnRecieve(AllData allData);
    }

    
}
