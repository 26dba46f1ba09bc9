/*
 * Carries out the PC's side of a fetch. Discovery finds the phone by a UDP broadcast. Link then
 * connects over TCP or RFCOMM, proves it holds the shared key or the four-digit pairing code, and
 * receives a possibly new key and then the journal bytes. Both transports share Exchange, whose
 * messages are frames: a four-byte big-endian length, then the body. The caller keeps the key; it
 * passes the key in and gets the one to store through the renewed callback.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MaestroPressure
{
    /// <summary>
    /// The PC's side of the exchange with the phone app, over TCP in the home network or over
    /// an RFCOMM link to a paired phone.
    /// </summary>
    internal static class Link
    {
        /// <summary>
        /// Milliseconds, used for the connect wait and for every send and receive.
        /// </summary>
        private const int Timeout = 8000;
        /// <summary>
        /// The phone's Serial Port service, which the app listens on for Bluetooth.
        /// </summary>
        private static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");

        public static byte[] Key(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Сначала выполните сопряжение: введите четыре цифры с телефона.");
            // Two hex characters per byte: "0aff" gives 0x0A, 0xFF. An odd last character is
            // dropped, and a pair that is not hex throws FormatException.
            return Enumerable.Range(0, key.Length / 2).Select(i => Convert.ToByte(key.Substring(i * 2, 2), 16)).ToArray();
        }

        public static byte[] Wifi(IPEndPoint phone, byte[] key, CancellationToken token, string pin, Action<byte[]> renewed)
        {
            using (Socket socket = new Socket(phone.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                return Exchange(socket, phone, key, token, pin, renewed);
        }

        public static byte[] Bluetooth(ulong address, byte[] key, CancellationToken token, string pin, Action<byte[]> renewed)
        {
            // Family 32 with protocol 3 is an RFCOMM socket in the Windows Bluetooth family; the
            // service GUID in the end point picks the channel.
            using (Socket socket = new Socket((AddressFamily)32, SocketType.Stream, (ProtocolType)3))
                return Exchange(socket, new BluetoothEndPoint(address, SerialPort), key, token, pin, renewed);
        }

        private static byte[] Exchange(Socket socket, EndPoint phone, byte[] key, CancellationToken token, string pin, Action<byte[]> renewed)
        {
            socket.SendTimeout = Timeout;
            socket.ReceiveTimeout = Timeout;
            // Closing the socket is what ends a blocked connect or read when the form closes.
            using (token.Register(socket.Close))
            {
                // Connecting goes through BeginConnect and a wait because the send and receive
                // timeouts do not limit a connect. When the wait gives up, the caller's using
                // disposes the socket.
                IAsyncResult connecting = socket.BeginConnect(phone, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(Timeout)) throw new IOException("Телефон не ответил вовремя.");
                socket.EndConnect(connecting);
                using (NetworkStream stream = new NetworkStream(socket))
                {
                    // The phone speaks first, with a challenge. The reply is one mode byte, 0 for
                    // the stored key or 1 for pairing, then the 32-byte HMAC-SHA256 of the
                    // challenge: 33 bytes in all.
                    byte[] challenge = ReadFrame(stream);
                    // The secret is the stored key, or the four digits while pairing.
                    using (HMACSHA256 mac = new HMACSHA256(pin == null ? key : Encoding.ASCII.GetBytes(pin)))
                    {
                        WriteFrame(stream, new byte[] { (byte)(pin == null ? 0 : 1) }.Concat(mac.ComputeHash(challenge)).ToArray());
                        byte[] answer = ReadFrame(stream);
                        // A first byte of 1 means the phone refused, and the rest is its reason in
                        // UTF-8, which becomes the exception message.
                        if (answer.Length > 0 && answer[0] == 1) throw new IOException(Encoding.UTF8.GetString(answer, 1, answer.Length - 1));
                        // Otherwise the only valid answer is byte 0 followed by a 32-byte masked
                        // key.
                        if (answer.Length != 33 || answer[0] != 0) throw new IOException("Телефон прислал неверный ответ.");
                        // The key arrives XORed with HMAC(secret, challenge + "key"), which both
                        // sides can compute and which changes with each challenge. Key byte i is
                        // answer[i+1] ^ mask[i].
                        byte[] mask = mac.ComputeHash(challenge.Concat(Encoding.ASCII.GetBytes("key")).ToArray());
                        // renewed runs before the journal is read, so the key the phone now
                        // expects reaches the caller even if the last read fails. The phone may
                        // send back the same key.
                        renewed(answer.Skip(1).Select((b, i) => (byte)(b ^ mask[i])).ToArray());
                    }
                    // The last frame is the journal itself, returned unparsed.
                    return ReadFrame(stream);
                }
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            byte[] head = ReadExactly(stream, 4);
            // The length is big-endian and built in a long, so a first byte of 0x80 or more cannot
            // make it negative. 00 00 01 00 gives 256.
            long length = (long)head[0] << 24 | (long)head[1] << 16 | (long)head[2] << 8 | head[3];
            // A length over the serializer's MaxJsonLength is refused before any buffer is made.
            if (length > Disk.Serializer().MaxJsonLength) throw new IOException("Телефон прислал слишком большой ответ.");
            return ReadExactly(stream, (int)length);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // Read may return fewer bytes than asked, so this loops; a return of 0 means the peer
            // closed the stream. A count of 0 gives an empty array without reading.
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(buffer, done, count - done)) == 0) throw new EndOfStreamException("Телефон прервал связь.");
            return buffer;
        }

        private static void WriteFrame(Stream stream, byte[] body)
        {
            // The length is written in the form ReadFrame expects: a 33-byte body is preceded by
            // 00 00 00 21.
            stream.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }, 0, 4);
            stream.Write(body, 0, body.Length);
        }
    }

    /// <summary>
    /// Finds the phone app in the home network by a UDP request to the discovery address.
    /// </summary>
    internal static class Discovery
    {
        private const int Port = 45871;

        public static IPEndPoint Find(byte[] key, CancellationToken token)
        {
            // The "broadcast" app setting replaces the limited broadcast address; the tests point
            // it at loopback.
            IPAddress target = IPAddress.Parse(ConfigurationManager.AppSettings["broadcast"] ?? "255.255.255.255");
            byte[] nonce = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            // The request is "pressure?" followed by a fresh 16-byte nonce, 25 bytes in all. With
            // a key, the phone must answer with HMAC-SHA256(key, nonce).
            byte[] request = Encoding.ASCII.GetBytes("pressure?").Concat(nonce).ToArray();
            byte[] expected = null;
            if (key != null) using (HMACSHA256 mac = new HMACSHA256(key)) expected = mac.ComputeHash(nonce);
            // Port 0 lets the system choose a free local port, which the answers come back to.
            using (UdpClient udp = new UdpClient(0) { EnableBroadcast = true })
            using (token.Register(udp.Close))
            {
                // Three sends, each followed by up to one second of listening, so a silent network
                // gives up after about three seconds.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    udp.Send(request, request.Length, new IPEndPoint(target, Port));
                    for (DateTime until = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < until;)
                    {
                        // The timeout is whatever is left of the second, but at least 1 ms,
                        // because a timeout of 0 would wait forever.
                        udp.Client.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                        IPEndPoint sender = null;
                        byte[] answer;
                        // A timeout ends this listening window and leads to the next send; other
                        // socket errors propagate.
                        try { answer = udp.Receive(ref sender); }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock) { break; }
                        // With a key, only the phone that proves it holds the same key counts, so
                        // another phone in the same network is ignored.
                        if (answer.Length < 11 || Encoding.ASCII.GetString(answer, 0, 9) != "pressure!") continue;
                        if (expected != null && (answer.Length != 43 || !answer.Skip(11).SequenceEqual(expected))) continue;
                        // Answer bytes 9–10 are the phone's TCP port, big-endian: B3 2F gives
                        // 45871. Without a key, any answer of at least 11 bytes is taken, keyed or
                        // not.
                        return new IPEndPoint(sender.Address, answer[9] << 8 | answer[10]);
                    }
                }
            }
            // If the search ended because of a cancel, OperationCanceledException is thrown
            // instead of not found.
            token.ThrowIfCancellationRequested();
            throw new PhoneNotFoundException();
        }
    }

    internal sealed class PhoneNotFoundException : Exception
    {
        public PhoneNotFoundException() : base("Телефон не найден в домашней сети. Откройте «Связь» на телефоне и повторите.") { }
    }

    internal static class PairingClient
    {
        public static void Validate(string pin)
        {
            // Accepts exactly four ASCII digits; null, any other length and any other character
            // throw.
            if (pin == null || pin.Length != 4 || pin.Any(c => c < '0' || c > '9'))
                throw new ArgumentException("Код связи — это четыре цифры с экрана телефона.");
        }
    }
}
