namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    /// <summary>
    /// Members take implicit values 0, 1 and 2; reordering them changes those values.
    /// </summary>
    public enum BackupFsOperation
    {
        Create, // new file created or an existing file modified
        Update, // an existing file's metadata may be modified
        MoveOrRename // either file moved or renamed or all combined
    }
}
