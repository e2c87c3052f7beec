namespace RenvaLia.Cache.Model
{
    /// <summary>
    /// A ResourceState indicates where the cached file data for a given document/folder is located
    /// and is central to our caching implementation.
    ///
    /// PLACEHOLDER - the file metadata exists locally, but no data exists locally for the file on disk. 
    /// PRESENT - the file metadata exists, and the local file has a bit-wise copy of the remote file (as far as we know).
    /// LOCAL - the file exists locally, but hasn't been uploaded:: or is in the process of an upload.
    /// RECOVERED - this file has been user modified locall, and has a corresponding shadow '.original' file that has the newer
    ///             remote version of the file.
    /// DELETED - the file has been deleted locally, and a request to delete from the service has been made.
    /// IGNORED - the resource has been made ignored locally - i.e. we've hit a file size limit, portable device or some
    ///           other filter.
    /// </summary>
    public enum ResourceState
    {
        /// <summary>
        /// The values are implicit, from PLACEHOLDER = 0 through IGNORED = 5, so inserting or
        /// reordering members changes any state stored as a number.
        /// </summary>
        PLACEHOLDER,
        PRESENT,
        DELETED,
        LOCAL,
        RECOVERED,
        IGNORED,
        PLACEHOLDER_BEING_DELETED = 6,
    }

    public enum ResourceType
    {
        /// <summary>
        /// FILE is 0, which is both the enum default and the Builder's starting type.
        /// </summary>
        FILE,
        FOLDER
    }
}
