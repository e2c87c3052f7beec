/*
 * Static helper whose type initializer adds TLS 1.2 support and configures log4net before any
 * logger is handed out by type.
 */
using System.IO;
using System.Reflection;

namespace JaldaTec.Util
{
    public static class ShellUtils
    {
        private const string APP_CONFIG_RESOURCE_PATH = "JaldaTec.App.config";

        static ShellUtils()
        {

            WinClientCommon.SecurityProtocolUtils.AddTls12Support();

            // Configure log4net
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(APP_CONFIG_RESOURCE_PATH))
            {
                // Log settings come from this assembly's embedded manifest resource, not from a
                // file on disk.
                log4net.Config.XmlConfigurator.Configure(stream);
            }
        }

        public static log4net.ILog GetLogger(System.Type type)
        {
            return log4net.LogManager.GetLogger(type);
        }
    }
}
