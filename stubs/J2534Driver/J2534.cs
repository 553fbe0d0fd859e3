// Stand-in for the J2534 pass-thru device's driver: the real device (a CAN adapter) is not
// available here. It is an in-memory CAN bus per channel. Each written frame is recorded in Sent
// and handed to the Responder that the caller sets, which plays the modules and returns their
// reply frames; ReadMsgs hands those back. It answers nothing by itself.
using System;
using System.Collections.Generic;

namespace J2534Driver
{
    public enum ProtocolID { CAN = 0x05, ISO15765 = 0x06 }

    public enum TxFlag { CAN_29BIT_ID = 0x100 }

    public enum RxStatus { TX_MSG_TYPE = 0x01 }

    public enum J2534Err { STATUS_NOERROR, STATUS_BUFFER_EMPTY, ERR_NULL_PARAMETER, ERR_INVALID_MSG_ID }

    public class PassThruMsg
    {
        public ProtocolID ProtocolID { get; set; }
        public TxFlag TxFlags { get; set; }
        public RxStatus RxStatus { get; set; }
        public int ExtraDataIndex { get; set; }
        //4 id bytes then 8 data bytes
        public byte[] Data { get; set; }

        public PassThruMsg()
        {
        }

        public PassThruMsg(ProtocolID protocolID, TxFlag txFlags, byte[] data)
        {
            ProtocolID = protocolID;
            TxFlags = txFlags;
            Data = data;
        }
    }

    public class J2534
    {
        private readonly Dictionary<int, Queue<PassThruMsg>> rxQueues = new Dictionary<int, Queue<PassThruMsg>>();
        private readonly HashSet<int> periodicIDs = new HashSet<int>();
        private int nextPeriodicID = 1;

        ///<summary>Plays the modules: gets the channel id and a copy of each frame written, returns the reply frames (or null).</summary>
        public Func<int, byte[], IEnumerable<byte[]>> Responder { get; set; }

        ///<summary>Every frame written or started as periodic, with its channel id, in order.</summary>
        public List<KeyValuePair<int, byte[]>> Sent { get; } = new List<KeyValuePair<int, byte[]>>();

        private Queue<PassThruMsg> RxQueue(int channelId)
        {
            if (!rxQueues.TryGetValue(channelId, out Queue<PassThruMsg> queue))
            {
                queue = new Queue<PassThruMsg>();
                rxQueues[channelId] = queue;
            }
            return queue;
        }

        private void Transmit(int channelId, PassThruMsg msg)
        {
            byte[] frame = (byte[])msg.Data.Clone();
            Sent.Add(new KeyValuePair<int, byte[]>(channelId, frame));
            IEnumerable<byte[]> replies = Responder?.Invoke(channelId, (byte[])frame.Clone());
            if (replies == null)
            {
                return;
            }
            foreach (byte[] reply in replies)
            {
                RxQueue(channelId).Enqueue(new PassThruMsg(msg.ProtocolID, msg.TxFlags, reply));
            }
        }

        public J2534Err WriteMsgs(int channelId, ref List<PassThruMsg> msgs, ref int numMsgs, int timeout)
        {
            if (msgs == null || msgs.Count < numMsgs || msgs.Exists(m => m == null || m.Data == null))
            {
                return J2534Err.ERR_NULL_PARAMETER;
            }
            for (int i = 0; i < numMsgs; i++)
            {
                Transmit(channelId, msgs[i]);
            }
            return J2534Err.STATUS_NOERROR;
        }

        // Replies are queued while the frame is written, so there is never anything to wait for.
        public J2534Err ReadMsgs(int channelId, ref List<PassThruMsg> msgs, ref int numMsgs, int timeout)
        {
            Queue<PassThruMsg> queue = RxQueue(channelId);
            int wanted = numMsgs;
            numMsgs = 0;
            if (queue.Count == 0)
            {
                return J2534Err.STATUS_BUFFER_EMPTY;
            }
            if (msgs == null)
            {
                msgs = new List<PassThruMsg>();
            }
            while (numMsgs < wanted && queue.Count > 0)
            {
                msgs.Add(queue.Dequeue());
                numMsgs++;
            }
            return J2534Err.STATUS_NOERROR;
        }

        public J2534Err ClearRxBuffer(int channelId)
        {
            RxQueue(channelId).Clear();
            return J2534Err.STATUS_NOERROR;
        }

        // The frame is handed on once; a real device would repeat it every interval ms.
        public J2534Err StartPeriodicMsg(int channelId, ref PassThruMsg msg, ref int msgId, int interval)
        {
            if (msg == null || msg.Data == null)
            {
                return J2534Err.ERR_NULL_PARAMETER;
            }
            Transmit(channelId, msg);
            msgId = nextPeriodicID++;
            periodicIDs.Add(msgId);
            return J2534Err.STATUS_NOERROR;
        }

        public J2534Err StopPeriodicMsg(int channelId, int msgId)
        {
            return periodicIDs.Remove(msgId) ? J2534Err.STATUS_NOERROR : J2534Err.ERR_INVALID_MSG_ID;
        }
    }
}
