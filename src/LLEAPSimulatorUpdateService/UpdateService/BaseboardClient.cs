using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    /// <summary>
    /// TCP client to the simulator's baseboard, one connection at a time (main, service or bootloader port).
    /// The main and service ports speak DataPacket frames (2-byte big-endian data length, counter, revision, type,
    /// class id, msg id, data); the bootloader port speaks raw ASCII (UPDATE/ACK/progress/DONE, REBOOT/ACK).
    /// Received bytes that have not been handed out yet stay buffered, so frames split over reads are joined.
    /// </summary>
    public class BaseboardClient
    {
        private const int HeaderLength = 7;
        private const int ConnectTimeoutMs = 3000;
        private const int WriteTimeoutMs = 30000;
        private const int QuietGapMs = 20; // Once data has come, keep reading while more follows within this gap

        private static readonly BaseboardClient _instance = new BaseboardClient();
        private readonly object _lock = new object();
        private readonly List<byte> _received = new List<byte>();
        private readonly byte[] _readBuffer = new byte[65536];
        private TcpClient _client;
        private NetworkStream _stream;

        private BaseboardClient()
        {
        }

        public static BaseboardClient Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Port of the last connection made; kept after Disconnect.
        /// </summary>
        public int Port { get; private set; }

        public bool isConnected
        {
            get
            {
                lock (_lock)
                {
                    try
                    {
                        // Readable with nothing to read means that the baseboard has closed the connection
                        return _client != null && _client.Connected
                            && !(_client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
        }

        public bool DataAvailable
        {
            get
            {
                lock (_lock)
                {
                    try
                    {
                        return HasPacket() || (_client != null && _client.Connected && _client.Available > 0);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
        }

        public bool MakeConnection(IPAddress address, int port)
        {
            lock (_lock)
            {
                Disconnect();
                TcpClient client = null;
                try
                {
                    client = new TcpClient(address.AddressFamily);
                    var connecting = client.BeginConnect(address, port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        throw new TimeoutException("No answer within " + ConnectTimeoutMs + " ms");
                    }
                    client.EndConnect(connecting);
                    client.NoDelay = true;
                    client.SendTimeout = WriteTimeoutMs;
                    _stream = client.GetStream();
                    _client = client;
                    Port = port;
                    return true;
                }
                catch (Exception ex)
                {
                    if (client != null)
                    {
                        client.Close();
                    }
                    Log.Error("Unable to connect to baseboard at " + address + ":" + port + ": " + ex.Message);
                    return false;
                }
            }
        }

        public void ConnectBaseBoard(IPAddress address, int port)
        {
            MakeConnection(address, port);
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                CloseSocket();
                _received.Clear();
            }
        }

        public void WriteToStream(DataPacket packet)
        {
            WriteRawTCPToStream(packet.SerializePacket());
        }

        public void WriteRawTCPToStream(byte[] data)
        {
            lock (_lock)
            {
                if (_stream == null)
                {
                    throw new IOException("Not connected to baseboard");
                }
                _stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Text the baseboard sends within timeoutMs (everything that arrives until it pauses), or null when nothing came.
        /// </summary>
        public string ReadRawTCPFromStream(int timeoutMs)
        {
            lock (_lock)
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    int left;
                    while ((left = timeoutMs - (int)watch.ElapsedMilliseconds) > 0
                        && Receive(_received.Count == 0 ? left : Math.Min(QuietGapMs, left)) > 0)
                    {
                    }
                }
                catch (IOException) when (_received.Count > 0)
                {
                }
                if (_received.Count == 0)
                {
                    return null;
                }
                var text = Encoding.ASCII.GetString(_received.ToArray());
                _received.Clear();
                return text;
            }
        }

        /// <summary>
        /// Adds the packets that arrive within timeoutMs: waits for the first one, then takes the ones that follow
        /// without a pause. Adds nothing when none came in time.
        /// </summary>
        public void ReadMultipleFromStream(int timeoutMs, ref List<DataPacket> packets)
        {
            if (packets == null)
            {
                packets = new List<DataPacket>();
            }
            lock (_lock)
            {
                var watch = Stopwatch.StartNew();
                var added = 0;
                try
                {
                    while (true)
                    {
                        DataPacket packet;
                        while ((packet = TakePacket()) != null)
                        {
                            packets.Add(packet);
                            added++;
                        }
                        var left = timeoutMs - (int)watch.ElapsedMilliseconds;
                        if (left <= 0)
                        {
                            break;
                        }
                        // Until a packet has come, or while a frame is incomplete, wait for the rest of the timeout
                        var wait = added == 0 || _received.Count > 0 ? left : Math.Min(QuietGapMs, left);
                        if (Receive(wait) == 0)
                        {
                            break;
                        }
                    }
                }
                catch (IOException) when (added > 0)
                {
                }
            }
        }

        /// <summary>
        /// The next packet that arrives within timeoutMs, or null.
        /// </summary>
        public void ReadFromStream(int timeoutMs, ref DataPacket packet)
        {
            packet = null;
            lock (_lock)
            {
                var watch = Stopwatch.StartNew();
                while ((packet = TakePacket()) == null)
                {
                    var left = timeoutMs - (int)watch.ElapsedMilliseconds;
                    if (left <= 0 || Receive(left) == 0)
                    {
                        return;
                    }
                }
            }
        }

        // Waits up to waitMs for bytes and appends them to _received; returns how many came (0 on timeout).
        private int Receive(int waitMs)
        {
            if (_client == null)
            {
                throw new IOException("Not connected to baseboard");
            }
            if (!_client.Client.Poll(waitMs * 1000, SelectMode.SelectRead))
            {
                return 0;
            }
            var count = _stream.Read(_readBuffer, 0, _readBuffer.Length);
            if (count == 0)
            {
                CloseSocket();
                throw new IOException("Connection closed by baseboard");
            }
            _received.AddRange(new ArraySegment<byte>(_readBuffer, 0, count));
            return count;
        }

        private int FrameLength()
        {
            return HeaderLength + ((_received[0] << 8) | _received[1]);
        }

        private bool HasPacket()
        {
            return _received.Count >= HeaderLength && _received.Count >= FrameLength();
        }

        private DataPacket TakePacket()
        {
            if (!HasPacket())
            {
                return null;
            }
            var length = FrameLength();
            var frame = _received.GetRange(0, length).ToArray();
            _received.RemoveRange(0, length);
            return new DataPacket(frame);
        }

        private void CloseSocket()
        {
            try
            {
                if (_client != null)
                {
                    _client.Close();
                }
            }
            catch (Exception)
            {
            }
            _client = null;
            _stream = null;
        }
    }
}
