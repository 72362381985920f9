/*
 * Frames and scrambles outgoing TCP packets. Bytes after the first TCP_INFO_SIZE are summed into a
 * one-byte checksum and passed through a shared 256-entry substitution table with a rolling index.
 * They are then XORed in 4-byte blocks with a 32-bit key that each block's ciphertext regenerates.
 * Each instance keeps state across calls: the substitution index keeps advancing, and the last key
 * of one packet becomes the first key of the next. The first Encrypt call draws a fresh key,
 * inserts it in clear after the head and grows the size field by 4.
 */
using System;
using System.Runtime.CompilerServices;

namespace QPServiceAPI
{
    public class SocketDEncrypt
    {

        /// <summary>
        /// according to this rule to do the encrypt:
        /// message = message-datasize-4 bytes, protectcode-2 bytes-datasize+command+data+crccode
        /// command = 2 bytes
        /// data = 'data size'-2 bytes+message... 'data size' include "data size' itself.
        /// crccode = 2 bytes
        /// </summary>
        public int	TCP_HEAD_SIZE;	//4 byte for fake encrypt key
        /// <summary>
        /// Encrypt also uses this as the stride between XOR blocks and as the count of bytes
        /// written back per block.
        /// </summary>
        public ushort TCP_INFO_SIZE;//length of(data length + protect code)
        public ushort TCP_CMD_SIZE;//length of command
        

        /// <summary>
        /// encryptTable at index encryptKey[i] holds i, so the two tables are inverses.
        /// </summary>
        private static Byte[] encryptKey;
        private static Byte[] encryptTable;

        private static UInt32 ENCRYPT_CODE;

        /// <summary>
        /// Each index advances by 3 per byte and is never reset, so both ends stay in step only if
        /// they process the same bytes in the same order.
        /// </summary>
        private UInt32 encryptIndex1;
        private UInt32 encryptIndex2;
        /// <summary>
        /// After each Encrypt call this holds the key derived from the last block, ready for the
        /// next packet.
        /// </summary>
        private UInt32 fakeKey;
        private UInt32 encryptKey1;
        /// <summary>
        /// Counts Encrypt calls; zero marks the packet that gets a new key inserted.
        /// </summary>
        private UInt32 enKeySalt;
        private UInt32 deKeySalt;

