/*
 * Holds the backup process's command-line options; the array constructor fills this same instance
 * from the given arguments through the CommandLine parser.
 */
using System;
using CommandLine;
using log4net;

namespace Amazon.Workdocs.Drive.Backup {
    public  class BackupOptions
    {
        /// <summary>
        /// Show full Backup UI parameter.
        /// </summary>
        [Option("showUI", Required = false, Default = false)]
        public bool ShowUI { get; set; }


        private readonly ILog LOG = LogManager.GetLogger(typeof(BackupOptions));

        public BackupOptions()
        {
           
        }

        public BackupOptions(string[] args)
        {
            parseNewArgs(args);
        }

        public void parseNewArgs(string[] args)
        {
            try
            {
                // The factory hands back this object, so parsed values land on the current
                // instance; a parse exception is logged and then rethrown to the caller.
                Parser.Default.ParseArguments<BackupOptions>(() => this, args);
            }
            catch (Exception e)
            {
                LOG.Error("Failed to parse backup options: ", e);
                throw;
            }
        }

        
    }
}
