// Stand-in for the outside ModbusLib Modbus master library, which no registry serves:
// only the members that WebX calls, written from its callers.
using System;
using System.IO.Ports;
using System.Net.Sockets;
using ModbusLib.Protocols;

namespace ModbusLib
{
    /// <summary>
    /// A connection to the bus: sends a frame and reads a reply within Latency ms.
    /// </summary>
    public interface ICommClient
    {
        int Latency { get; set; }
        int Retries { get; set; }
        void Send(byte[] frame);
        byte[] Read(int count, int deadline);
    }

    public static class CommClientExtensions
    {
        public static ICommClient GetClient(this SerialPort port)
        {
            return new CommClient(
                (b, n) => { port.DiscardInBuffer(); port.Write(b, 0, n); },
                (b, o, n, ms) => { port.ReadTimeout = ms; return port.Read(b, o, n); });
        }

        public static ICommClient GetClient(this Socket socket)
        {
            return new CommClient(
                (b, n) => { if (socket.Available > 0) socket.Receive(new byte[socket.Available]); socket.Send(b, n, SocketFlags.None); },
                (b, o, n, ms) => { socket.ReceiveTimeout = ms; return socket.Receive(b, o, n, SocketFlags.None); });
        }
    }

    class CommClient : ICommClient
    {
        readonly Action<byte[], int> send;
        readonly Func<byte[], int, int, int, int> receive;

        public CommClient(Action<byte[], int> send, Func<byte[], int, int, int, int> receive)
        {
            this.send = send;
            this.receive = receive;
        }

        public int Latency { get; set; } = 1000;
        public int Retries { get; set; } = 1;

        public void Send(byte[] frame)
        {
            send(frame, frame.Length);
        }

        /// <summary>
        /// Reads exactly count bytes before the deadline (Environment.TickCount), else throws TimeoutException.
        /// </summary>
        public byte[] Read(int count, int deadline)
        {
            byte[] buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int left = deadline - Environment.TickCount;
                if (left <= 0)
                    throw new TimeoutException();
                int n;
                try
                {
                    n = receive(buf, got, count - got, left);
                }
                catch (SocketException)
                {
                    throw new TimeoutException();
                }
                if (n <= 0)
                    throw new TimeoutException();
                got += n;
            }
            return buf;
        }
    }
}

namespace ModbusLib.Protocols
{
    public class ModbusCommand
    {
        public ModbusCommand(byte functionCode)
        {
            FunctionCode = functionCode;
        }

        public byte FunctionCode { get; }
        public int Offset { get; set; }
        public int Count { get; set; }
        public int TransId { get; set; }
        public ushort[] Data { get; set; }
    }

    public class CommResponse
    {
        public const int NoReply = 1;
        public const int BadFrame = 2;
        public const int Ack = 3;
        public const int ExceptionReply = 4;

        public int Status { get; set; }
    }

    /// <summary>
    /// Frames a PDU for one transport: adds and checks what surrounds it.
    /// </summary>
    public interface IProtocolCodec
    {
        byte[] Wrap(byte address, ModbusCommand cmd, byte[] pdu);
        // Reads one reply frame and returns its PDU, or null when the frame is not the answer.
        byte[] ReadReply(ICommClient client, byte address, ModbusCommand cmd, int deadline, out byte[] frame);
    }

    public class ModbusRtuCodec : IProtocolCodec
    {
        public byte[] Wrap(byte address, ModbusCommand cmd, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = address;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public byte[] ReadReply(ICommClient client, byte address, ModbusCommand cmd, int deadline, out byte[] frame)
        {
            byte[] head = client.Read(3, deadline);
            int rest;
            if ((head[1] & 0x80) != 0)
                rest = 2;
            else if (head[1] <= 4)
                rest = head[2] + 2;
            else
                rest = 5;
            byte[] tail = client.Read(rest, deadline);
            frame = new byte[3 + rest];
            head.CopyTo(frame, 0);
            tail.CopyTo(frame, 3);
            ushort crc = Crc16(frame, frame.Length - 2);
            if (frame[0] != address || frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8))
                return null;
            byte[] pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }

