/*
 * Exchanges XML-serialized NETMessage and AllData bytes with a remote server over TCP, connecting
 * on demand and closing the socket in each call's finally block. TestIP checks that the server
 * echoes a Test message. SendData uploads the local data and hands the server's reply to
 * RecieveData subscribers. Every exception is swallowed, so callers see only false or no event.
 */
using System.Net.Sockets;
using System.Net;
using System.Linq;
using System;

namespace Gold_Manager.NET
{
    static class Client
    {
        private static Socket _serverSocket;
        
        private static int _port = 777;
        private static int buffer_size = 2048;

        /// <summary>
        /// Connects to the first IPv4 address of serverIP, with a 3-second receive timeout and a
        /// 1.5-second connect limit. Failures are swallowed, so the caller's next Send throws
        /// inside its own try.
        /// </summary>
        private static void Connect()
        {
            try
            {
                // IPv4-адрес хоста: Mono не соединяется по DnsEndPoint
                IPEndPoint destEp = new IPEndPoint(Dns.GetHostAddresses(GlobalSet.Settings.serverIP.Trim()).First(a => a.AddressFamily == AddressFamily.InterNetwork), _port);
                _serverSocket = new Socket(destEp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _serverSocket.ReceiveTimeout = 3000;
                _serverSocket.Connect(destEp, 1500);
            }
            catch { }
        }

        /// <summary>
        /// Starts an asynchronous connect and waits up to timeout milliseconds. On expiry it closes
        /// the socket and throws a TimedOut SocketException; otherwise EndConnect surfaces any
        /// connect error.
        /// </summary>
        private static void Connect(this Socket socket, EndPoint endpoint, int timeout)
        {
            var result = socket.BeginConnect(endpoint, null, null);

            bool success = result.AsyncWaitHandle.WaitOne(timeout, true);
            if (success)
            {
                socket.EndConnect(result);
            }
            else
            {
                socket.Close();
                throw new SocketException((int)SocketError.TimedOut);
            }
        }

        public delegate void OnRecieve(AllData allData);
        /// <summary>
        /// Вызывается, когда с сервера приходит обновление
        /// </summary>
        public static event OnRecieve RecieveData;

        /// <summary>
        /// Each call opens a fresh connection, since finally closes the socket. It returns true
        /// only when a non-empty reply deserializes to a Test message.
        /// </summary>
        public static bool TestIP()
        {
            try
            {
                byte[] recv_data = new byte[buffer_size];
                NETMessage netMessage = new NETMessage(NETMessage.NETMessageType.Test);

                // отправляем тестовый запрос
                if (_serverSocket == null || !_serverSocket.Connected)
                {
                    Connect();
                }
                _serverSocket.Send(XmlHealper.Serealize<NETMessage>(netMessage));

                return (_serverSocket.Receive(recv_data) > 0 && XmlHealper.Deserealize<NETMessage>(recv_data).Type == NETMessage.NETMessageType.Test);
            }
            catch { return false; }
            finally { _serverSocket?.Close(); }
        }

        /// <summary>
        /// Пытается отправить данные на сервер
        /// </summary>
        public static void SendData(AllData allData)
        {
            // Sends the payload length, and after a WaitData reply sends the payload. On a
            // DataTransfer reply it confirms with WaitData and reads that reply's Length bytes as
            // AllData. Any other reply, a closed connection or an exception ends without raising
            // RecieveData.
            try
            {
                // подключаемся к серверу
                if (_serverSocket == null || !_serverSocket.Connected)
                {
                    Connect();
                }

                // сериализация данных
                allData.LocalTime = DateTime.Now;
                byte[] allDataBytes = XmlHealper.Serealize<AllData>(allData);
                NETMessage netMessage = new NETMessage(allDataBytes.Length);

                // отправляем длину сообщения
                byte[] send_data = XmlHealper.Serealize<NETMessage>(netMessage);
                _serverSocket.Send(send_data);

                // получаем ответ (Wait Data)
                byte[] recv_data = new byte[buffer_size];
                if (_serverSocket.Receive(recv_data) > 0)
                {
                    netMessage = XmlHealper.Deserealize<NETMessage>(recv_data);

                    if (netMessage.Type == NETMessage.NETMessageType.WaitData)
                    {
                        // отправляем данные (Data)
                        _serverSocket.Send(allDataBytes);
                    }
                    else
                        return;
                }

                // получаем ответ (Data transfer) сообщения и начинаем передачу пакетов
                recv_data = new byte[buffer_size];
                if (_serverSocket.Receive(recv_data) > 0)
                {
                    netMessage = XmlHealper.Deserealize<NETMessage>(recv_data);
                    if (netMessage.Type == NETMessage.NETMessageType.DataTransfer)
                    {
                        // отправляем потверждение (Wait Data)
                        _serverSocket.Send(XmlHealper.Serealize<NETMessage>(new NETMessage(NETMessage.NETMessageType.WaitData)));

                        // полчаем данные
                        int recLength = 0;
                        var temp = new System.Collections.Generic.List<byte>();
                        do
                        {
                            // Appends only the bytes this read filled in the reused buffer. Stops
                            // once at least Length bytes have arrived; a zero-length read abandons
                            // the transfer.
                            int length = _serverSocket.Receive(recv_data);
                            if (length == 0)
                                return;
                            recLength += length;
                            temp.AddRange(recv_data.Take(length));
                        } while (recLength < netMessage.Length);

                        RecieveData(XmlHealper.Deserealize<AllData>(temp.ToArray()));
                    }
                }
            }
            catch { }
            finally { _serverSocket?.Close(); }
        }
    }
}
