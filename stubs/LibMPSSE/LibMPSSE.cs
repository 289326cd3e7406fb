// Stand-in for FTDI's libMPSSE I2C library and the FT232H on the bench (a driver for a USB device;
// neither is on a registry). There is no chip here: each transfer goes to the bench stand-in
// (stubs/Bench), which holds the Rx chip's registers, over a TCP port on this machine given by
// BENCH_I2C_PORT (default 5028). No channel is reported when the bench stand-in is not running.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace FTDI
{
    public static class LibMPSSE
    {
        public const uint FT_OK = 0;
        public const uint FT_INVALID_HANDLE = 1;
        public const uint FT_DEVICE_NOT_FOUND = 2;
        public const uint I2C_TRANSFER_OPTIONS_START_BIT = 1;
        public const uint I2C_TRANSFER_OPTIONS_STOP_BIT = 2;

        public struct ChannelConfig
        {
            public uint ClockRate;
        }

        private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("BENCH_I2C_PORT") ?? "5028");
        private static StreamReader Reader;
        private static StreamWriter Writer;

        public static uint I2C_GetNumChannels(out uint numChannels)
        {
            numChannels = 0;
            try
            {
                using (TcpClient Probe = new TcpClient())
                {
                    Probe.Connect(IPAddress.Loopback, Port);
                    numChannels = 1;
                }
            }
            catch (SocketException) { }
            return FT_OK;
        }

        public static uint I2C_OpenChannel(uint index, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            try
            {
                Reader?.Close();
                TcpClient Link = new TcpClient();
                Link.Connect(IPAddress.Loopback, Port);
                Reader = new StreamReader(Link.GetStream());
                Writer = new StreamWriter(Link.GetStream()) { AutoFlush = true, NewLine = "\n" };
                handle = new IntPtr(index + 1);
                return FT_OK;
            }
            catch (SocketException)
            {
                return FT_DEVICE_NOT_FOUND;
            }
        }

        public static uint I2C_InitChannel(IntPtr handle, ref ChannelConfig config)
        {
            return handle == IntPtr.Zero ? FT_INVALID_HANDLE : FT_OK;
        }

        public static uint I2C_DeviceWrite(IntPtr handle, uint deviceAddress, uint sizeToTransfer, byte[] buffer, out uint sizeTransfered, uint options)
        {
            Writer.WriteLine("W {0:X2} {1}", deviceAddress, string.Join(" ", buffer.Take((int)sizeToTransfer).Select(b => b.ToString("X2"))));
            Reader.ReadLine();
            sizeTransfered = sizeToTransfer;
            return FT_OK;
        }

        public static uint I2C_DeviceRead(IntPtr handle, uint deviceAddress, uint sizeToTransfer, byte[] buffer, out uint sizeTransfered, uint options)
        {
            Writer.WriteLine("R {0:X2} {1}", deviceAddress, sizeToTransfer);
            byte[] Data = Reader.ReadLine().Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
            Data.CopyTo(buffer, 0);
            sizeTransfered = (uint)Data.Length;
            return FT_OK;
        }
    }
}
