/*
 * Sends XInput gamepad calls to whichever XInput system library exists. The static constructor
 * checks the system directory once for xinput1_4.dll and xinput9_1_0.dll, and each wrapper uses
 * 1.4 when present, otherwise 9.1.0. With neither library, reads return device-not-connected and
 * enable calls do nothing. The explicit-layout structs match the native state record byte for
 * byte.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RobotStudio.Services.Graphics
{
    internal class XInput
    {
        private static bool _v14, _v91;

        /// <summary>
        /// Raw thumb axes run from -32768 to 32767, and readings inside these limits count as
        /// centred; for example, sThumbLX = 5000 lies within 7849.
        /// </summary>
        public const int XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE = 7849;
        public const int XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE = 8689;
        public const byte XINPUT_GAMEPAD_TRIGGER_THRESHOLD = 30;
        
        /// <summary>
        /// Bit masks for wButtons; several can be set at once, so 0x3000 means A and B are both
        /// held.
        /// </summary>
        public const ushort XINPUT_GAMEPAD_A = 0x1000;
        public const ushort XINPUT_GAMEPAD_B = 0x2000;
        public const ushort XINPUT_GAMEPAD_X = 0x4000;
        public const ushort XINPUT_GAMEPAD_Y = 0x8000;
        
        /// <summary>
        /// The wrapper also returns this when no library is found, so callers treat a missing
        /// library like an unplugged pad.
        /// </summary>
        public const int ERROR_DEVICE_NOT_CONNECTED = 0x048F;

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        public static extern int XInputGetState_14(int dwUserIndex, ref XInputState pState);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        public static extern int XInputGetState_91(int dwUserIndex, ref XInputState pState);

        [DllImport("xinput1_4.dll", EntryPoint = "XInputEnable")]
        public static extern void XInputEnable_14(bool enable);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputEnable")]
        public static extern void XInputEnable_91(bool enable);

        static XInput()
        {
            _v14 = File.Exists(Path.Combine(Environment.SystemDirectory, "xinput1_4.dll"));
            _v91 = File.Exists(Path.Combine(Environment.SystemDirectory, "xinput9_1_0.dll"));
        }

        /// <summary>
        /// Returns 0 on success. dwUserIndex picks one of XInput's four controller slots, 0 to 3.
        /// </summary>
        public static int XInputGetState(int dwUserIndex, ref XInputState pState)
        {
            if (_v14)
                return XInputGetState_14(dwUserIndex, ref pState);
            else if (_v91)
                return XInputGetState_91(dwUserIndex, ref pState);
            else
                return ERROR_DEVICE_NOT_CONNECTED;
        }

        public static void XInputEnable(bool enable)
        {
            if (_v14)
                XInputEnable_14(enable);
            else if (_v91)
                XInputEnable_91(enable);
        }
    }
    
    [StructLayout(LayoutKind.Explicit)]
    public struct XInputGamepad
    {
        /// <summary>
        /// Buttons take 2 bytes and the triggers 1 byte each at offsets 2 and 3. The four thumb
        /// shorts fill offsets 4 to 11, so the struct is 12 bytes.
        /// </summary>
        [FieldOffset(0), MarshalAs(UnmanagedType.I2)]
        public ushort wButtons;
        [FieldOffset(2), MarshalAs(UnmanagedType.I1)]
        public byte bLeftTrigger;
        [FieldOffset(3), MarshalAs(UnmanagedType.I1)]
        public byte bRightTrigger;
        [FieldOffset(4), MarshalAs(UnmanagedType.I2)]
        public short sThumbLX;
        [FieldOffset(6), MarshalAs(UnmanagedType.I2)]
        public short sThumbLY;
        [FieldOffset(8), MarshalAs(UnmanagedType.I2)]
        public short sThumbRX;
        [FieldOffset(10), MarshalAs(UnmanagedType.I2)]
        public short sThumbRY;
    }

    
    /// <summary>
    /// The 4-byte packet number comes first, so Gamepad starts at offset 4 and the whole record is
    /// 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct XInputState
    {
        [FieldOffset(0)]
        public int PacketNumber;
        [FieldOffset(4)]
        public XInputGamepad Gamepad;
    }
}
