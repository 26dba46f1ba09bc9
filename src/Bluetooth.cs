/*
 * Lists the Bluetooth devices Windows already knows through the bthprops.cpl device search, and
 * builds the socket address needed to open an RFCOMM connection to one of them. List fills a
 * BLUETOOTH_DEVICE_INFO for each device found and copies its name and 48-bit address into a
 * BondedDevice. That address and a service GUID then go into BluetoothEndPoint, whose Serialize
 * gives the bytes a Windows socket connect expects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace MaestroPressure
{
    internal sealed class BondedDevice
    {
        public string Name;
        public ulong Address;
        /// <summary>
        /// Gives the name, two spaces, then the 48-bit address as six hex bytes, most significant
        /// first: 0x001122334455 gives "00:11:22:33:44:55".
        /// </summary>
        public override string ToString()
        {
            return Name + "  " + string.Join(":", Enumerable.Range(0, 6).Select(i => ((Address >> (40 - 8 * i)) & 0xFF).ToString("X2")));
        }
    }

    /// <summary>
    /// The phones paired with Windows, read through bthprops.cpl without a new inquiry.
    /// </summary>
    internal static class BluetoothDevices
    {
        /// <summary>
        /// The Win32 code for no more items, which ends the search without being an error.
        /// </summary>
        private const int NoMoreItems = 259;

        /// <summary>
        /// Field order and types must match the native struct; each C# bool here marshals as a
        /// four-byte Win32 BOOL by default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            public int dwSize;
            public bool fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        /// <summary>
        /// With CharSet.Unicode, szName is held inline as 248 UTF-16 characters, so dwSize counts
        /// that buffer too.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BLUETOOTH_DEVICE_INFO
        {
            public int dwSize;
            public ulong Address;
            public uint ulClassofDevice;
            public bool fConnected, fRemembered, fAuthenticated;
            public SYSTEMTIME stLastSeen, stLastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string szName;
        }

        [DllImport("bthprops.cpl", SetLastError = true)]
        private static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS search, ref BLUETOOTH_DEVICE_INFO info);
        [DllImport("bthprops.cpl", SetLastError = true)]
        private static extern bool BluetoothFindNextDevice(IntPtr find, ref BLUETOOTH_DEVICE_INFO info);
        [DllImport("bthprops.cpl")]
        private static extern bool BluetoothFindDeviceClose(IntPtr find);

        public static List<BondedDevice> List()
        {
            var devices = new List<BondedDevice>();
            // Only authenticated and remembered devices are asked for, and fIssueInquiry stays
            // false, so no new scan is started. dwSize must be set for the API to accept each
            // struct.
            var search = new BLUETOOTH_DEVICE_SEARCH_PARAMS { dwSize = Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_SEARCH_PARAMS)), fReturnAuthenticated = true, fReturnRemembered = true };
            var info = new BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_INFO)) };
            IntPtr find = BluetoothFindFirstDevice(ref search, ref info);
            // A zero handle with error 259 means nothing matched and gives an empty list; any
            // other error is thrown.
            if (find == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                if (error == NoMoreItems) return devices;
                throw new Win32Exception(error);
            }
            try
            {
                // The first result is already in info, so it is added before the next call; the
                // same struct is refilled on each round.
                do devices.Add(new BondedDevice { Name = info.szName, Address = info.Address });
                while (BluetoothFindNextDevice(find, ref info));
                // The loop stops on any failure of the next call, so only 259 counts as a normal
                // end.
                int error = Marshal.GetLastWin32Error();
                if (error != NoMoreItems) throw new Win32Exception(error);
            }
            finally { BluetoothFindDeviceClose(find); }
            return devices;
        }
    }

    /// <summary>
    /// An RFCOMM address for Windows sockets: Serialize gives SOCKADDR_BTH, packed into 30 bytes.
    /// </summary>
    internal sealed class BluetoothEndPoint : EndPoint
    {
        private readonly ulong address;
        private readonly Guid service;
        public BluetoothEndPoint(ulong address, Guid service)
        {
            this.address = address;
            this.service = service;
        }
        /// <summary>
        /// 32 is the Windows Bluetooth address family, AF_BTH.
        /// </summary>
        public override AddressFamily AddressFamily { get { return (AddressFamily)32; } }
        public override SocketAddress Serialize()
        {
            var result = new SocketAddress(AddressFamily, 30);
            byte[] id = service.ToByteArray();
            // Bytes 0–1 hold the family, written by SocketAddress. Bytes 2–9 hold the address low
            // byte first, so 0x001122334455 becomes 55 44 33 22 11 00 00 00.
            for (int i = 0; i < 8; i++) result[2 + i] = (byte)(address >> (8 * i));
            // Bytes 10–25 take Guid.ToByteArray, whose first three fields are little-endian:
            // 00001101-0000-1000-… starts 01 11 00 00 00 00 00 10.
            for (int i = 0; i < 16; i++) result[10 + i] = id[i];
            // The last four bytes, the port, stay 0: the service GUID picks the channel.
            return result;
        }
    }
}
