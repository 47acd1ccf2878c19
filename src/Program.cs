namespace PelteTor
{
    // placeholder until the start (issue 3) lands
    public static class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
