/*
 * Used when debug data is off, reporting what a disabled DebugDataTransmitter reports: queue
 * length -1, zero counters, no flags, and every package accepted yet dropped.
 */
namespace Mindscape.Elrolix.Agent.Services.DebugDataTransmission
{
    public class NullDebugDataTransmitter : IDebugDataTransmitter
    {
        public int QueueLength => -1;

        public int Processed => 0;

        public int Delivered => 0;

        public int Failed => 0;

        public long BytesDelivered => 0;

        public DebugDataFlag Flags => DebugDataFlag.None;

        public bool DeliverDebugPackage(DebugDataFlag flag, string packageName, byte[] payload)
        {
            return true;
        }

        public void DisableDebugFlag(DebugDataFlag flag)
        {
        }

        public void EnableDebugFlag(DebugDataFlag flag)
        {
        }
    }
}
