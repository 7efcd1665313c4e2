using System.Xml.Linq;

namespace priteZaCommon
{
    /// <summary>
    /// The monitored servers' settings as clients read and save them: the Servers element of
    /// conf.xml.
    /// </summary>
    public class ServersMeta
    {
        public XElement ServersXMLFile { get; set; }
    }
}
