/*
 * Builds and parses the byte payloads of the UDP device protocol. Outgoing strings are ASCII with
 * one trailing zero byte. ParseAckrOnceResponse walks a reply through a single IndexedEnumerator,
 * reading a zero-terminated name, padding to a 4-byte boundary, a 4-byte mask and the literal
 * CONQ\0. It then reads repeating records of two 16-bit ports and an IPv4 address. Each read
 * helper returns null when the bytes run out, and callers treat that as the end or a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Quaneren.Plotting.Ethernet {
    static class DataHelpers {
        /// <summary>
        /// For example, "AB" becomes 0x41 0x42 0x00; Encoding.ASCII turns characters outside ASCII
        /// into '?'.
        /// </summary>
        public static byte[] GetNullTerminatingBytes(string str)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            byte[] nullByte = new byte[1];
            return Enumerable.Concat<byte>(bytes, nullByte).ToArray();
        }
        public static ConnectionEndPoint ParseAckrOnceResponse(byte[] data)
        {
            // Replies shorter than 6 bytes yield null.
            if (data.Length < 6) {
                return null;
            }
            IndexedEnumerator<byte> eData =  new IndexedEnumerator<byte>(data);
            // Null when no zero byte ends the name.
            string name = ParseString(eData);
            if (name == null) {
                return null;
            }
            Align(eData, 4);
            IPAddress mask = ReadIP(eData, () =>
                new IPAddress(new byte[] { 255, 255, 255, 0 }));
            MatchString(eData, "CONQ\0");
            // The address is left as IPAddress.Any; callers compare the datagram's sender instead.
            // The constructor's ToList runs the lazy ParseConnections at once, while eData is
            // still positioned after CONQ.
            return new ConnectionEndPoint(name, IPAddress.Any, mask,
                ParseConnections(eData));
        }
        private static IPAddress ReadIP(IEnumerator<byte> data)
        {
            return ReadIP(data, () => null);
        }
        private static IPAddress ReadIP(IEnumerator<byte> data,
            Func<IPAddress> def)
        {
            return ParseOrDefault(Take(data, 4),
                bs => new IPAddress(bs), def);
        }
        private static T ParseOrDefault<T, D>(D data,
            Func<D, T> cons, Func<T> def) where D : class
        {
            return ((data == null) ? def() : cons(data));
        }
        /// <summary>
        /// Each record is 8 bytes, and reading stops at the first incomplete one. For example, 19
        /// remaining bytes yield two connections and the last 3 bytes are ignored.
        /// </summary>
        private static IEnumerable<TcpConnection> ParseConnections(IEnumerator<byte> data)
        {
            while (true) {
                ushort? local = ReadUInt16(data);
                ushort? remote = ReadUInt16(data);
                IPAddress ip = ReadIP(data);
                if (AnyNull(local, remote, ip)) {
                    break;
                }
                yield return new TcpConnection(local.Value, remote.Value, ip);
            }
        }
        private static bool AnyNull(params object[] items)
        {
            return items.Any(a => a == null);
        }
        private static string ParseString(IEnumerator<byte> data)
        {
            List<byte> items = new List<byte>();
            while (data.MoveNext()) {
                if (data.Current == 0) {
                    return Encoding.ASCII.GetString(items.ToArray());
                }
                items.Add(data.Current);
            }
            return null;
        }
        private static ushort? ReadUInt16(IEnumerator<byte> data)
        {
            byte[] b = Take(data, 2);
            if (b == null) {
                return null;
            }
            // BitConverter uses the machine's byte order, which is little-endian on common
            // hardware.
            return BitConverter.ToUInt16(b, 0);
        }
        /// <summary>
        /// Returns null if fewer than n bytes remain, and the bytes already consumed are lost; n =
        /// 0 gives an empty array.
        /// </summary>
        private static byte[] Take(IEnumerator<byte> data, int n)
        {
            List<byte> items = new List<byte>();
            while (n != 0) {
                if (!data.MoveNext()) {
                    return null;
                }
                items.Add(data.Current);
                --n;
            }
            return items.ToArray();
        }
        /// <summary>
        /// Advances until the enumerator's Index is a multiple of nBytes; false if the data ends
        /// first.
        /// </summary>
        private static bool Align(IndexedEnumerator<byte> data, int nBytes)
        {
            while (data.Index % nBytes != 0) {
                if (!data.MoveNext()) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Consumes bytes up to and including the first mismatch.
        /// </summary>
        private static bool MatchString(IEnumerator<byte> data, string str)
        {
            foreach (byte b in Encoding.ASCII.GetBytes(str)) {
                if (!data.MoveNext()) {
                    return false;
                }
                if (b != data.Current) {
                    return false;
                }
            }
            return true;
        }
    }
}
