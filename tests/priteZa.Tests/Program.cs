namespace priteZa.Tests
{
    /// <summary>
    /// Does nothing: TestService runs it once so that the tests' application domain gets an entry
    /// assembly, which the service's constructor reads (xunit's domain has none).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
        }
    }
}
