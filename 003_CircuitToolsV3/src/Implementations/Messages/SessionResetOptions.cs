namespace CircuitToolsV3.Implementations.Messages
{
    public class SessionResetOptions
    {
        public readonly bool IsSeparateFinish;
        public readonly bool Reset;
        private SessionResetOptions(bool isSeparateFinish, bool reset)
        {
            IsSeparateFinish = isSeparateFinish;
            Reset = reset;
        }

        public static SessionResetOptions Create(bool isSeparateFinish, bool reset = false)
        {
            return new SessionResetOptions(isSeparateFinish, reset);
        }
    }
}
