// Stand-in for the signature pad that the Wacom STU SDK (wgssSTU) drives; no pad exists here. It is one pad model
// with a fixed screen and tablet, listed as one USB device (and reachable on one serial port). It keeps what is
// written to its screen, raises its pen events for points a caller feeds it, and can be made to stop answering
// as an unplugged pad does.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace wgssSTU
{
    public static class StandInPad
    {
        public const string ModelName = "STU-StandIn";
        public const ushort VendorId = 0x056A;
        public const ushort ProductId = 168;
        public const string UsbFileName = "stand-in-pad";
        public const string SerialPortName = "COM1";
        public const ushort ScreenWidth = 800;
        public const ushort ScreenHeight = 480;
        public const ushort TabletMaxX = 9600;
        public const ushort TabletMaxY = 5760;
        public const ushort TabletMaxPressure = 1023;

        /// <summary>Tablet units per inch (the tablet covers the screen: 9600 units are 3.78 inches).</summary>
        public const ushort Resolution = 2540;

        private static readonly object _lock = new object();
        private static Bitmap _screen = NewScreen();
        private static bool _answering = true;
        private static Tablet _connection;

        /// <summary>Whether the pad answers (is plugged); when it stops, the connected tablet gets a report exception.</summary>
        public static bool Answering
        {
            get { return _answering; }
            set
            {
                _answering = value;
                Tablet connection = _connection;
                if (!value && connection != null)
                    connection.RaiseReportException(new IOException("The sign pad does not answer."));
            }
        }

        public static bool InkingMode { get; internal set; }

        /// <summary>A copy of what the screen shows.</summary>
        public static Bitmap Screen
        {
            get { lock (_lock) return new Bitmap(_screen); }
        }

        /// <summary>
        /// The pen at tablet coordinates x, y with the pressure (0: lifted): in inking mode the pad inks the point,
        /// and the connected tablet raises onPenData.
        /// </summary>
        public static void Pen(ushort x, ushort y, ushort pressure)
        {
            Tablet connection = _connection;
            if (!_answering || connection == null)
                return;
            if (InkingMode && pressure > 0)
            {
                lock (_lock)
                {
                    using (Graphics g = Graphics.FromImage(_screen))
                        g.FillRectangle(Brushes.Black, x * ScreenWidth / TabletMaxX - 1, y * ScreenHeight / TabletMaxY - 1, 3, 3);
                }
            }
            connection.RaisePenData(new PenData(true, (byte)(pressure > 0 ? 1 : 0), pressure, x, y));
        }

        internal static bool Attach(Tablet tablet)
        {
            if (!_answering)
                return false;
            _connection = tablet;
            return true;
        }

        internal static void Detach(Tablet tablet)
        {
            if (_connection == tablet)
                _connection = null;
        }

        internal static void Clear()
        {
            lock (_lock)
            {
                _screen.Dispose();
                _screen = NewScreen();
            }
        }

        /// <summary>
        /// Shows raw screen data: encoding mode 0 is one bit a pixel (rows packed from the high bit, 1 dark),
        /// 18 is 16 bit RGB 565 a pixel (low byte first).
        /// </summary>
        internal static void Write(byte encodingMode, byte[] data)
        {
            int pixels = ScreenWidth * ScreenHeight;
            int expected = encodingMode == 0 ? pixels / 8 : encodingMode == 18 ? pixels * 2 : -1;
            if (expected < 0)
                throw new ArgumentException("Encoding mode " + encodingMode + " is not supported by the pad.");
            if (data == null || data.Length != expected)
                throw new ArgumentException(string.Format("Image data of {0} bytes do not fill the screen ({1} bytes expected).", data?.Length ?? 0, expected));

            var rgb = new byte[pixels * 3];
            for (int i = 0; i < pixels; i++)
            {
                int r, g, b;
                if (encodingMode == 0)
                {
                    r = g = b = (data[i / 8] & (0x80 >> (i % 8))) != 0 ? 0 : 255;
                }
                else
                {
                    int value = data[2 * i] | (data[2 * i + 1] << 8);
                    r = ((value >> 11) & 0x1F) * 255 / 31;
                    g = ((value >> 5) & 0x3F) * 255 / 63;
                    b = (value & 0x1F) * 255 / 31;
                }
                rgb[3 * i] = (byte)b;
                rgb[3 * i + 1] = (byte)g;
                rgb[3 * i + 2] = (byte)r;
            }

            var screen = NewScreen();
            BitmapData bits = screen.LockBits(new Rectangle(0, 0, ScreenWidth, ScreenHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int row = 0; row < ScreenHeight; row++)
                Marshal.Copy(rgb, row * ScreenWidth * 3, bits.Scan0 + row * bits.Stride, ScreenWidth * 3);
            screen.UnlockBits(bits);
            lock (_lock)
            {
                _screen.Dispose();
                _screen = screen;
            }
        }

        private static Bitmap NewScreen()
        {
            var screen = new Bitmap(ScreenWidth, ScreenHeight, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(screen))
                g.Clear(Color.White);
            return screen;
        }
    }
}
