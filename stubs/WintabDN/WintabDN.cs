// Stand-in for the WintabDN library and the Wintab tablet driver it wraps (a Windows driver; no tablet exists
// here). It declares only the members WintabController calls. A tablet context is a handle while it is open;
// since no pen exists, a caller feeds pen packets with CWintabContext.FeedPacket: each open context queues the
// packet under a new packet id and raises its registered handlers with a message as the driver's window
// message would be (WParam = packet id, LParam = context handle), and GetDataPacket resolves that id.
// A closed context takes no packets. Coordinates are passed through as fed, in the context's output units.
using System;
using System.Collections.Generic;

namespace WintabDN
{
    [Flags]
    public enum ECTXOptionValues : uint
    {
        CXO_NONE = 0x0000,
        CXO_SYSTEM = 0x0001,
        CXO_MESSAGES = 0x0004
    }

    public enum EAxisDimension
    {
        AXIS_X = 1,
        AXIS_Y = 2
    }

    public struct WintabAxis
    {
        public int axMin;
        public int axMax;
    }

    public struct WintabPacket
    {
        public uint pkContext;
        public int pkX;
        public int pkY;
        public uint pkNormalPressure;
    }

    /// <summary>The driver's window message carrying a packet notice.</summary>
    public struct Message
    {
        public IntPtr WParam;
        public IntPtr LParam;
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; }
    }

    public static class CWintabInfo
    {
        // The one stand-in tablet's axes.
        private const int TabletWidth = 15200;
        private const int TabletHeight = 9500;

        public static CWintabContext GetDefaultDigitizingContext(ECTXOptionValues options)
        {
            return new CWintabContext { Options = (uint)options, OutExtY = TabletHeight };
        }

        public static CWintabContext GetDefaultSystemContext(ECTXOptionValues options)
        {
            return new CWintabContext { Options = (uint)options | (uint)ECTXOptionValues.CXO_SYSTEM, OutExtY = TabletHeight };
        }

        public static WintabAxis GetTabletAxis(EAxisDimension dimension)
        {
            return new WintabAxis { axMin = 0, axMax = dimension == EAxisDimension.AXIS_X ? TabletWidth - 1 : TabletHeight - 1 };
        }
    }

    public class CWintabContext
    {
        private static readonly object Sync = new object();
        private static readonly List<CWintabContext> OpenContexts = new List<CWintabContext>();
        private static uint _lastHandle;

        private readonly Dictionary<uint, WintabPacket> _queue = new Dictionary<uint, WintabPacket>();
        private uint _lastPacketId;

        internal event EventHandler<MessageReceivedEventArgs> PacketMessage;

        public string Name { get; set; }

        public uint Options { get; set; }

        public int OutExtY { get; set; }

        public uint HCtx { get; private set; }

        public bool Open()
        {
            lock (Sync)
            {
                if (HCtx == 0)
                {
                    HCtx = ++_lastHandle;
                    OpenContexts.Add(this);
                }
            }
            return true;
        }

        public bool Close()
        {
            lock (Sync)
            {
                OpenContexts.Remove(this);
                _queue.Clear();
                HCtx = 0;
            }
            return true;
        }

        /// <summary>
        /// A pen packet as the tablet reports it: every open context queues it and notifies its handlers.
        /// Returns the number of open contexts that took it.
        /// </summary>
        public static int FeedPacket(int x, int y, uint pressure)
        {
            var notices = new List<KeyValuePair<CWintabContext, Message>>();
            lock (Sync)
            {
                foreach (var context in OpenContexts)
                {
                    uint id = ++context._lastPacketId;
                    context._queue[id] = new WintabPacket { pkContext = context.HCtx, pkX = x, pkY = y, pkNormalPressure = pressure };
                    var message = new Message { WParam = (IntPtr)id, LParam = (IntPtr)context.HCtx };
                    notices.Add(new KeyValuePair<CWintabContext, Message>(context, message));
                }
            }
            foreach (var notice in notices)
                notice.Key.PacketMessage?.Invoke(notice.Key, new MessageReceivedEventArgs(notice.Value));
            return notices.Count;
        }

        /// <summary>Takes the packet with the id from the open context with the handle; an empty packet if none.</summary>
        internal static WintabPacket TakePacket(uint hCtx, uint pktID)
        {
            lock (Sync)
            {
                foreach (var context in OpenContexts)
                {
                    if (context.HCtx == hCtx && context._queue.TryGetValue(pktID, out var packet))
                    {
                        context._queue.Remove(pktID);
                        return packet;
                    }
                }
            }
            return new WintabPacket();
        }
    }

    public class CWintabData
    {
        private readonly CWintabContext _context;
        private EventHandler<MessageReceivedEventArgs> _handler;

        public CWintabData(CWintabContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public void SetWTPacketEventHandler(EventHandler<MessageReceivedEventArgs> handler)
        {
            ClearWTPacketEventHandler();
            _handler = handler;
            _context.PacketMessage += handler;
        }

        public void ClearWTPacketEventHandler()
        {
            if (_handler != null)
                _context.PacketMessage -= _handler;
            _handler = null;
        }

        public WintabPacket GetDataPacket(uint hCtx, uint pktID)
        {
            return CWintabContext.TakePacket(hCtx, pktID);
        }
    }
}
