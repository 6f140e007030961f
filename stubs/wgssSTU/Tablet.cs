// Stand-in for the Tablet class of the Wacom STU SDK (wgssSTU): a connection to the stand-in pad (StandInPad)
// with the members the WacomStuController calls.
using System;
using System.IO;

namespace wgssSTU
{
    public class Tablet
    {
        private bool _bConnected;

        public event ITabletEvents2_onPenDataEventHandler onPenData;

#pragma warning disable CS0067 // raised by pads that encrypt their pen data, which the stand-in pad does not
        public event ITabletEvents2_onPenDataEncryptedEventHandler onPenDataEncrypted;
#pragma warning restore CS0067

        public event ITabletEvents2_onGetReportExceptionEventHandler onGetReportException;

        public IErrorCode usbConnect(IUsbDevice usbDevice, bool exclusiveLock)
        {
            if (usbDevice == null || usbDevice.fileName != StandInPad.UsbFileName)
                return new ErrorCode(2, "No such USB device.");
            return Connect();
        }

        /// <summary>
        /// This stub ignores baudRate and useCrc, which the SDK uses to talk to a serial pad.
        /// </summary>
        public IErrorCode serialConnect(string portName, uint baudRate, bool useCrc)
        {
            if (portName != StandInPad.SerialPortName)
                return new ErrorCode(2, "No sign pad on port " + portName + ".");
            return Connect();
        }

        private IErrorCode Connect()
        {
            if (!StandInPad.Attach(this))
                return new ErrorCode(5, "The sign pad does not answer.");
            _bConnected = true;
            return new ErrorCode(0, "Success.");
        }

        public void disconnect()
        {
            _bConnected = false;
            StandInPad.Detach(this);
        }

        public bool isConnected() => _bConnected;

        public IStatus getStatus()
        {
            CheckAnswering();
            return new Status((byte)(StandInPad.InkingMode ? statusCode.StatusCode_Capture : statusCode.StatusCode_Ready));
        }

        public ICapability getCapability()
        {
            CheckAnswering();
            return new Capability();
        }

        public IInformation getInformation()
        {
            CheckAnswering();
            return new Information();
        }

        /// <summary>
        /// This stub always returns true, whereas the SDK answers for the connected pad.
        /// </summary>
        public bool supportsWrite() => true;

        public void setInkingMode(byte inkingMode)
        {
            CheckAnswering();
            StandInPad.InkingMode = inkingMode != 0;
        }

        public void setClearScreen()
        {
            CheckAnswering();
            StandInPad.Clear();
        }

        public void writeImage(byte encodingMode, object imageData)
        {
            CheckAnswering();
            StandInPad.Write(encodingMode, imageData as byte[]);
        }

        internal void RaisePenData(IPenData penData) => onPenData?.Invoke(penData);

        internal void RaiseReportException(Exception exception) => onGetReportException?.Invoke(new TabletEventsException(exception));

        private void CheckAnswering()
        {
            if (!_bConnected)
                throw new InvalidOperationException("The tablet is not connected.");
            if (!StandInPad.Answering)
                throw new IOException("The sign pad does not answer.");
        }
    }
}
