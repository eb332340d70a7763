// Stand-in for the printer device: listens on 127.0.0.1, writes what it receives to its log
// (text as text, command bytes as hex), keeps it for tests, and answers the SDK's requests only
// when asked: the status byte, the identification, the MSR sentinel and cancel replies, and the
// smart-card reader. Swipe and the state setters stand for what a person does at the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrinterStub
{
    /// <summary>
    /// The constructor starts the listener and a background thread that accepts connections. Each
    /// client gets its own Serve thread, and _current is set to the newest client, so Swipe writes
    /// to whichever client connected last. Serve adds every chunk to Received and to pending, then
    /// lets Answer walk pending; a -1 stops the walk so those bytes wait for the next read, and the
    /// walked prefix is then dropped. For example, 1D 76 30, a mode byte, then 02 00 and 0A 00 is
    /// skipped as 8 + 2 × 10 = 28 bytes once all have arrived.
    /// </summary>
    public sealed class PrinterStandIn : IDisposable
    {
        public const byte Normal = 0x16;
        public const byte CoverOpen = 0x3E;
        public const byte PaperOut = 0x36;
        public static readonly byte[] Atr = { 0x3B, 0x02, 0x14, 0x50 };

        private readonly TcpListener _listener;
        private readonly TextWriter _log;
        private readonly List<byte> _received = new List<byte>();
        private NetworkStream _current;
        private bool _cardPowered;

        public PrinterStandIn(int port, TextWriter log)
        {
            _log = log;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public byte Status { get; set; } = Normal;
        public byte[] Identification { get; set; } = Encoding.ASCII.GetBytes("_MIDETIA\0");
        public bool CardInserted { get; set; } = true;

        public byte[] Received
        {
            get { lock (_received) return _received.ToArray(); }
        }

        public void ClearReceived()
        {
            lock (_received) _received.Clear();
        }

        // A swipe comes as 1C, the mode byte 46 (tracks 1, 2 and 3), four header bytes, then each
        // track followed by 1C.
        public void Swipe(string track1, string track2, string track3)
        {
            List<byte> data = new List<byte> { 0x1C, 0x46, 0x00, 0x00, 0x00, 0x00 };
            foreach (string track in new[] { track1, track2, track3 })
            {
                data.AddRange(Encoding.ASCII.GetBytes(track));
                data.Add(0x1C);
            }
            if (data.Count > 48)
            {
                throw new ArgumentException("A swipe is at most 48 bytes, the SDK's buffer.");
            }
            Send(_current, data.ToArray());
        }

        // One line of what a person does: cover, paper, ready, swipe T1 T2 T3, insert, remove.
        public string Command(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? "" : words[0])
            {
                case "cover": Status = CoverOpen; return "cover open";
                case "paper": Status = PaperOut; return "paper out";
                case "ready": Status = Normal; return "ready";
                case "insert": CardInserted = true; return "card inserted";
                case "remove": CardInserted = false; _cardPowered = false; return "card removed";
                case "swipe" when words.Length == 4: Swipe(words[1], words[2], words[3]); return "swiped";
                default: return "commands: cover, paper, ready, swipe TRACK1 TRACK2 TRACK3, insert, remove";
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _current?.Dispose();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                _current = client.GetStream();
                _log.WriteLine("connected");
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            List<byte> pending = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    lock (_received) _received.AddRange(new ArraySegment<byte>(chunk, 0, count));
                    _log.WriteLine("recv " + Render(chunk, count));
                    pending.AddRange(new ArraySegment<byte>(chunk, 0, count));
                    int i = 0;
                    int used;
                    while (i < pending.Count && (used = Answer(stream, pending, i)) >= 0)
                    {
                        i += Math.Max(used, 1);
                    }
                    pending.RemoveRange(0, i);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            _log.WriteLine("disconnected");
            client.Dispose();
        }

        // Answers a request that starts at i and returns its length, 0 when none starts there, or
        // -1 when the bytes so far may be the start of one. Image and 2D symbol data are skipped,
        // so that their bytes are never taken for a request.
        private int Answer(NetworkStream stream, List<byte> b, int i)
        {
            int m;
            if ((m = Match(b, i, 0x1D, 0x76, 0x30, -1, -1, -1, -1, -1)) == 1)
            {
                return Skip(b, i, 8 + (b[i + 4] + b[i + 5] * 256) * (b[i + 6] + b[i + 7] * 256));
            }
            if (m == 0 && (m = Match(b, i, 0x1B, 0x2A, -1, -1, -1)) == 1)
            {
                return Skip(b, i, 5 + (b[i + 3] + b[i + 4] * 256) * (b[i + 2] >= 32 ? 3 : 1));
            }
            if (m == 0 && (m = Match(b, i, 0x1D, 0x28, 0x6B, -1, -1)) == 1)
            {
                return Skip(b, i, 5 + b[i + 3] + b[i + 4] * 256);
            }
            if (m == 0 && (m = Match(b, i, 0x1B, 0x76, 0x0D, 0x0A)) == 1)
            {
                Send(stream, Status);
                return 4;
            }
            if (m == 0 && (m = Match(b, i, 0x1D, 0x49, 0x43)) == 1)
            {
                Send(stream, Identification);
                return Match(b, i + 3, 0x0D, 0x0A) == 1 ? 5 : 3;
            }
            if (m == 0 && (m = Match(b, i, 0x1D, 0x49, 0x62, 0x00)) == 1)
            {
                Send(stream, 0x00);
                return 4;
            }
            if (m == 0 && (m = Match(b, i, 0x1B, 0x72, 0x4E, 0x1B, 0x5E, -1, 0x1F, 0x03, 0x00)) == 1)
            {
                Send(stream, 0x1C, b[i + 5], 0x01, (byte)(b[i + 5] == 0x35 ? '%' : ';'));
                return 9;
            }
            if (m == 0 && (m = Match(b, i, 0x1D, 0x49, 0x95, -1)) == 1)
            {
                return AnswerCard(stream, b, i);
            }
            return m;
        }

        // A card reply echoes 1D 49 95 and the sub-command, then the status (0 when fine), the
        // result and its data.
        private int AnswerCard(NetworkStream stream, List<byte> b, int i)
        {
            byte sub = b[i + 3];
            if ((sub == 0x20 || sub == 0x40 || sub == 0x10) && b.Count < i + 5 || sub == 0x10 && b.Count < i + 5 + b[i + 4])
            {
                return -1;
            }
            switch (sub)
            {
                case 0x00:
                    _cardPowered = false;
                    SendCard(stream, sub, 0x00);
                    return 4;
                case 0x01:
                case 0x02:
                    if (!CardInserted)
                    {
                        SendCard(stream, sub, 0x1F);
                        return 4;
                    }
                    _cardPowered = sub == 0x02;
                    SendCard(stream, sub, (byte)(sub == 0x01 ? 0xF0 : 0x80), Atr);
                    return 4;
                case 0x30:
                    SendCard(stream, sub, (byte)((CardInserted ? 0x08 | 0x01 : 0) | (_cardPowered ? 0x04 : 0)));
                    return 4;
                case 0x20:
                    SendCard(stream, sub, b[i + 4]);
                    return 5;
                case 0x40:
                    SendCard(stream, sub, 0x00);
                    Thread.Sleep(100);
                    SendCard(stream, sub, b[i + 4]);
                    return 5;
                case 0x10:
                    SendCard(stream, sub, 0x00, 0x90, 0x00);
                    return 5 + b[i + 4];
                default:
                    return 0;
            }
        }

        private void SendCard(NetworkStream stream, byte sub, byte result, params byte[] data)
        {
            List<byte> reply = new List<byte> { 0x1D, 0x49, 0x95, sub, 0x00, result };
            reply.AddRange(data);
            Send(stream, reply.ToArray());
        }

        private void Send(NetworkStream stream, params byte[] reply)
        {
            lock (stream)
            {
                stream.Write(reply, 0, reply.Length);
            }
            _log.WriteLine("sent " + Render(reply, reply.Length));
        }

        // 1 when the pattern (-1 for any byte) stands at i, 0 when it does not, -1 when the
        // bytes so far agree with it but end before it does.
        private static int Match(List<byte> b, int i, params int[] pattern)
        {
            for (int k = 0; k < pattern.Length; k++)
            {
                if (i + k >= b.Count)
                {
                    return -1;
                }
                if (pattern[k] >= 0 && b[i + k] != pattern[k])
                {
                    return 0;
                }
            }
            return 1;
        }

        private static int Skip(List<byte> b, int i, int length)
        {
            return b.Count - i >= length ? length : -1;
        }

        private static string Render(byte[] data, int count)
        {
            StringBuilder text = new StringBuilder();
            for (int k = 0; k < count; k++)
            {
                bool printable = data[k] >= 0x20 && data[k] < 0x7F;
                bool inText = k > 0 && data[k - 1] >= 0x20 && data[k - 1] < 0x7F;
                if (printable && !inText)
                {
                    text.Append(k > 0 ? " \"" : "\"");
                }
                if (!printable && inText)
                {
                    text.Append('"');
                }
                text.Append(printable ? ((char)data[k]).ToString() : (k > 0 ? " " : "") + data[k].ToString("X2"));
            }
            if (count > 0 && data[count - 1] >= 0x20 && data[count - 1] < 0x7F)
            {
                text.Append('"');
            }
            return text.ToString();
        }
    }
}
