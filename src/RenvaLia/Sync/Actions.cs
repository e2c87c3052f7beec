namespace RenvaLia.Sync
{
    /// <summary>
    /// The local change that a journal entry records. Stored by name in the journal's JSON.
    /// </summary>
    public enum Actions
    {
        Create,
        CreateLocal,
        CreateFolder,
        CreateLocalFolder,
        Update,
        Move,
        MoveFolder,
        Delete,
        DeleteFolder,
        NoOp
    }
}
