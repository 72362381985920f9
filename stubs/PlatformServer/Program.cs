// 平台服务器的替身（stand-in）：真实的平台服务器不在这里。它只为运行本库和示例而写：
// 监听 127.0.0.1:端口，逐个处理连接，回应登录，打印收到的控制包（不解密）。
// 用法：dotnet run --project stubs/PlatformServer -- 端口 用户名 密码MD5
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using QPServiceAPI;

int port = int.Parse(args[0]);
string name = args[1];
string pwdMD5 = args[2];

TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"platform server stand-in listening on 127.0.0.1:{port}");

while (true)
{
    using Socket client = listener.AcceptSocket();
    using NetworkStream stream = new NetworkStream(client);
    try
    {
        //连接应答（40字节）
        SocketAPI.Accept accept = new SocketAPI.Accept();
        accept.header.uMessageSize = 40;
        byte[] acceptData = new byte[40];
        MemoryMarshal.Write(acceptData, in accept);
        stream.Write(acceptData);

        //读取前4字节，区分登录请求与控制包
        byte[] lead = new byte[4];
        while (stream.ReadAtLeast(lead, 4, false) == 4)
        {
            if (BitConverter.ToUInt32(lead) == 120)
            {
                //登录请求（120字节）
                byte[] request = new byte[120];
                lead.CopyTo(request, 0);
                stream.ReadExactly(request, 4, 116);
                GCHandle handle = GCHandle.Alloc(request, GCHandleType.Pinned);
                SocketAPI.WebLogin login = Marshal.PtrToStructure<SocketAPI.WebLogin>(handle.AddrOfPinnedObject());
                handle.Free();
                Console.WriteLine($"login: name={login.szLoginName} password={login.szPwdMD5} type={login.byUserType}");

                //登录应答（28字节）：用户名和密码相符为0，否则为1
                SocketAPI.WebLoginRes loginRes = new SocketAPI.WebLoginRes();
                loginRes.header.uMessageSize = 28;
                loginRes.uCode = login.szLoginName == name && login.szPwdMD5 == pwdMD5 ? 0 : 1;
                byte[] resData = new byte[28];
                MemoryMarshal.Write(resData, in loginRes);
                stream.Write(resData);
            }
            else if (lead[0] == 119)
            {
                //控制包：按包头的大小读取，不解密
                byte[] packet = new byte[BitConverter.ToUInt16(lead, 2)];
                lead.CopyTo(packet, 0);
                stream.ReadExactly(packet, 4, packet.Length - 4);
                Console.WriteLine($"control packet: {packet.Length} bytes {Convert.ToHexString(packet)}");
            }
            else
            {
                Console.WriteLine($"unknown data: {Convert.ToHexString(lead)}");
                break;
            }
        }
    }
    catch (IOException e)
    {
        Console.WriteLine($"client closed early: {e.Message}");
    }
}
