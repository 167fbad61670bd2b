namespace DiskFerretCore
{
    public static class App
    {
        /// <summary>
        /// The one Config that every part reads and saves.
        /// </summary>
        public static Config cfg = new Config();
    }
}
