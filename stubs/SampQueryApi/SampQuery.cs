// Stands in for the SampQueryApi package, which no registry here serves: only what the launcher calls.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SampQueryApi
{
    public class SampQuery
    {
        private readonly IPAddress address;
        private readonly int port;

        public SampQuery(string ip, int port)
        {
            address = IPAddress.Parse(ip);
            this.port = port;
        }

        public SampServerInfoData GetServerInfo()
        {
            byte[] request = new byte[11];
            Encoding.ASCII.GetBytes("SAMP").CopyTo(request, 0);
            address.GetAddressBytes().CopyTo(request, 4);
            request[8] = (byte)port;
            request[9] = (byte)(port >> 8);
            request[10] = (byte)'i';

            using (UdpClient client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 3000;
                client.Send(request, request.Length, new IPEndPoint(address, port));
                IPEndPoint from = null;
                byte[] answer = client.Receive(ref from);
                return new SampServerInfoData
                {
                    Password = answer[11] != 0,
                    Players = BitConverter.ToUInt16(answer, 12)
                };
            }
        }
    }

    public class SampServerInfoData
    {
        public bool Password { get; set; }
        public ushort Players { get; set; }
    }
}
