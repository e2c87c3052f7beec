namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// The cloud service that holds the drive's documents and folders.
    /// </summary>
    public interface IStorageProvider
    {
        /// <param name="documentId">the document's id on the service</param>
        /// <param name="recycle">whether the document goes to the recycle bin rather than being deleted for good</param>
        void DeleteDocument(string documentId, bool recycle);

        /// <param name="folderId">the folder's id on the service</param>
        /// <param name="recycle">whether the folder goes to the recycle bin rather than being deleted for good</param>
        void DeleteFolder(string folderId, bool recycle);
    }
}
