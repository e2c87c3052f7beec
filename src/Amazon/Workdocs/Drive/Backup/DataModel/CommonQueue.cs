/*
 * Path, name and completion fields inherited by the queue rows and stored in each derived table.
 */
namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    public class CommonQueue
    {     
        public string OldFilePath { get; set; }

        public string OldFileName { get; set; }

        public string FilePath { get; set; }

        public string FileName { get; set; }

        public bool IsComplete { get; set; }
    }
}
