// A stand-in for the phone app's side of the Wi-Fi link, for running and testing the program on a
// machine without the phone. It is not part of the program and uses nothing from src/. It answers
// discovery on UDP 45871 on this machine only, serves a journal file over TCP on a free port, and
// keeps its pairing code and key in memory.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PhoneStandIn
{
    internal static class Phone
    {
        static readonly object gate = new object();
        static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        static string journalPath;
        static string code;
        static DateTime codeExpires;
        static byte[] key;
        static bool renewKey;

        static int Main(string[] args)
        {
            journalPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "journal.json"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 45871));
            new Thread(() => AnswerDiscovery(udp, port)) { IsBackground = true }.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            Console.WriteLine("Телефон: журнал " + journalPath + ", TCP 127.0.0.1:" + port + ", поиск на UDP 45871.");
            NewCode();
            // Enter gives a new code and "k" a new key at the next fetch with the key, as the phone
            // renews it; with no console input the stand-in just keeps serving.
            for (string line; (line = Console.ReadLine()) != null;)
                if (line == "k") lock (gate) renewKey = true;
                else NewCode();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void NewCode()
        {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            lock (gate)
            {
                code = (BitConverter.ToUInt32(bytes, 0) % 10000).ToString("D4");
                codeExpires = DateTime.UtcNow.AddMinutes(2);
                Console.WriteLine("Код сопряжения: " + code + " (две минуты, одно сопряжение; Enter: новый код)");
            }
        }

        static void AnswerDiscovery(UdpClient udp, int port)
        {
            byte[] hello = Encoding.ASCII.GetBytes("pressure!").Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
            while (true)
            {
                IPEndPoint from = null;
                byte[] request = udp.Receive(ref from);
                if (request.Length != 25 || Encoding.ASCII.GetString(request, 0, 9) != "pressure?") continue;
                byte[] answer = hello;
                lock (gate)
                    if (key != null) answer = hello.Concat(Mac(key, request.Skip(9).ToArray())).ToArray();
                udp.Send(answer, answer.Length, from);
            }
        }

        static void Serve(TcpListener listener)
        {
            while (true)
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = client.SendTimeout = 8000;
                    try { Session(client.GetStream()); }
                    catch (IOException ex) { Console.WriteLine("Связь прервана: " + ex.Message); }
                }
        }

        static void Session(Stream stream)
        {
            byte[] challenge = new byte[16];
            random.GetBytes(challenge);
            Write(stream, challenge);
            byte[] request = Read(stream);
            byte[] proof = request.Skip(1).ToArray();
            byte[] secret, kept;
            lock (gate)
            {
                if (request.Length == 33 && request[0] == 1 && code != null && DateTime.UtcNow < codeExpires &&
                    Mac(Encoding.ASCII.GetBytes(code), challenge).SequenceEqual(proof))
                {
                    secret = Encoding.ASCII.GetBytes(code);
                    code = null;
                    key = new byte[32];
                    random.GetBytes(key);
                    Console.WriteLine("Сопряжение выполнено, выдан новый ключ.");
                }
                else if (request.Length == 33 && request[0] == 0 && key != null && Mac(key, challenge).SequenceEqual(proof))
                {
                    secret = key;
                    if (renewKey)
                    {
                        key = new byte[32];
                        random.GetBytes(key);
                        renewKey = false;
                        Console.WriteLine("Ключ обновлён.");
                    }
                }
                else
                {
                    string reason = request.Length > 0 && request[0] == 1 ? "Код неверный, истёк или уже использован." : "Ключ не подходит. Выполните сопряжение заново.";
                    Console.WriteLine("Отказ: " + reason);
                    Write(stream, new byte[] { 1 }.Concat(Encoding.UTF8.GetBytes(reason)).ToArray());
                    return;
                }
                kept = key;
            }
            byte[] mask = Mac(secret, challenge.Concat(Encoding.ASCII.GetBytes("key")).ToArray());
            Write(stream, new byte[] { 0 }.Concat(kept.Select((b, i) => (byte)(b ^ mask[i]))).ToArray());
            Write(stream, File.ReadAllBytes(journalPath));
            Console.WriteLine("Журнал отправлен.");
        }

        static byte[] Mac(byte[] secret, byte[] data)
        {
            using (var mac = new HMACSHA256(secret)) return mac.ComputeHash(data);
        }

        static byte[] Read(Stream stream)
        {
            byte[] head = ReadExactly(stream, 4);
            int length = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
            if (length < 0 || length > 4096) throw new IOException("Слишком длинный запрос.");
            return ReadExactly(stream, length);
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(buffer, done, count - done)) == 0) throw new EndOfStreamException("Компьютер закрыл связь.");
            return buffer;
        }

        static void Write(Stream stream, byte[] body)
        {
            stream.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }, 0, 4);
            stream.Write(body, 0, body.Length);
        }
    }
}
