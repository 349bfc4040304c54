namespace CircuitToolsV3.Implementations.Messages
{
    public class NotifyOnlyMessage
    {
        private NotifyOnlyMessage()
        {
        }

        public static NotifyOnlyMessage Create()
        {
            return new NotifyOnlyMessage();
        }
    }
}
