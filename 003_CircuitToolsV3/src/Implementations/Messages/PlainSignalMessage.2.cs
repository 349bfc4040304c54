namespace CircuitToolsV3.Implementations.Messages
{
    public class PlainSignalMessage
    {
        private PlainSignalMessage()
        {
        }

        public static PlainSignalMessage Create()
        {
            return new PlainSignalMessage();
        }
    }
}
