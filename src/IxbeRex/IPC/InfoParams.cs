/*
 * Data contracts sent over IPC for context menus. InfoParams holds a resource's organization, id,
 * type, lock state and feature flags, and ContextMenuOption pairs an integer of MenuOption bit
 * flags with those parameters. Both types are immutable after construction and also deserialize
 * from JSON through their marked constructors.
 */
using System.Runtime.Serialization;

namespace IxbeRex.IPC {

    [DataContract]
    public class InfoParams {
        [DataMember]
        public readonly string OrganizationId;

        [DataMember]
        public readonly string ResourceId;

        [DataMember]
        public readonly string ResourceType;

        [DataMember]
        public readonly LockState LockState;

        [DataMember]
        public readonly bool Favorite;

        [DataMember]
        public readonly bool IsSyncFavoritesEnable;

        [DataMember]
        public readonly bool IsOfflineModeEnable;

        [DataMember]
        public readonly bool IsPreviewEnabled;

        /// <summary>
        /// Leaves every field at its default (null strings, false flags); ContextMenuOption uses
        /// this for menus without resource data.
        /// </summary>
        public InfoParams() {
        }

        /// <summary>
        /// Json.NET calls this constructor and matches its parameter names to the JSON property
        /// names.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public InfoParams(
            string organizationId,
            string resourceId,
            string resourceType,
            LockState lockState,
            bool favorite,
            bool isSyncFavoritesEnable,
            bool isOfflineModeEnable,
            bool isPreviewEnabled)
        {
            OrganizationId = organizationId;
            ResourceId = resourceId;
            ResourceType = resourceType;
            LockState = lockState;
            Favorite = favorite;
            IsSyncFavoritesEnable = isSyncFavoritesEnable;
            IsOfflineModeEnable = isOfflineModeEnable;
            IsPreviewEnabled = isPreviewEnabled;
        }

        public override string ToString() {
            return string.Format("[OrganizationId='{0}', ResourceId='{1}', ResourceType='{2}', LockState='{3}', Favorite='{4}', SynFavoritesEnable='{5}', OfflineModeEnable='{6}', PreviewEnabled='{7}']",
                OrganizationId,
                ResourceId,
                ResourceType,
                LockState,
                Favorite,
                IsSyncFavoritesEnable,
                IsOfflineModeEnable,
                IsPreviewEnabled);
        }
    }

    [DataContract]
    public class ContextMenuOption {
        /// <summary>
        /// Bitwise OR of MenuOption values; 0 means no options.
        /// </summary>
        [DataMember]
        public readonly int ContextMenuOptions;

        [DataMember]
        public readonly InfoParams Params;

        /// <summary>
        /// Shared instance with no options and empty parameters.
        /// </summary>
        public static readonly ContextMenuOption NONE = new ContextMenuOption(0);

        public ContextMenuOption(int menuOptions) : this(menuOptions, new InfoParams()) {
        }

        [Newtonsoft.Json.JsonConstructor]
        public ContextMenuOption(
            [Newtonsoft.Json.JsonProperty("ContextMenuOptions")] int menuOptions,
            [Newtonsoft.Json.JsonProperty("Params")] InfoParams parameters) {
            ContextMenuOptions = menuOptions;
            Params = parameters;
        }

        public override string ToString() {
            string combinationString = "";
            if (ContextMenuOptions == 0) {
                combinationString = MenuOption.NONE.ToString();
            }
            else {
                foreach (MenuOption o in Util.Helpers.EnumValues<MenuOption>()) {
                    // A member counts only when all of its bits are set, so a multi-bit value is
                    // listed only if fully present; the zero member is skipped here.
                    if (o != 0 && ((ContextMenuOptions & (int)o) == (int)o)) {
                        if (combinationString != "") {
                            combinationString = ", " + combinationString;
                        }
                        // New names are put in front, so names come out in reverse of the order
                        // EnumValues gives them; e.g. values A=1 and B=4 set in 5 print as "B, A".
                        combinationString = o.ToString() + combinationString;
                    }
                }
            }

            return string.Format("MenuOptions={0}, Parameters={1}", combinationString, Params);
        }
    }
}