    public class ModbusTcpCodec : IProtocolCodec
    {
        public byte[] Wrap(byte address, ModbusCommand cmd, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 7];
            frame[0] = (byte)(cmd.TransId >> 8);
            frame[1] = (byte)cmd.TransId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = address;
            pdu.CopyTo(frame, 7);
            return frame;
        }

        public byte[] ReadReply(ICommClient client, byte address, ModbusCommand cmd, int deadline, out byte[] frame)
        {
            byte[] head = client.Read(7, deadline);
            int length = (head[4] << 8) | head[5];
            byte[] pdu = client.Read(Math.Max(length - 1, 0), deadline);
            frame = new byte[7 + pdu.Length];
            head.CopyTo(frame, 0);
            pdu.CopyTo(frame, 7);
            bool same = head[0] == (byte)(cmd.TransId >> 8) && head[1] == (byte)cmd.TransId && head[2] == 0 && head[3] == 0 && head[6] == address;
            return same && pdu.Length > 0 ? pdu : null;
        }
    }

    public class ModbusClient
    {
        readonly IProtocolCodec codec;

        public ModbusClient(IProtocolCodec codec)
        {
            this.codec = codec;
        }

        public byte Address { get; set; }
        public event Action<byte[]> OutgoingData;
        public event Action<byte[]> IncommingData;

        /// <summary>
        /// Sends the command and waits up to Latency for its reply, up to Retries times;
        /// after a read, cmd.Data holds the values.
        /// </summary>
        public CommResponse ExecuteGeneric(ICommClient client, ModbusCommand cmd)
        {
            CommResponse response = new CommResponse { Status = CommResponse.NoReply };
            byte[] request = codec.Wrap(Address, cmd, RequestPdu(cmd));
            for (int i = 0; i < Math.Max(client.Retries, 1) && response.Status != CommResponse.Ack; i++)
            {
                OutgoingData?.Invoke(request);
                client.Send(request);
                try
                {
                    byte[] frame;
                    byte[] pdu = codec.ReadReply(client, Address, cmd, Environment.TickCount + client.Latency, out frame);
                    IncommingData?.Invoke(frame);
                    response.Status = pdu == null ? CommResponse.BadFrame : ReadResponse(cmd, pdu);
                }
                catch (TimeoutException)
                {
                    response.Status = CommResponse.NoReply;
                }
            }
            return response;
        }

        static byte[] RequestPdu(ModbusCommand cmd)
        {
            byte fc = cmd.FunctionCode;
            int dataBytes = fc == 15 ? (cmd.Count + 7) / 8 : fc == 16 ? cmd.Count * 2 : -1;
            byte[] pdu = new byte[dataBytes < 0 ? 5 : 6 + dataBytes];
            pdu[0] = fc;
            pdu[1] = (byte)(cmd.Offset >> 8);
            pdu[2] = (byte)cmd.Offset;
            pdu[3] = (byte)(cmd.Count >> 8);
            pdu[4] = (byte)cmd.Count;
            if (dataBytes >= 0)
            {
                pdu[5] = (byte)dataBytes;
                for (int i = 0; i < dataBytes; i++)
                    pdu[6 + i] = (byte)(cmd.Data[i / 2] >> (i % 2 == 0 ? 8 : 0));
            }
            return pdu;
        }

        // Registers, and coil bytes packed two to a ushort, both with the first byte in the high half.
        static int ReadResponse(ModbusCommand cmd, byte[] pdu)
        {
            if (pdu[0] == (cmd.FunctionCode | 0x80))
                return CommResponse.ExceptionReply;
            if (pdu[0] != cmd.FunctionCode)
                return CommResponse.BadFrame;
            if (cmd.FunctionCode > 4)
                return CommResponse.Ack;
            int count = pdu[1];
            bool registers = cmd.FunctionCode >= 3;
            if (count != pdu.Length - 2 || count != (registers ? cmd.Count * 2 : (cmd.Count + 7) / 8))
                return CommResponse.BadFrame;
            cmd.Data = new ushort[(count + 1) / 2];
            for (int i = 0; i < count; i++)
                cmd.Data[i / 2] |= (ushort)(pdu[2 + i] << (i % 2 == 0 ? 8 : 0));
            return CommResponse.Ack;
        }
    }
}
