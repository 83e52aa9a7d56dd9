namespace QuantumFarm
{
    /// <summary>
    /// Accepts replies only for this session and only for sequences which were
    /// requested and are newer than the last accepted one.
    /// </summary>
    internal sealed class ClientReplySequence
    {
        private long requested;
        private long accepted;

        public ClientReplySequence()
        {
            Session = Guid.NewGuid();
        }

        public Guid Session { get; }

        public long Request()
        {
            return ++requested;
        }

        public bool TryAccept(Guid session, long sequence)
        {
            if (session != Session || sequence <= accepted || sequence > requested)
                return false;
            accepted = sequence;
            return true;
        }
    }
}
