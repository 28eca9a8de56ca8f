namespace PlainSight
{
    static class Program
    {
        static void Main(string[] args)
        {
            PSConstants.ReadServiceAddresses(System.IO.Path.Combine(System.AppContext.BaseDirectory, "services.txt"));
            using (PlainSight game = new PlainSight())
            {
                game.Run();
            }
        }
    }
}
