using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DordeLix.IPC
{
    /// <summary>
    /// Contains the information about what menu options are to be displayed to the client (WorkDocs ICE drive).
    /// </summary>
[DataContract]
    public class ContextMenuOption
    {
        /// <summary>
        /// Menu options an ICE drive client can display
        /// </summary>
        public static readonly ContextMenuOption NONE = new ContextMenuOption(0);

        /// <summary>
        /// Logical OR of the bit masked MenuOption enumeration.
        /// </summary>
        [DataMember]
        public readonly int ContextMenuOptions;

        /// <summary>
        /// Additional parameters needed for the Menu Options. Can be null.
        /// </summary>
        [DataMember]
        public readonly InfoParams Params;

        /// <summary>
        /// This form supplies an empty InfoParams, so Params is null only when null is passed
        /// explicitly.
        /// </summary>
        public ContextMenuOption(int menuOptions) : this(menuOptions, new InfoParams())
        {
        }

        public ContextMenuOption(int menuOptions, InfoParams parameters)
        {
            ContextMenuOptions = menuOptions;
            Params = parameters;
        }

        public override string ToString()
        {
            var strMenuOptions = "";

            // Zero is handled first because AND-ing with NONE always matches.
            if (ContextMenuOptions == (int)MenuOption.NONE)
            {
                strMenuOptions = MenuOption.NONE.ToString();
            }
            else
            {
                foreach (MenuOption option in Enum.GetValues(typeof(MenuOption)))
                {
                    if (option == MenuOption.NONE)
                    {
                        continue;
                    }

                    // check if the option in the given option set
                    if ((ContextMenuOptions & (int)option) == (int)option)
                    {
                        if (strMenuOptions != "")
                            strMenuOptions = ", " + strMenuOptions;

                        // Each match is prepended, so names come out in descending value order:
                        // 0x3 prints "OPEN_IN_BROWSER, COPY_LINK". Bits with no MenuOption name
                        // are left out.
                        strMenuOptions = option.ToString() + strMenuOptions;
                    }
                }
            }

            return string.Format("Parameters:: {0}\nMenuOptions: [{1}]", Params, strMenuOptions);
        }
    }
}
