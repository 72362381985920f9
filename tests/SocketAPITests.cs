/*
 * Tests SocketAPI and SocketDEncrypt with xUnit over loopback TCP. The login test runs a fake
 * server on a background task that sends the 40-byte accept and 28-byte reply, optionally split,
 * and parses the 120-byte request. Control tests let each API call connect, send one packet and
 * close; Control then checks the size, marker and checksum and decrypts the packet with Decode,
 * which reaches private SocketDEncrypt members by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using QPServiceAPI;
using Xunit;

public class SocketAPITests
{
    const string Token = "0123456789abcdef0123456789ABCDEF";

    static TcpListener Listen()
    {
        // Port 0 lets the system pick a free port, which Port reads back, so the tests never clash
        // over a fixed port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Takes null because the field is static; if the name does not match a private static field,
    /// GetField returns null and the helper throws.
    /// </summary>
    static object Static(string name) =>
        typeof(SocketDEncrypt).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    static byte[] Unicode(string text) => Encoding.Unicode.GetBytes(text);

    // 解密：第8..11字节为密匙，从第4字节起按4字节滚动异或，再按 encryptTable 逐字节还原
    static byte[] Decode(byte[] packet)
    {
        var table = (byte[])Static("encryptTable");
        var code = (uint)Static("ENCRYPT_CODE");
        var rotateKey = typeof(SocketDEncrypt).GetMethod("RotateKey", BindingFlags.NonPublic | BindingFlags.Instance);
        var encrypt = new SocketDEncrypt(8, 4);
        // Wraps the private RotateKey so the loop can feed it 16-bit halves of a word, narrowing
        // to ushort on the way in.
        Func<uint, uint> rotate = half => (ushort)rotateKey.Invoke(encrypt, new object[] { (ushort)half });

        // Bytes 0..3 are the unencrypted lead and 8..11 the key, so the body is bytes 4..7 plus 12
        // onward, rounded down to whole words: 88 gives 80; 350 gives 344, with two zero bytes
        // left at the end.
        byte[] data = new byte[(packet.Length - 5) / 4 * 4];
        Buffer.BlockCopy(packet, 4, data, 0, 4);
        Buffer.BlockCopy(packet, 12, data, 4, packet.Length - 12);
        uint key = BitConverter.ToUInt32(packet, 8);
        for (int offset = 0; offset < data.Length; offset += 4)
        {
            uint word = BitConverter.ToUInt32(data, offset);
            BitConverter.GetBytes(word ^ key).CopyTo(data, offset);
            // The next key comes from the still-encrypted word, read before it was overwritten, so
            // words must be decoded in order.
            key = (rotate(word & 0xFFFF) | rotate(word >> 16) << 16) ^ code;
        }
        // Drops the 4 lead and 4 key bytes (88 becomes 80), which also cuts off the zero padding.
        byte[] plain = new byte[packet.Length - 8];
        for (int i = 0; i < plain.Length; i++)
        {
            // Maps each byte through the table, then subtracts 3 times its position, wrapping at
            // 256.
            plain[i] = (byte)(table[data[i]] - 3 * i);
        }
        return plain;
    }

    // 服务器收下一个控制包并解密，检查包头后返回主命令、子命令之后的字段
    static byte[] Control(Action<SocketAPI> call, short subCmd, int size)
    {
        byte[] packet;
        var listener = Listen();
        try
        {
            // The call runs before AcceptSocket because the connection waits in the listener
            // backlog; CopyTo only returns once the API side closes, so a call that kept its
            // socket open would hang here.
            call(new SocketAPI("127.0.0.1", Port(listener)));
            using var client = listener.AcceptSocket();
            using var received = new MemoryStream();
            new NetworkStream(client).CopyTo(received);
            packet = received.ToArray();
        }
        finally
        {
            listener.Stop();
        }

        Assert.Equal(size, packet.Length);
        Assert.Equal(119, packet[0]);
        Assert.Equal(size, BitConverter.ToUInt16(packet, 2));
        byte[] plain = Decode(packet);
        // The checksum at offset 1 is the negated sum of the decoded bytes, so the two add up to
        // zero modulo 256.
        Assert.Equal((byte)-plain.Sum(b => b), packet[1]);
        Assert.Equal(300, BitConverter.ToInt16(plain, 0));
        Assert.Equal(subCmd, BitConverter.ToInt16(plain, 2));
        return plain.Skip(4).ToArray();
    }

    static void Send(Socket client, NetworkStream stream, byte[] data, bool split)
    {
        if (!split)
        {
            stream.Write(data);
            return;
        }
        // NoDelay and the pause make the first 20 bytes normally arrive alone, so the client must
        // keep reading until each message is complete.
        client.NoDelay = true;
        stream.Write(data, 0, 20);
        System.Threading.Thread.Sleep(200);
        stream.Write(data, 20, data.Length - 20);
    }

    // split：服务器把40字节连接应答与28字节登录应答各分两段发送
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async System.Threading.Tasks.Task LoginSendsRequestAndReturnsServerCode(bool split)
    {
        var listener = Listen();
        var api = new SocketAPI("127.0.0.1", Port(listener));
        var server = System.Threading.Tasks.Task.Run(() =>
        {
            using var client = listener.AcceptSocket();
            using var stream = new NetworkStream(client);
            byte[] accept = new byte[40];
            BitConverter.GetBytes(40).CopyTo(accept, 0);
            Send(client, stream, accept, split);
            byte[] request = new byte[120];
            stream.ReadExactly(request);
            byte[] reply = new byte[28];
            BitConverter.GetBytes(28).CopyTo(reply, 0);
            // The code 7 goes at offset 24 of the 28-byte reply, where WebLoginRes keeps uCode.
            BitConverter.GetBytes(7).CopyTo(reply, 24);
            Send(client, stream, reply, split);
            return (SocketAPI.WebLogin)api.BytesToStruct(request, typeof(SocketAPI.WebLogin));
        });

        SocketAPI.WebLoginRes result = api.SocketLineLogin("admin", "e10adc3949ba59abbe56e057f20f883e", 2);
        SocketAPI.WebLogin login = await server;
        api.CloseSocket();
        listener.Stop();

        Assert.Equal(7, result.uCode);
        Assert.Equal(new uint[] { 120, 300, 1 }, new[] { login.header.uMessageSize, login.header.uMainID, login.header.uAssistantID });
        Assert.Equal("admin", login.szLoginName);
        Assert.Equal("e10adc3949ba59abbe56e057f20f883e", login.szPwdMD5);
        Assert.Equal(2, login.byUserType);
    }

    [Fact]
    public void GameControlSendsUserAndValue()
    {
        // 88 bytes: 4 lead, 4 key, 4 for the two commands, 4 user, 8 value and 64 for the
        // 32-character token in UTF-16.
        byte[] fields = Control(api => api.SocketGameControl("admin", "pass", 1001, -5000L, Token), 26, 88);
        Assert.Equal(Join(BitConverter.GetBytes(1001), BitConverter.GetBytes(-5000L), Unicode(Token)), fields);
    }

    [Fact]
    public void RoomLevelControlSendsRoomAndLevel()
    {
        byte[] fields = Control(api => api.SocketGameRoomLevelControl(12, 3, Token), 28, 84);
        Assert.Equal(Join(BitConverter.GetBytes(12), BitConverter.GetBytes(3), Unicode(Token)), fields);
    }

    [Fact]
    public void RoomControlSendsRoomAndStock()
    {
        byte[] fields = Control(api => api.SocketGameRoomControl(12, 9000000000L, Token), 29, 88);
        Assert.Equal(Join(BitConverter.GetBytes(12), BitConverter.GetBytes(9000000000L), Unicode(Token)), fields);
    }

    [Fact]
    public void FreezeProxyUserSendsUser()
    {
        byte[] fields = Control(api => api.SocketFreezeProxyUser("admin", "pass", 77, Token), 25, 80);
        Assert.Equal(Join(BitConverter.GetBytes(77), Unicode(Token)), fields);
    }

    [Fact]
    public void UpDownScoreSendsUserAndAmount()
    {
        byte[] fields = Control(api => api.SocketUserUpDownScore("admin", "pass", 1001, -250L, Token), 27, 88);
        Assert.Equal(Join(BitConverter.GetBytes(1001), BitConverter.GetBytes(-250L), Unicode(Token)), fields);
    }

    [Fact]
    public void SendMarqueeSendsFixedMsgIdSecondsAndPaddedContent()
    {
        // 350 = 12 + 4 + 2 + 8 + 2 + 2 + 256 content + 64 token. The short after 7 is expected to
        // be 255, and the argument 3 is in none of the fields. One day past the Unix epoch becomes
        // 86400 seconds.
        byte[] fields = Control(api => api.SockeSendMarquee(7, 3, new DateTime(1970, 1, 2), 5, 60, "欢迎光临", Token), 30, 350);
        byte[] content = new byte[256];
        Unicode("欢迎光临").CopyTo(content, 0);
        Assert.Equal(Join(BitConverter.GetBytes(7), BitConverter.GetBytes((short)255), BitConverter.GetBytes(86400L),
            BitConverter.GetBytes((short)5), BitConverter.GetBytes((short)60), content, Unicode(Token)), fields);
    }

    [Fact]
    public void CancelMarqueeSendsMsgId()
    {
        byte[] fields = Control(api => api.SockeCancelSendMarquee(9, Token), 32, 80);
        Assert.Equal(Join(BitConverter.GetBytes(9), Unicode(Token)), fields);
    }

    [Fact]
    public void RoomConfigurationSendsGameRoomAndConfig()
    {
        byte[] fields = Control(api => api.SockeRoomConfiguration(5, 12, 4, Token), 31, 88);
        Assert.Equal(Join(BitConverter.GetBytes(5), BitConverter.GetBytes(12), BitConverter.GetBytes(4), Unicode(Token)), fields);
    }

    [Fact]
    public void SendMarqueeCutsLongContentToItsField()
    {
        string content = new string('a', 100) + new string('b', 100);
        byte[] fields = Control(api => api.SockeSendMarquee(7, 3, new DateTime(1970, 1, 2), 5, 60, content, Token), 30, 350);
        // Skip(18) passes the 4+2+8+2+2 leading fields; the 200 characters are cut to the 128 that
        // fit in 256 bytes.
        Assert.Equal(Join(Unicode(content.Substring(0, 128)), Unicode(Token)), fields.Skip(18).ToArray());
    }

    [Fact]
    public void EncryptInsertsKeyOnlyOnFirstPacket()
    {
        var encrypt = new SocketDEncrypt(8, 4);
        byte[] packet = new byte[84];
        packet[0] = 119;
        BitConverter.GetBytes((short)84).CopyTo(packet, 2);

        // The same instance encrypts twice: only the first output gains the 4 key bytes, with its
        // size field raised to 88.
        byte[] first = encrypt.Encrypt(packet);
        byte[] second = encrypt.Encrypt(packet);

        Assert.Equal(88, first.Length);
        Assert.Equal(88, BitConverter.ToUInt16(first, 2));
        Assert.Equal(84, second.Length);
        Assert.Equal(84, BitConverter.ToUInt16(second, 2));
    }

    [Fact]
    public void BytesToStructReturnsNullWhenTooShort()
    {
        var listener = Listen();
        var api = new SocketAPI("127.0.0.1", Port(listener));
        // 27 bytes is one short of the 28-byte WebLoginRes.
        Assert.Null(api.BytesToStruct(new byte[27], typeof(SocketAPI.WebLoginRes)));
        api.CloseSocket();
        listener.Stop();
    }
}
