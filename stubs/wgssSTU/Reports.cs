// Stand-ins for the value classes of the Wacom STU SDK (wgssSTU) behind ICapability, IInformation, IStatus,
// IPenData, IErrorCode and ITabletEventsException, as the stand-in pad (StandInPad) reports them.
using System;

namespace wgssSTU
{
    internal class Capability : ICapability
    {
        public ushort tabletMaxX => StandInPad.TabletMaxX;
        public ushort tabletMaxY => StandInPad.TabletMaxY;
        public ushort tabletMaxPressure => StandInPad.TabletMaxPressure;
        public ushort screenWidth => StandInPad.ScreenWidth;
        public ushort screenHeight => StandInPad.ScreenHeight;
        /// <summary>
        /// maxReportRate and zlibColorSupport are fixed here, whereas the SDK's Capability carries
        /// what the connected pad reports.
        /// </summary>
        public byte maxReportRate => 200;
        public ushort resolution => StandInPad.Resolution;
        public byte zlibColorSupport => 0;
    }

    internal class Information : IInformation
    {
        public string modelName => StandInPad.ModelName;
        /// <summary>
        /// The firmware and secure IC fields are fixed here, whereas the SDK's Information carries
        /// what the connected pad reports.
        /// </summary>
        public byte firmwareMajorVersion => 1;
        public byte firmwareMinorVersion => 0;
        public byte secureIc => 0;
        public uint secureIcVersion => 0;
    }

    internal class Status : IStatus
    {
        public Status(byte code)
        {
            statusCode = code;
        }

        public byte statusCode { get; }
    }

    internal class PenData : IPenData
    {
        public PenData(bool ready, byte switches, ushort penPressure, ushort penX, ushort penY)
        {
            rdy = ready;
            sw = switches;
            pressure = penPressure;
            x = penX;
            y = penY;
        }

        public bool rdy { get; }
        public byte sw { get; }
        public ushort pressure { get; }
        public ushort x { get; }
        public ushort y { get; }
    }

    internal class ErrorCode : IErrorCode
    {
        public ErrorCode(int code, string text)
        {
            value = code;
            message = text;
        }

        public int value { get; }
        public string category => "stand-in pad";
        public string message { get; }
    }

    internal class TabletEventsException : ITabletEventsException
    {
        private readonly Exception _exception;

        public TabletEventsException(Exception exception)
        {
            _exception = exception;
        }

        public void getException() => throw _exception;
    }
}
