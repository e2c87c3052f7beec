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
            if (unavailableReasons.Contains(UnavailableReason.Paused)) message = StringResources.OfflineSelection_Offline_Message_Paused;
            else if (unavailableReasons.Contains(UnavailableReason.Maintenance)) message = StringResources.OfflineSelection_Offline_Message_Maintenance;
            else if (unavailableReasons.Contains(UnavailableReason.Unauthenticated)) message = StringResources.OfflineSelection_Offline_Message_Unauthenticated;
            else if (unavailableReasons.Contains(UnavailableReason.Network)) message = StringResources.OfflineSelection_Offline_Message_No_Network;
            else message = StringResources.OfflineSelection_Offline_Message_Default;

            return message;
        }
    }
}
