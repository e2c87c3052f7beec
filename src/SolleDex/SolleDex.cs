/*
 * Entry point. The static constructor configures log4net from an embedded App.config resource,
 * then Main starts SolleDexApp and shows its UI only when the single argument parses as true.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Amazon.Workdocs.Drive.Backup.UIDataModel;
using log4net;
using log4net.Config;

namespace SolleDex
{
    public static class SolleDex
    {
        private const string APP_CONFIG_RESOURCE_PATH = "SolleDex.App.config";
        private static readonly ILog LOG;
        public static Task<System.Collections.Generic.List<UIBackupFolder>> RestoreTask = null;

        static SolleDex()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The static constructor runs before Main and before LOG is assigned, so logging is
            // configured ahead of the first message.
            using (var stream = assembly.GetManifestResourceStream(APP_CONFIG_RESOURCE_PATH))
            {
                XmlConfigurator.Configure(stream);
            }
            LOG = LogManager.GetLogger(typeof(SolleDex));
        }

        [STAThread]
        static void Main(String[] args)
        {
            Boolean showUI = false;
            // Any other argument count, or text other than true or false (case-insensitive),
            // leaves showUI false. All arguments are still passed to Run.
            if (args != null && args.Length == 1)
            {
                var result = Boolean.TryParse(args[0], out showUI);
                if (!result)
                {
                    LOG.Info("Failed to parse arguments, not running with UI.");
                }
                else
                {
                    LOG.Info("Will show backup app UI.");
                }
            }
            var authenticationApp = new SolleDexApp(showUI);
            authenticationApp.Run(args);
        }
    }
}
