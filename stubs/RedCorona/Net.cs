// Stand-in for the RedCorona.Net socket library, written from the driver's and the server's
// calls: TCP connections that carry newline-terminated text, each received line raised as OnRead
// on the receiving thread.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RedCorona.Net
{
    public enum MessageType { Unmessaged, Line, Custom }

    public delegate void ConnectionRead(ClientInfo ci, string text);
    public delegate void ConnectionReadMessage(ClientInfo ci, uint code, byte[] bytes, int len);
    public delegate bool ClientEvent(Server serv, ClientInfo new_client);

    public static class Sockets
    {
        public static Socket CreateTCPSocket(string address, int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Parse(address), port);
            return socket;
        }
    }

    public class ClientInfo
    {
        private static int nextId;
        private readonly Socket socket;
        private readonly object sendLock = new object();

        public ClientInfo(Socket socket, bool startNow)
        {
            this.socket = socket;
            ID = Interlocked.Increment(ref nextId);
            if (startNow)
                BeginReceive();
        }

        public int ID { get; private set; }
        public MessageType MessageType { get; set; }
        public event ConnectionRead OnRead;
        public event ConnectionReadMessage OnReadMessage;

        public void BeginReceive()
        {
            new Thread(ReceiveLines) { IsBackground = true }.Start();
        }

        public void Send(string text)
        {
            Send(Encoding.UTF8.GetBytes(text));
        }

        public void SendMessage(uint code, byte[] bytes, byte paramType, int len)
        {
            Send(bytes, len);
        }

        internal void Send(byte[] bytes, int len = -1)
        {
            lock (sendLock)
                socket.Send(bytes, len < 0 ? bytes.Length : len, SocketFlags.None);
        }

        internal void Close()
        {
            socket.Close();
        }

        private void ReceiveLines()
        {
            var buffer = new byte[4096];
            var line = new List<byte>();
            try
            {
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != '\n')
                        {
                            line.Add(buffer[i]);
                            continue;
                        }
                        string text = Encoding.UTF8.GetString(line.ToArray());
                        line.Clear();
                        OnRead?.Invoke(this, text);
                    }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }

    public class Server
    {
        private readonly TcpListener listener;
        private readonly List<ClientInfo> clients = new List<ClientInfo>();

        public Server(int port, ClientEvent handler, IPAddress address)
        {
            if (handler != null)
                ClientReady += handler;
            listener = new TcpListener(address, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public event ClientEvent ClientReady;

        public void Broadcast(byte[] bytes)
        {
            lock (clients)
                foreach (ClientInfo client in clients)
                    client.Send(bytes);
        }

        public void Close()
        {
            listener.Stop();
            lock (clients)
                foreach (ClientInfo client in clients)
                    client.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = new ClientInfo(listener.AcceptSocket(), false);
                    lock (clients)
                        clients.Add(client);
                    if (ClientReady == null || ClientReady(this, client))
                        client.BeginReceive();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
