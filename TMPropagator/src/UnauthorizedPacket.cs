/*
 * Builds a placeholder packet that keeps only the source packet's filing time, creation time and
 * creation ID.
 */
namespace GALNONIX.TMPropagator
{
    public class UnauthorizedPacket : Packet
    {
        public UnauthorizedPacket(Packet packet) : base()
        {
            filingTime = packet.filingTime;
            createTime = packet.createTime;
            createId = packet.createId;
        }
    }
}
