// Stand-in for the SteamQuery package (not served by any registry here): a real A2S_INFO query
// over UDP, with only the members the launcher calls.
namespace SteamQuery
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using SteamQuery.Enums;

    public class GameServerInformation
    {
        public string Name { get; set; } = "";
        public string Map { get; set; } = "";
        public string GameName { get; set; } = "";
        public int OnlinePlayers { get; set; }
        public int MaxPlayers { get; set; }
    }

    public class GameServer : IDisposable
    {
        private static readonly byte[] _InfoRequest =
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }.Concat(Encoding.ASCII.GetBytes("Source Engine Query\0")).ToArray();
        private readonly string _host;
        private readonly int _port;
        private readonly AddressFamily _addressFamily;
        private UdpClient? _client;

        public GameServerInformation Information { get; private set; } = new();

        public GameServer(string hostAndPort, AddressFamily addressFamily)
        {
            int separator = hostAndPort.LastIndexOf(':');
            _host = hostAndPort[..separator];
            _port = int.Parse(hostAndPort[(separator + 1)..]);
            _addressFamily = addressFamily;
        }

        public void Initialize()
        {
            _client = new UdpClient(_addressFamily);
            _client.Connect(_host, _port);
        }

        public async Task PerformQueryAsync(SteamQueryA2SQuery query)
        {
            // This stub ignores the Players and Rules flags and queries only the server
            // information, whereas the package also answers those queries.
            if (!query.HasFlag(SteamQueryA2SQuery.Information))
            {
                return;
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            byte[] response = await _Request(_InfoRequest, timeout.Token);

            // S2C_CHALLENGE: the request is sent again with the challenge appended.
            if (response[4] == 0x41)
            {
                response = await _Request(_InfoRequest.Concat(response[5..9]).ToArray(), timeout.Token);
            }

            if (response[4] != 0x49)
            {
                throw new InvalidDataException($"Unexpected A2S_INFO answer 0x{response[4]:X2}");
            }

            using var reader = new BinaryReader(new MemoryStream(response, 6, response.Length - 6));
            var information = new GameServerInformation
            {
                Name = _ReadString(reader),
                Map = _ReadString(reader)
            };
            _ReadString(reader); // folder
            information.GameName = _ReadString(reader);
            reader.ReadInt16(); // app id
            information.OnlinePlayers = reader.ReadByte();
            information.MaxPlayers = reader.ReadByte();
            Information = information;
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        private async Task<byte[]> _Request(byte[] request, CancellationToken token)
        {
            await _client!.SendAsync(request, token);
            return (await _client.ReceiveAsync(token)).Buffer;
        }

        private static string _ReadString(BinaryReader reader)
        {
            var bytes = new MemoryStream();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                bytes.WriteByte(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}

namespace SteamQuery.Enums
{
    [System.Flags]
    public enum SteamQueryA2SQuery
    {
        Information = 1,
        Players = 2,
        Rules = 4
    }
}
