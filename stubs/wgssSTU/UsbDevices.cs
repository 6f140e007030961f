// Stand-in for the UsbDevices collection of the Wacom STU SDK (wgssSTU): lists the stand-in pad (StandInPad) while
// it answers.
namespace wgssSTU
{
    public class UsbDevices
    {
        private readonly IUsbDevice[] _devices = StandInPad.Answering ? new IUsbDevice[] { new UsbDevice() } : new IUsbDevice[0];

        public int Count => _devices.Length;

        public IUsbDevice this[int index] => _devices[index];
    }

    internal class UsbDevice : IUsbDevice
    {
        public ushort idVendor => StandInPad.VendorId;
        public ushort idProduct => StandInPad.ProductId;
        public ushort bcdDevice => 0x0100;
        public string fileName => StandInPad.UsbFileName;
        public string bulkFileName => StandInPad.UsbFileName + "-bulk";
    }
}
