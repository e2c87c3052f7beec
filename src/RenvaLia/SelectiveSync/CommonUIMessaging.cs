/*
 * Picks one customer-facing offline message from a set of unavailability reasons, checking them in
 * a fixed priority order so that exactly one string is returned even when several reasons hold at
 * once.
 */
using System.Collections.Immutable;
using RenvaLia.Util;
using IxbeRex.Assets;

namespace RenvaLia.SelectiveSync
{
    public static class CommonUIMessaging
    {
        public static string UnavailableCustomerMessage(IImmutableSet<UnavailableReason> unavailableReasons)
        {
            string message;
            // The order sets priority: a set holding both KILLSWITCH and NO_NETWORK_CONNECTION
            // yields the maintenance message, and an empty set falls through to the default
            // message.
            if (unavailableReasons.Contains(UnavailableReason.USER_SELECTED_OFFLINE_MODE)) message = StringResources.OfflineSelection_Offline_Message_Paused;
            else if (unavailableReasons.Contains(UnavailableReason.KILLSWITCH)) message = StringResources.OfflineSelection_Offline_Message_Maintenance;
            else if (unavailableReasons.Contains(UnavailableReason.UNAUTHENTICATED)) message = StringResources.OfflineSelection_Offline_Message_Unauthenticated;
            else if (unavailableReasons.Contains(UnavailableReason.NO_NETWORK_CONNECTION)) message = StringResources.OfflineSelection_Offline_Message_No_Network;
            else message = StringResources.OfflineSelection_Offline_Message_Default;

            return message;
        }
    }
}
