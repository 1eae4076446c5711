namespace EvleVo
{
    /// <summary>
    /// A recorder channel in the lists; channels count from 0 and show from 1.
    /// </summary>
    public class DisplayChannel
    {
        public uint channel;

        public DisplayChannel(uint channel)
        {
            this.channel = channel;
        }

        public override string ToString()
        {
            return "Channel " + (channel + 1);
        }
    }
}
