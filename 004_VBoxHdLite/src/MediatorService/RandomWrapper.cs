using System.Security.Cryptography;

namespace VBoxHdLite.MediatorService
{
    /// <summary>
    /// Standard implementations of random are not easily unit tested.
    /// Wrap this class to allow replacement of functions necessary for mocking to facilitate testing.
    /// </summary>
    public class RandomWrapper
    {
        private RandomNumberGenerator _random;

        public RandomWrapper()
        {
            _random = RandomNumberGenerator.Create();
        }

        public void NextBytes(byte[] buffer)
        {
            _random.GetBytes(buffer);
        }
    }
}
