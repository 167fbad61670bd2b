using System.IO;
using System.Xml;

namespace DiskFerretCore
{
    /// <summary>
    /// The settings file Settings.xml from the executable's folder.
    /// </summary>
    public class Config
    {
        public XmlDocument doc = new XmlDocument();
        readonly string path_ = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "Settings.xml");

        public Config()
        {
            doc.Load(path_);
        }

        public void Save()
        {
            doc.Save(path_);
        }
    }
}
