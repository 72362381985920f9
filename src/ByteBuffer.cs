/*
 * Collects bytes in the order they are appended, keeping them in a List; ToByteArray returns a new
 * array holding everything appended so far, so later appends do not change an array already
 * returned.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DimoNetwork.Common
{
    /// <summary>
    /// 字节缓冲区（按顺序拼接数据包）
    /// </summary>
    public class ByteBuffer
    {
        private List<byte> buffer = new List<byte>();

        /// <summary>追加字节数组</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PutByteArray(byte[] bytes)
        {
            buffer.AddRange(bytes);
        }

        /// <summary>返回已追加的全部字节</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] ToByteArray()
        {
            return buffer.ToArray();
        }
    }
}
