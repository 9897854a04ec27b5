/*
 * Queries a game server over UDP with a two-step challenge exchange, and keeps the latest server
 * fields and player names in a dictionary and a list. TryCreate resolves a host to its first IPv4
 * endpoint. Connect sets the connected flag, starts a background thread that passes each received
 * datagram to Unpack, then sends a handshake. Unpack stores the token from a handshake reply with
 * its arrival time, and Refresh uses that token to request data, first handshaking again when the
 * token is more than 29 seconds old. Data replies rewrite the collections and raise DataUpdated on
 * the receiving thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using System.Buffers;
using LorriVo.Common.Windows.Helpers;

namespace LorriVo.Windows.GUI.Utils.GameSpy4 {
    internal sealed unsafe partial class GameSpyClient : IDisposable
    {
        /// <summary>
        /// Raised on the receiving thread after a data reply has been parsed, so handlers run on
        /// that thread, not the caller's.
        /// </summary>
        public event EventHandler DataUpdated;

        private readonly Dictionary<string, string> dataDict = new Dictionary<string, string>();
        private readonly List<string> playerList = new List<string>();
        /// <summary>
        /// These expose the live collections, not copies; Unpack clears and refills them on the
        /// receiving thread.
        /// </summary>
        public Dictionary<string, string> Data => dataDict;
        public List<string> Players => playerList;

        /// <summary>
        /// Shared by all instances and incremented once per receiving thread, so each thread gets a
        /// distinct number in its name.
        /// </summary>
        private static long flowNumber;

        private readonly UdpClient client;
        private readonly IPEndPoint endPoint;
        private readonly ArrayPool<byte> bufferPool = ArrayPool<byte>.Shared;
        /// <summary>
        /// Always 1; Unpack drops replies whose header session id differs.
        /// </summary>
        private readonly int sessionId;

        /// <summary>
        /// Scratch buffer created on first use, reused by every string read and emptied after each
        /// one.
        /// </summary>
        private MemoryStream memoryStream;

        private Thread thread;

        /// <summary>
        /// Written by the receiving thread when a handshake reply arrives, and read by Refresh and
        /// Pack; tokenTime stays 0 until then, so the first Refresh always handshakes first.
        /// </summary>
        private int token;
        private long tokenTime;

        /// <summary>
        /// Used as a 0/1 flag through Interlocked, so Connect, Stop and the receiving loop agree on
        /// state across threads.
        /// </summary>
        private long isConnected;

        /// <summary>
        /// The first three values are compared, after a byte swap, with the start of a data reply
        /// body; a match selects the key/value layout, otherwise six fixed fields are read.
        /// </summary>
        private const ulong sig1_TEMPLATE = 0x7370_6C69_746E_756D;
        private const ushort sig2_TEMPLATE = 0x0080;
        private const byte sig3_TEMPLATE = 0x00;
        /// <summary>
        /// These two values form the marker that must follow the key/value section before player
        /// names are read.
        /// </summary>
        private const ulong sig4_TEMPLATE = 0x0170_6C61_7965_725F;
        private const ushort sig5_TEMPLATE = 0x0000;

        public GameSpyClient(IPEndPoint endPoint)
        {
            client = new UdpClient();
            this.endPoint = endPoint;
            sessionId = 1;
        }

        /// <summary>
        /// Returns null instead of throwing when resolution fails with a SocketException, yields no
        /// addresses, or yields no IPv4 address; the loop keeps the first IPv4 address in resolver
        /// order, e.g. for [IPv6, IPv4 A, IPv4 B] it picks A.
        /// </summary>
        public static GameSpyClient TryCreate(string hostname, int port)
        {
            IPAddress[] hostEntry;
            try
            {
                hostEntry = Dns.GetHostAddresses(hostname);
            }
            catch (SocketException)
            {
                return null;
            }
            if (hostEntry == null || hostEntry.Length == 0)
                return null;
            IPAddress ipAddress = null;
            for (int i = 0, count = hostEntry.Length; i < count; i++)
            {
                ipAddress = hostEntry[i];
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    break;
                ipAddress = null;
            }
            if (ipAddress is null)
                return null;
            var ep = new IPEndPoint(ipAddress, port);
            return new GameSpyClient(ep);
        }

        public void RecievingLoop()
        {
            ThreadHelper.SetCurrentThreadName("GameSpy4 Client Thread #" + Interlocked.Increment(ref flowNumber).ToString("D"));

            // Receive overwrites its ref argument with the sender, so a local copy keeps the
            // stored endpoint unchanged.
            var endPoint = this.endPoint;

            while (Interlocked.Read(ref isConnected) != 0)
            {
                byte[] data;
                try
                {
                    data = client.Receive(ref endPoint);
                }
                catch (Exception)
                {
                    // Receive errors, including the one thrown once Stop closes the socket, are
                    // skipped, and the loop condition then decides whether to continue.
                    continue;
                }

                Unpack(data);
            }
        }

        public void Connect()
        {
            // Only the call that moves the flag from 0 to 1 goes on, so repeated or concurrent
            // calls don't start a second thread.
            if (Interlocked.CompareExchange(ref isConnected, 1, 0) != 0)
                return;

            try
            {
                // Fixing the remote endpoint here lets Send be called without an address.
                client.Connect(endPoint);
            }
            catch (Exception)
            {
                // Resetting the flag lets a later Refresh try to connect again.
                Interlocked.Exchange(ref isConnected, 0);
                return;
            }

            var thread = new Thread(RecievingLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };

            // Stores the new thread and aborts any thread kept from an earlier connection.
            Interlocked.Exchange(ref this.thread, thread)?.Abort();

            thread.Start();

            // Sent after the thread starts, so the reply carrying the token has a reader.
            ShakeHand();
        }

        public void ShakeHand()
        {
            if (Interlocked.Read(ref isConnected) == 0)
                return;

            // Type 0x09 without a token gives a 7-byte packet; the reply is handled by the 0x09
            // case in Unpack.
            byte[] dataArray = Pack(0x09, false, out int dataLength);
            try
            {
                client.Send(dataArray, dataLength);
            }
            catch (Exception) { }
            // The rented buffer goes back to the shared pool even when Send throws.
            bufferPool.Return(dataArray, false);
        }

        public void Refresh()
        {
            // A disconnected client is reconnected first; if that fails the call just returns.
            if (Interlocked.Read(ref isConnected) == 0)
                Connect();
            if (Interlocked.Read(ref isConnected) == 0)
                return;

            long currentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Tokens count as stale after 29 seconds; the 50 ms pause gives the receiving thread
            // time to store a fresh token from the handshake reply before the data request is
            // built.
            if (currentTime - tokenTime > 29000)
            {
                ShakeHand();
                Thread.Sleep(50);
                if (currentTime - tokenTime > 29000)
                    return;
            }

            // The data request carries the current token, and Pack appends four zero bytes after
            // the 11-byte header.
            byte[] dataArray = Pack(0x00, true, out int dataLength);
            try
            {
                client.Send(dataArray, dataLength);
            }
            catch (Exception) { }
            bufferPool.Return(dataArray, false);
        }

        public void Stop()
        {
            // The flag is cleared before closing, so when Close makes the blocking Receive throw,
            // the loop exits.
            Interlocked.Exchange(ref isConnected, 0);
            client.Close();
        }

        #region Memory operation
        /// <summary>
        /// Reverses the bytes of an unmanaged value in place by swapping from both ends toward the
        /// middle; for an int holding 1, the bytes 01 00 00 00 become 00 00 00 01, converting
        /// little-endian host order to network order and back.
        /// </summary>
        private static void SwitchEndian<T>(T* ptr) where T : unmanaged
        {
            int length = sizeof(T);

            byte* left = (byte*)ptr;
            byte* right = (byte*)ptr + length - 1;
            while (left < right)
            {
                byte temp = *left;
                *left = *right;
                *right = temp;

                left++;
                right--;
            }
        }
        #endregion

        private void Unpack(byte[] data)
        {
            int length = data.Length;

            fixed (byte* firstPtr = data)
            {
                // Every reply starts with a 5-byte packed header; shorter datagrams are ignored,
                // and length then counts only the body.
                int structureLength = sizeof(ResponseHeader);
                if (length < structureLength)
                    return;
                length -= structureLength;

                ResponseHeader* header = (ResponseHeader*)firstPtr;

                int sessionId = header->SessionId;
                // The session id arrives in network order, so it is swapped before the comparison.
                SwitchEndian(&sessionId);
                if (sessionId != this.sessionId)
                    return;

                byte* nextPtr = firstPtr + structureLength;
                // limitPtr bounds every string read, so a missing terminator stops at the end of
                // the datagram.
                byte* limitPtr = firstPtr + data.Length;

                switch (header->Type)
                {
                    case 0x00:
                        // The collections are cleared before the length check, so a data reply too
                        // short to parse leaves both empty and raises no event.
                        dataDict.Clear();
                        playerList.Clear();
                        // The body must hold more than the 11 signature bytes (8 + 2 + 1) compared
                        // below.
                        structureLength = 11;
                        if (length <= structureLength)
                            return;
                        length -= structureLength;

                        byte* startPtr = nextPtr;

                        ulong sig1 = *(ulong*)startPtr;
                        startPtr += 8;
                        ushort sig2 = *(ushort*)startPtr;
                        startPtr += 2;
                        byte sig3 = *startPtr;

                        SwitchEndian(&sig1);
                        SwitchEndian(&sig2);

                        if (sig1 == sig1_TEMPLATE &&
                            sig2 == sig2_TEMPLATE &&
                            sig3 == sig3_TEMPLATE)
                        {
                            var keyArray = new string[2];
                            int index = 0;
                            nextPtr = startPtr + 1;
                            // Strings alternate key, then value; an empty string in the key slot
                            // ends the section, and each value is stored under the key read just
                            // before it, so a repeated key keeps its last value.
                            while (true)
                            {
                                var text = ReadZeroTermString(nextPtr, limitPtr, out nextPtr);
                                keyArray[index] = text;
                                if (index == 0 && text.Length == 0)
                                    break;
                                if (index >= 1)
                                    dataDict[keyArray[0]] = text;
                                index = (index + 1) % 2;
                            }

                            // The second marker is read only when the remaining length leaves room
                            // for its ten bytes after the key/value section.
                            if (length > nextPtr - startPtr + 8 + 2)
                            {
                                ulong sig4 = *((ulong*)nextPtr);
                                nextPtr += 8;
                                ushort sig5 = *((ushort*)nextPtr);
                                SwitchEndian(&sig4);
                                SwitchEndian(&sig5);
                                if (sig4 == sig4_TEMPLATE &&
                                    sig5 == sig5_TEMPLATE)
                                {
                                    nextPtr += 2;
                                    // Player names are read until the first empty string.
                                    while (true)
                                    {
                                        var player = ReadZeroTermString(nextPtr, limitPtr, out nextPtr);
                                        if (player.Length == 0)
                                            break;
                                        playerList.Add(player);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without the signature, the body is read as six strings stored under
                            // these keys in this order.
                            var valueDict = new string[] {
                            "hostname", "game_type", "game_id", "map", "numplayers", "maxplayers"
                        };
                            foreach (var value in valueDict)
                                dataDict[value] = ReadZeroTermString(nextPtr, limitPtr, out nextPtr);
                        }
                        DataUpdated?.Invoke(this, EventArgs.Empty);
                        break;
                    case 0x09:
                        // A handshake reply holds the token as decimal text; if it doesn't parse,
                        // the previous token and its time stay.
                        if (int.TryParse(ReadZeroTermString(nextPtr, limitPtr, out _), out int parsedToken))
                        {
                            token = parsedToken;
                            tokenTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        }
                        break;
                }
            }
        }

        private string ReadZeroTermString(byte* start, out byte* end)
        {
            byte* ptr = start;
            MemoryStream stream = memoryStream ?? (memoryStream = new MemoryStream());
            while (true)
            {
                byte currentByte = *ptr++;
                if (currentByte == 0x00)
                    break;
                stream.WriteByte(currentByte);
            }
            end = ptr;
            string returnStr = stream.Length == 0 ? string.Empty : Encoding.UTF8.GetString(stream.ToArray());
            stream.Position = 0;
            stream.SetLength(0);
            return returnStr;
        }

        /// <summary>
        /// Collects bytes up to a zero byte or limit, whichever comes first; end points just past
        /// the terminator, e.g. 61 62 00 gives "ab" with end = start + 3, and at the limit it
        /// returns an empty string with end = limit.
        /// </summary>
        private string ReadZeroTermString(byte* start, byte* limit, out byte* end)
        {
            byte* ptr = start;
            MemoryStream stream = memoryStream ?? (memoryStream = new MemoryStream());
            while (ptr < limit)
            {
                byte currentByte = *ptr++;
                if (currentByte == 0x00)
                    break;
                stream.WriteByte(currentByte);
            }
            end = ptr;
            // The bytes are decoded as UTF-8, then the shared stream is emptied so the next read
            // starts fresh.
            string returnStr = stream.Length == 0 ? string.Empty : Encoding.UTF8.GetString(stream.ToArray());
            stream.Position = 0;
            stream.SetLength(0);
            return returnStr;
        }

        /// <summary>
        /// A request in a pooled buffer: the handshake header, or with <paramref name="withToken"/>
        /// the data header with the challenge token and the four zero bytes that ask for the full
        /// stat (with the player list).
        /// </summary>
        private byte[] Pack(byte type, bool withToken, out int length)
        {
            // The handshake header is 2 + 1 + 4 = 7 bytes, and the data header is 2 + 1 + 4 + 4 =
            // 11 plus 4 zero bytes = 15; Rent may return a larger array, so callers send only
            // length bytes.
            length = withToken ? sizeof(SendingHeaderForData) + 4 : sizeof(SendingHeaderForHandshake);
            byte[] buffer = bufferPool.Rent(length);
            fixed (byte* ptr = buffer)
            {
                if (withToken)
                {
                    *(SendingHeaderForData*)ptr = new SendingHeaderForData(type, sessionId, token);
                    *(int*)(ptr + sizeof(SendingHeaderForData)) = 0;
                }
                else
                {
                    *(SendingHeaderForHandshake*)ptr = new SendingHeaderForHandshake(type, sessionId);
                }
            }
            return buffer;
        }

        public void Dispose()
        {
            // Stop runs first, so the receiving loop sees the cleared flag when the socket goes
            // away.
            Stop();
            client.Dispose();
            memoryStream?.Dispose();
        }

        /// <summary>
        /// Packed with no padding, so its 7 bytes map straight onto the wire; the magic is stored
        /// without a swap, so a little-endian host sends it as FE FD, while the session id is
        /// swapped to network order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private readonly ref struct SendingHeaderForHandshake
        {
            private readonly ushort Magic;
            private readonly byte Type;
            private readonly int SessionId;

            public SendingHeaderForHandshake(byte type, int sessionId)
            {
                Magic = 0xFDFE;
                Type = type;
                SwitchEndian(&sessionId);
                SessionId = sessionId;
            }
        }

        /// <summary>
        /// The same layout as the handshake header plus a token that is also swapped to network
        /// order, 11 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private readonly ref struct SendingHeaderForData
        {
            public readonly ushort Magic;
            public readonly byte Type;
            public readonly int SessionId;
            public readonly int Token;

            public SendingHeaderForData(byte type, int sessionId, int token)
            {
                Magic = 0xFDFE;
                Type = type;
                SwitchEndian(&sessionId);
                SessionId = sessionId;
                SwitchEndian(&token);
                Token = token;
            }
        }

        /// <summary>
        /// Overlaid on the first 5 received bytes; SessionId is still in network order when read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private readonly ref struct ResponseHeader
        {
            public readonly byte Type;
            public readonly int SessionId;
        }
    }
}
