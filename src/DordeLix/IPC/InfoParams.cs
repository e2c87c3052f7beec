using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DordeLix.IPC
{
    /// <summary>
    /// Contains the information about the menu to be displayed to the client (WorkDocs ICE drive).
    /// </summary>
[DataContract]
    public class InfoParams
    {
        /// <summary>
        /// The ID of the organization the resource (file/folder) is part of.        
        /// </summary>
        [DataMember]
        public readonly string OrganizationId;

        /// <summary>
        /// The ID of the resource.
        /// </summary>
        [DataMember]
        public readonly string ResourceId;

        /// <summary>
        /// "FILE" for file,"FOLDER" for folder.
        /// </summary>
        [DataMember]
        public readonly string ResourceType;

        /// <summary>
        /// Lock status of the resource.
        /// </summary>
        [DataMember]
        public readonly LockState LockState;

        /// <summary>
        /// The file is favorite(Yes/No)
        /// </summary>
        [DataMember]
        public readonly bool Favorite;

        /// <summary>
        /// The SyncFavorites is enable(Yes/No)
        /// </summary>
        [DataMember]
        public readonly bool IsSyncFavoritesEnable;

        /// <summary>
        /// The OfflineMode is enable(Yes/No)
        /// </summary>
        [DataMember]
        public readonly bool IsOfflineModeEnable;
        /// <summary>
        /// Leaves the strings null, LockState at UNKNOWN (the zero member) and every flag false.
        /// </summary>
        public InfoParams()
        {           
        }

        /// <summary>
        /// DataContractSerializer sets these readonly fields directly without running any
        /// constructor, so logic added to a constructor is skipped on the receiving side.
        /// </summary>
        public InfoParams(string organizationId, string resourceId, string resourceType, LockState lockState, bool favorite,  bool isSyncFavoritesEnable, bool isOfflineModeEnable)
        {
            OrganizationId = organizationId;
            ResourceId = resourceId;
            ResourceType = resourceType;
            LockState = lockState;
            Favorite = favorite;
            IsSyncFavoritesEnable = isSyncFavoritesEnable;
            IsOfflineModeEnable = isOfflineModeEnable;
        }

        public override string ToString()
        {
            // Null strings print as empty, e.g. OrganizationId=''.
            return string.Format(
                "[OrganizationId='{0}', ResourceId='{1}', ResourceType='{2}', LockState='{3}', Favorite='{4}', SynFavoritesEnable='{5}', OfflineModeEnable='{6}']",
                 OrganizationId, ResourceId, ResourceType, LockState, Favorite, IsSyncFavoritesEnable, IsOfflineModeEnable);
        }
    }
}
