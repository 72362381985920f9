/*
 * Exchanges login and control messages with a game platform server over one TCP connection per
 * instance. The constructor connects, and SocketLineLogin reads a fixed-size connection reply
 * before it sends a login request. Each control method builds a packet and passes it to
 * EncryptAndSend. StructTobytes and BytesToStruct convert fixed-layout structs to and from raw
 * bytes by copying them through unmanaged memory. A control packet is an 8-byte NetMessageHead1
 * followed by BitConverter integers and a UTF-16 token, assembled in a ByteBuffer. EncryptAndSend
 * closes the socket after sending, so an instance carries at most one control request, and each
 * further request needs a new SocketAPI.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;

using DimoNetwork.Common;

namespace QPServiceAPI
{
    /// <summary>
    /// 平台API（封送socket通信）
    /// </summary>
    public class SocketAPI
    {
        /// <summary>
        /// Connected once in the constructor and shared by every method; EncryptAndSend and
        /// CloseSocket both shut it down and close it.
        /// </summary>
        private Socket ClientSocket;
        /// <summary>
        /// Set from the constructor argument and parsed again by SocketLineLogin, so it must be a
        /// literal IPv4 address, because IPAddress.Parse does not resolve host names.
        /// </summary>
        private string ServerIP;
        private int ServerPort;

        /// <summary>
        /// 结构体转换成byte[]数据
        /// </summary>
        /// <param name="obj">结构体</param>
        /// <returns>byte数组</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] StructTobytes(Object obj)
        {
            //得到结构体的大小 
            int size = Marshal.SizeOf(obj);
            //创建byte数组
            byte[] bytes = new byte[size];
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将结构体拷到分配好的内存空间
            Marshal.StructureToPtr(obj, structPtr, false);
            //从内存空间拷到byte数组
            Marshal.Copy(structPtr, bytes, 0, size);
            //释放内存空间 
            Marshal.FreeHGlobal(structPtr);
            //返回byte数组
            return bytes;
        }

        /// <summary>
        /// byte[]数据转换成结构体
        /// </summary>
        /// <param name="bytes">byte类型结构数据</param>
        /// <param name="type">结构体类型</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Object BytesToStruct(byte[] bytes, Type type)
        {
            //得到结构体的大小 
            int size = Marshal.SizeOf(type);
            //byte数组长度小于结构体的大小
            if (size > bytes.Length)
            {
                //返回空
                return null;
            }
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将byte数组拷到分配好的内存空间
            Marshal.Copy(bytes, 0, structPtr, size);
            //将内存空间转换为目标结构体
            Object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回结构体
            return obj;
        }


        /// <summary>登陆</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WebLoginRes SocketLineLogin(string name, string pass, int loginType)
        {
            //定义服务器ip和端口（端口一定不能和web服务器的端口一样，不然请求会到web服务器上，解析不到结构体数据）
            IPEndPoint point = new IPEndPoint(IPAddress.Parse(ServerIP), ServerPort);

            //初始化请求结构体
            NetMessageHead head = new NetMessageHead();
            // 120 is Marshal.SizeOf(WebLogin): 24 header bytes + 31 + 50 + 1 = 106, padded to 112
            // so the long is 8-aligned, + 8 = 120.
            head.uMessageSize = 120;
            head.uMainID = 300;
            head.uAssistantID = 1;
            head.uHandleCode = 0;
            head.dwClientIP = 0;
            head.uCheck = 0;

            //定义登录请求数据结构体
            WebLogin login = new WebLogin();
            login.header = head;
            // Marshalled into a fixed 31-byte ANSI field, so the name is bounded by that size on
            // the wire.
            login.szLoginName = name;
            login.szPwdMD5 = pass;
            // Convert.ToByte throws OverflowException for loginType outside 0 to 255.
            login.byUserType = Convert.ToByte(loginType);
            login.tmNow = 1;

            //构造结构体
            byte[] data = StructTobytes(login);

            //创建一个40byte大小的内存空间
            byte[] bData = new byte[40];
            // The server sends its 40-byte connection reply (Accept: 24-byte header plus four
            // uint) before it reads the login request, so this receive must come before the Send.
            // Receive may return fewer bytes, so it is repeated until 40 bytes arrive; if the server
            // closes first, the unread tail stays zero, because the array is always 40 long.
            int received = 0, count;
            // The loop stops either when 40 bytes have arrived or when Receive returns 0 because
            // the peer has closed; a socket error throws out of the method.
            while (received < 40 && (count = ClientSocket.Receive(bData, received, 40 - received, SocketFlags.None)) > 0)
            {
                received += count;
            }

            //将byte数组装换为struct结构体
            // bData always has 40 bytes, so BytesToStruct never returns null here even after a
            // short read.
            Accept accept = (Accept)BytesToStruct(bData, typeof(Accept));

            //发送登录请求
            ClientSocket.Send(data, data.Length, SocketFlags.None);

            //创建一个28byte大小的内存空间
            byte[] sData = new byte[28];
            // The same counter is reused for the second receive, so it must be reset before the
            // reply is read.
            received = 0;
            // 28 bytes is Marshal.SizeOf(WebLoginRes): the 24-byte header plus one 4-byte int,
            // read in full unless the peer closes early.
            while (received < 28 && (count = ClientSocket.Receive(sData, received, 28 - received, SocketFlags.None)) > 0)
            {
                received += count;
            }

            //将byte数组转换为 webLoginRes 结构体
            WebLoginRes loginRes = (WebLoginRes)BytesToStruct(sData, typeof(WebLoginRes));
            // The buffer is always 28 bytes, so the cast never unboxes null; after a short read
            // the missing fields are simply zero.
            return loginRes;
        }

        /// <summary>开启socket</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenSocket(string name, string pass, int loginType)
        {
            //登录连接
            this.SocketLineLogin(name, pass, loginType);
        }
        /// <summary>关闭socket</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseSocket()
        {
            //禁用Socket上的发送、接收或二者都禁用
            ClientSocket.Shutdown(SocketShutdown.Both);

            //关闭与远程主机的连接
            ClientSocket.Close();
        }

        #region 构造函数
        /// <summary>构造函数</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SocketAPI(string tcpIp, int tcpPort)
        {
            //创建套接字
            ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //初始化
            ServerIP = string.Empty;
            //端口
            this.ServerPort = tcpPort;
            //ip地址
            this.ServerIP = tcpIp;
            //创建Endpoint
            IPEndPoint point = new IPEndPoint(IPAddress.Parse(ServerIP), ServerPort);
            //连接到端点
            ClientSocket.Connect(point);
        }
        #endregion


        #region 游戏控制
        /// <summary>设置库存</summary>
        /// <param name="userId">用户id</param>
        /// <param name="controlValue">输赢的分数</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SocketGameControl(string name, string pass, int userId, long controlValue, string token, int gameId = 0, int roomId = 0, int loginType = 2)
        {
            //创建默认请求结构体
            NetMessageHead1 head2 = new NetMessageHead1();
            // The 8-byte NetMessageHead1 (1+1+2+2+2 bytes, no padding) always comes first in the
            // packet, ahead of the payload.
            head2.bDataKind = 119;
            head2.bCheckCode = 0;
            // 84 = 8 header + 4 userId + 8 controlValue + 64 token bytes, so it equals the real
            // length only when the token is 32 UTF-16 characters.
            head2.sPacketSize = 84;
            //请求结构类型 设置库存
            head2.sMainCmdID = 300;
            head2.sSubCmdID = 26;

            //封包结构体与用户iD
            ByteBuffer bufferHead = new ByteBuffer();
            bufferHead.PutByteArray(StructTobytes(head2));
            bufferHead.PutByteArray(BitConverter.GetBytes(userId));
            bufferHead.PutByteArray(BitConverter.GetBytes(controlValue));
            // Encoding.Unicode writes UTF-16 little-endian with no terminator and no byte-order
            // mark, so each character adds exactly 2 bytes.
            bufferHead.PutByteArray(System.Text.Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] bData = bufferHead.ToByteArray();
            //加密并发送数据
            EncryptAndSend(bData, 8, 4, true);
        }


        /// <summary>
        /// 设置块级别库存
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SocketGameRoomLevelControl(int roomId, int gameLevel, string token)
        {
            //请求结构类型  设置块级别库存
            NetMessageHead1 head10 = new NetMessageHead1();
            head10.bDataKind = 119;
            head10.bCheckCode = 0;
            // 80 = 8 header + 4 roomId + 4 gameLevel + 64 bytes for a 32-character token.
            head10.sPacketSize = 80;
            head10.sMainCmdID = 300;
            head10.sSubCmdID = 28;

            //封装请求数据
            ByteBuffer buffer = new ByteBuffer();
            buffer.PutByteArray(StructTobytes(head10));
            buffer.PutByteArray(BitConverter.GetBytes(roomId));
            buffer.PutByteArray(BitConverter.GetBytes(gameLevel));
            buffer.PutByteArray(System.Text.Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] data = buffer.ToByteArray();
            //加密并发送数据
            EncryptAndSend(data, 8, 4, true);
        }

        /// <summary>
        /// 设置房间库存
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SocketGameRoomControl(int roomId, long controlVal, string token)
        {
            //请求结构类型  设置房间库存
            NetMessageHead1 head9 = new NetMessageHead1();
            head9.bDataKind = 119;
            head9.bCheckCode = 0;
            // 84 = 8 header + 4 roomId + 8 controlVal + 64 token bytes.
            head9.sPacketSize = 84;
            head9.sMainCmdID = 300;
            head9.sSubCmdID = 29;

            //封装请求数据
            ByteBuffer buffer = new ByteBuffer();
            buffer.PutByteArray(StructTobytes(head9));
            buffer.PutByteArray(BitConverter.GetBytes(roomId));
            buffer.PutByteArray(BitConverter.GetBytes(controlVal));
            buffer.PutByteArray(System.Text.Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] data = buffer.ToByteArray();
            //加密并发送数据
            EncryptAndSend(data, 8, 4, true);
        }


        /// <summary>冻结代理用户</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SocketFreezeProxyUser(string name, string pass, int czUser, string token, int loginType = 2)
        {
            //创建默认请求结构体
            NetMessageHead1 head3 = new NetMessageHead1();
            head3.bDataKind = 119;
            head3.bCheckCode = 0;
            // 76 = 8 header + 4 czUser + 64 token bytes. name, pass and loginType are not written
            // into this packet.
            head3.sPacketSize = 76;
            head3.sMainCmdID = 300;
            head3.sSubCmdID = 25;

            //创建数据域
            ByteBuffer bufferHead = new ByteBuffer();
            bufferHead.PutByteArray(StructTobytes(head3));
            bufferHead.PutByteArray(BitConverter.GetBytes(czUser));
            bufferHead.PutByteArray(Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] data = bufferHead.ToByteArray();
            //发送请求
            EncryptAndSend(data, 8, 4, true);
        }

        /// <summary>上下分</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SocketUserUpDownScore(string name, string pass, int userId, long amount, string token, int loginType = 2)
        {
            //定义控制请求结构
            NetMessageHead1 head5 = new NetMessageHead1();
            head5.bDataKind = 119;
            head5.bCheckCode = 0;
            // Same layout and size as the stock packet, 8 + 4 + 8 + 64 = 84, sent under a
            // different sub-command.
            head5.sPacketSize = 84;
            head5.sMainCmdID = 300;
            head5.sSubCmdID = 27;

            //创建数据域
            ByteBuffer bufferHead = new ByteBuffer();
            bufferHead.PutByteArray(StructTobytes(head5));
            bufferHead.PutByteArray(BitConverter.GetBytes(userId));
            bufferHead.PutByteArray(BitConverter.GetBytes(amount));
            bufferHead.PutByteArray(Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] data = bufferHead.ToByteArray();
            //发送请求
            EncryptAndSend(data, 8, 4, true);
        }


        /// <summary>添加跑马灯</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SockeSendMarquee(int marqueeId, short msgId, DateTime beginTime, short counts, short interval, string content, string token)
        {
            // 255 is written no matter what msgId the caller passes.
            msgId = 255;

            //定义控制请求结构
            NetMessageHead1 head = new NetMessageHead1();

            //内容缓冲区
            byte[] contentBuffer = new byte[256];
            int index = 0;
            byte[] contentBytes = Encoding.Unicode.GetBytes(content);
            for (int i = 0; i < contentBytes.Length; i++)
            {
                contentBuffer[index] = contentBytes[i];
                index++;
                // Stops copying as soon as the field is full, so the index never goes past 255.
                if (index >= 256)
                {
                    break;
                }
            }

            // 262 + 8 + 8 + 4 = 282, which is 8 header + 4 id + 2 msgId + 8 seconds + 2 counts + 2
            // interval + 256 content; a 32-character token gives 282 + 64 = 346.
            int packetSize = 262 + token.Length * 2 + 8 + 8 + 4;
            head.bDataKind = 119;
            head.bCheckCode = 0;
            // Convert.ToInt16 throws OverflowException if the total exceeds 32767, which a token
            // of about 16,243 characters or more would cause.
            head.sPacketSize = Convert.ToInt16(packetSize);
            head.sMainCmdID = 300;
            head.sSubCmdID = 30;
            DateTime startTime = DateTime.Parse("1970-01-01");
            // Whole seconds between beginTime and midnight at the epoch with no time-zone
            // conversion, so a beginTime one day later gives 86400. Convert.ToInt64 rounds any
            // fraction to the nearest second.
            long beginSeconds = Convert.ToInt64((beginTime - startTime).TotalSeconds);

            //创建数据域
            ByteBuffer buffer = new ByteBuffer();
            buffer.PutByteArray(StructTobytes(head));
            //封包组
            buffer.PutByteArray(BitConverter.GetBytes(marqueeId));
            // short values such as msgId, counts and interval take 2 bytes each, in the machine's
            // byte order, as all BitConverter fields here do.
            buffer.PutByteArray(BitConverter.GetBytes(msgId));
            buffer.PutByteArray(BitConverter.GetBytes(beginSeconds));
            buffer.PutByteArray(BitConverter.GetBytes(counts));
            buffer.PutByteArray(BitConverter.GetBytes(interval));
            // Always exactly 256 bytes, so the token starts at a fixed offset after the content.
            buffer.PutByteArray(contentBuffer);
            buffer.PutByteArray(System.Text.Encoding.Unicode.GetBytes(token));

            byte[] data = buffer.ToByteArray();
            //加密并发送数据
            EncryptAndSend(data, 8, 4, true);
        }


        /// <summary>取消跑马灯</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SockeCancelSendMarquee(int msgId, string token)
        {
            NetMessageHead1 head = new NetMessageHead1();
            head.bDataKind = 119;
            head.bCheckCode = 0;
            // 76 = 8 header + 4 msgId + 64 token bytes.
            head.sPacketSize = 76;
            head.sMainCmdID = 300;
            head.sSubCmdID = 32;

            ByteBuffer buffer = new ByteBuffer();
            buffer.PutByteArray(StructTobytes(head));
            buffer.PutByteArray(BitConverter.GetBytes(msgId));
            buffer.PutByteArray(Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] data = buffer.ToByteArray();
            //发送请求
            EncryptAndSend(data, 8, 4, true);
        }


        /// <summary>设置功能按钮配置</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SockeRoomConfiguration(int gameId, int roomId, int configName, string token)
        {
            //定义控制请求结构
            NetMessageHead1 head1 = new NetMessageHead1();
            head1.bDataKind = 119;
            head1.bCheckCode = 0;
            // 84 = 8 header + 4 gameId + 4 roomId + 4 configName + 64 token bytes.
            head1.sPacketSize = 84;
            head1.sMainCmdID = 300;
            head1.sSubCmdID = 31;

            //创建数据域
            ByteBuffer buffer = new ByteBuffer();
            buffer.PutByteArray(StructTobytes(head1));
            buffer.PutByteArray(BitConverter.GetBytes(gameId));
            buffer.PutByteArray(BitConverter.GetBytes(roomId));
            buffer.PutByteArray(BitConverter.GetBytes(configName));
            buffer.PutByteArray(System.Text.Encoding.Unicode.GetBytes(token));

            //构造数据
            byte[] data = buffer.ToByteArray();
            //发送请求
            EncryptAndSend(data, 8, 4, true);
        }


        /// <summary>
        /// 加密并发送数据，发送后关闭连接
        /// </summary>
        /// <param name="data">数据包</param>
        /// <param name="wOperateCode">包的ID</param>
        /// <param name="wKeysCount">字节操作密匙的倍数</param>
        /// <param name="bIsMask">是否启用混淆</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EncryptAndSend(byte[] data, int wOperateCode, int wKeysCount, bool bIsMask)
        {
            // When the flag is set, the packet goes out in encrypted form, built by SocketDEncrypt
            // from the operate code and key count.
            if (bIsMask)
            {
                // Every caller in this class passes 8, 4 and true, so every control packet goes
                // through this branch.
                SocketDEncrypt pEncrypt = new SocketDEncrypt(wOperateCode, (ushort)wKeysCount);
                //加密数据包
                byte[] pAcceptBuffer = pEncrypt.Encrypt(data);
                ClientSocket.Send(pAcceptBuffer, pAcceptBuffer.Length, SocketFlags.None);
            }
            else
            {
                // Sent as built, with no transformation.
                ClientSocket.Send(data, data.Length, SocketFlags.None);
            }

            //禁用Socket上的发送和接收
            ClientSocket.Shutdown(SocketShutdown.Both);

            //关闭与远程主机的连接
            ClientSocket.Close();
        }
        #endregion

        #region 结构体
        /// <summary>连接应答</summary>
        public struct Accept
        {
            /// <summary>
            /// The connection reply is 40 bytes: this 24-byte header plus four 4-byte uints.
            /// </summary>
            public NetMessageHead header;
            public uint u1;
            public uint u2;
            public uint u3;
            public uint u4;
        }

        /// <summary>登录消息头</summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NetMessageHead
        {
            /// <summary>
            /// Pack = 1 with six uints gives exactly 24 bytes and no padding, the size every
            /// login-side struct here starts with.
            /// </summary>
            public uint uMessageSize;
            public uint uMainID;
            public uint uAssistantID;
            public uint uHandleCode;
            public uint dwClientIP;
            public uint uCheck;
        }

        /// <summary>控制消息头</summary>
        public struct NetMessageHead1
        {
            /// <summary>
            /// 1 + 1 + 2 + 2 + 2 bytes with 2-byte alignment, so Marshal.SizeOf returns 8 and
            /// StructTobytes emits the fields in declaration order.
            /// </summary>
            public byte bDataKind;
            public byte bCheckCode;
            public short sPacketSize;
            public short sMainCmdID;
            public short sSubCmdID;
        }

        public struct WebGameBase
        {
            /// <summary>
            /// With the 8-byte header and a 4-byte int, the struct takes 12 bytes.
            /// </summary>
            public NetMessageHead1 header;
            public int iUserID;
        }

        public struct WebGameBase1
        {
            public NetMessageHead1 header;
            public int iUserID;
            /// <summary>
            /// The single byte after 12 bytes of fields is padded out to 16 bytes under default
            /// sequential layout.
            /// </summary>
            public byte iValue;
        }

        /// <summary>登录请求</summary>
        public struct WebLogin
        {
            /// <summary>
            /// The header occupies bytes 0 to 23, with the 31-byte name and the 50-byte password
            /// after it.
            /// </summary>
            public NetMessageHead header;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string szLoginName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string szPwdMD5;
            public byte byUserType;
            /// <summary>
            /// Placed at offset 112 because the long is 8-aligned, which makes the whole struct 120
            /// bytes.
            /// </summary>
            public long tmNow;
        }

        /// <summary>登录应答</summary>
        public struct WebLoginRes
        {
            public NetMessageHead header;
            /// <summary>
            /// Read from bytes 24 to 27 of the 28-byte reply buffer.
            /// </summary>
            public int uCode;
        }
        #endregion
    }
}
