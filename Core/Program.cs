namespace Melravia.PureAccess.ADPod.Core
{
    /// <summary>
    /// The program's start: runs the service until it stops.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            new MainService().Start();
        }
    }
}