        /// <summary>
        /// 初始化加密表：固定的置换表、其逆表与异或常量，代替平台自己的值（连接真实服务器须换成平台的值）
        /// </summary>
        static SocketDEncrypt()
        {
            encryptKey = new Byte[256];
            encryptTable = new Byte[256];
            for (int i = 0; i < 256; i++)
            {
                //167为奇数，i*167+13 在 0..255 上是一个置换
                encryptKey[i] = (Byte)(i * 167 + 13);
                encryptTable[encryptKey[i]] = (Byte)i;
            }
            ENCRYPT_CODE = 0x5A3C96E1;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="wOperateCode">插入密匙的位置（包头长度）</param>
        /// <param name="wKeysCount">不加密的前导字节数，也是异或的步长</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SocketDEncrypt(int wOperateCode, ushort wKeysCount)
        {
            TCP_HEAD_SIZE = wOperateCode;
            TCP_INFO_SIZE = wKeysCount;
        }

        /// <summary>
        /// encrypt for transfer data via tcp.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] Encrypt(byte[] bytes)
        {
            // bytes.Length % 4 is at most 3, so the padding term is that remainder: 10 bytes with
            // a 4-byte head gives 10 + 2 + 4 = 16.
            int len = bytes.Length + ((4 - (bytes.Length % 4) > 0) ? (bytes.Length % 4) : 4) + TCP_HEAD_SIZE;//the real total bytes to transfer, contain the head and the key.  

            //alloc len for real transfer memory
            Byte[] bytesReal = new byte[len];

            ushort originalSize = (ushort)bytes.Length;

            System.Buffer.BlockCopy(bytes, 0, bytesReal, 0, originalSize);//copy the old data to the new place

            ushort dataSize = (ushort)(originalSize - TCP_INFO_SIZE);//body data size = total - head
            ushort leftBit = 0;
            if (dataSize % 4 != 0)
            {
                // Pads the body to whole 4-byte blocks, so a 10-byte body gets leftBit 2.
                leftBit = (ushort)(4 - (dataSize % 4));
                Array.Clear(bytesReal, TCP_INFO_SIZE + dataSize, leftBit);
            }

            byte crcInit = 0;
            // The sum wraps mod 256, and its negation, written to byte 1, makes the total 0 mod
            // 256; a sum of 0x30 gives 0xD0.
            for (ushort step = TCP_INFO_SIZE; step < originalSize; step++)
            {
                crcInit += bytesReal[step];
                bytesReal[step] = EncryptByte(bytesReal[step]);
            }
            //Crc Code
            Buffer.BlockCopy(BitConverter.GetBytes((short)(byte)(~crcInit + 1)), 0, bytesReal, 1, 1);

            uint encryptKey = this.fakeKey;
            if (this.enKeySalt == 0)
            {
                encryptKey = (uint)(Environment.TickCount * Environment.TickCount);
                encryptKey = RotateKey((ushort)encryptKey);
                // The previous step leaves only 16 bits, so the shifted value is 0 and the upper
                // half becomes RotateKey(0) = 0x22.
                encryptKey |= (uint)RotateKey((ushort)(encryptKey >> 16)) << 16;
                encryptKey ^= ENCRYPT_CODE;
                this.fakeKey = encryptKey;
                this.encryptKey1 = encryptKey;
            }

            ushort step2 = TCP_INFO_SIZE;
            ushort total = (ushort)((dataSize + leftBit) / 4);
            // Each key is built from the two 16-bit halves of the previous ciphertext block, so
            // every block depends on the one before.
            for (int index = 0; index < total; index++)
            {
                // With TCP_INFO_SIZE 4 and a 10-byte body, total is 3 and the offsets are 4, 8 and
                // 12.
                int offset = step2 + index * TCP_INFO_SIZE;
                uint crcCode = BitConverter.ToUInt32(bytesReal, offset);
                crcCode ^= encryptKey;
                Buffer.BlockCopy(BitConverter.GetBytes(crcCode), 0, bytesReal, offset, TCP_INFO_SIZE);

                UInt16 temp = BitConverter.ToUInt16(bytesReal, offset);
                encryptKey = RotateKey(temp);
                temp = BitConverter.ToUInt16(bytesReal, offset + 2);
                encryptKey |= (uint)RotateKey(temp) << 16;
                encryptKey ^= ENCRYPT_CODE;
            }

            // Moves the bytes from TCP_HEAD_SIZE up by 4, writes the seed key into the gap and
            // adds 4 to the 16-bit length at offset 2.
            if (this.enKeySalt == 0)
            {
                //shift to real location
                Buffer.BlockCopy(bytesReal, TCP_HEAD_SIZE, bytesReal, TCP_HEAD_SIZE + 4, originalSize - TCP_HEAD_SIZE);
                Buffer.BlockCopy(BitConverter.GetBytes(this.fakeKey), 0, bytesReal, TCP_HEAD_SIZE, 4);
                ushort packetSize = (ushort)(BitConverter.ToUInt16(bytesReal, 2) + 4);
                Buffer.BlockCopy(BitConverter.GetBytes(packetSize), 0, bytesReal, 2, 2);
            }

            this.enKeySalt++;
            this.fakeKey = encryptKey;

            // The returned length is the 16-bit size at offset 2, so the caller's packet must hold
            // its total length there.
            UInt16 sn = BitConverter.ToUInt16(bytesReal, 2);
            byte[] result = new byte[sn];
            Buffer.BlockCopy(bytesReal, 0, result, 0, sn);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private UInt16 RotateKey(UInt16 key)
        {
            UInt32 tempKey = key;
            // The arithmetic wraps in 32 bits and the upper 16 bits are kept: key 1 gives
            // 0x24CA2F, returning 0x24.
            tempKey = tempKey * 0x20534 + 0x22C4FB;
            return (UInt16)(tempKey >> 16);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte EncryptByte(byte b)
        {
            Byte reValue = encryptKey[(Byte)(b + encryptIndex1)];
            encryptIndex1 += 3;
            return reValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte DecryptByte(byte b)
        {
            // encryptTable[c] yields b plus the index mod 256, so subtracting the same index
            // recovers the byte EncryptByte took in.
            Byte reValue = (Byte)(encryptTable[b] - encryptIndex2);
            encryptIndex2 += 3;
            return reValue;
        }
    }
}
