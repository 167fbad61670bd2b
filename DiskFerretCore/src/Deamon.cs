namespace DiskFerretCore
{
    /// <summary>
    /// Starts drive monitoring on construction; Stop() ends it.
    /// </summary>
    public class Deamon
    {
        readonly DeamonMonitor monitor_ = new DeamonMonitor();

        public void Stop()
        {
            monitor_.Stop();
        }
    }
}
