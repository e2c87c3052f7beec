/*
 * Maps sets of unavailable reasons to localized status strings for the tray and landing page. The
 * set overload of TranslateReasonToUserFriendlyString first reduces the set to one reason with
 * SelectHighestPriorityReason, which picks the greatest value by enum comparison, then maps that
 * reason to tray text. TranslateReasonToUserFriendlyShortTextAndIconType does not use that
 * selection and applies its own fixed precedence.
 */
using RenvaLia.Util;
using System.Collections.Immutable;
using IxbeRex.Util;
using IxbeRex.Assets;

namespace RenvaLia.Native
{
    public static class SystemNotificationHelper
    {
        public static Optional<string> TranslateReasonToUserFriendlyString(Optional<UnavailableReason> reason)
        {
            // An empty input, or a reason with no case below, maps to an empty result.
            if(!reason.HasValue)
            {
                return Optional.empty<string>();
            }

            switch(reason.Value)
            {
                case UnavailableReason.UNAUTHENTICATED:
                    return Optional.of(StringResources.SysTray_Status_Unauthenticated);
                
                case UnavailableReason.NO_NETWORK_CONNECTION:
                    return Optional.of(StringResources.SysTray_Status_No_Network_Connection);

                case UnavailableReason.KILLSWITCH:
                    return Optional.of(StringResources.SysTray_Status_KillSwitch);

                case UnavailableReason.USER_SELECTED_OFFLINE_MODE:
                    return Optional.of(StringResources.SysTray_Status_User_Selected_Offline_Mode);

                default:
                    return Optional.empty<string>();
            }
        }

        public static void TranslateReasonToUserFriendlyShortTextAndIconType(IImmutableSet<UnavailableReason> reasons, out string text, out string imagetype)
        {
            // With none of the four reasons present, the text stays empty and the icon type stays
            // "Info". Precedence is offline mode, then unauthenticated, then kill switch, then no
            // network; for example, {NO_NETWORK_CONNECTION, UNAUTHENTICATED} yields the
            // unauthenticated text with "Off".
            text = string.Empty;
            imagetype = "Info";
            if(reasons.Contains(UnavailableReason.USER_SELECTED_OFFLINE_MODE))
            {
                text = StringResources.LandingPage_DriveStatus_Paused;
            }
            else if(reasons.Contains(UnavailableReason.UNAUTHENTICATED))
            {
                text = StringResources.LandingPage_DriveStatus_Unauthenticated;
                imagetype = "Off";
            }
            else if(reasons.Contains(UnavailableReason.KILLSWITCH))
            {
                text = StringResources.SysTray_Status_KillSwitch;
            }
            else if(reasons.Contains(UnavailableReason.NO_NETWORK_CONNECTION))
            {
                text = StringResources.LandingPage_DriveStatus_Offline;
                imagetype = "Off";
            }
        }

        public static Optional<string> TranslateReasonToUserFriendlyString(IImmutableSet<UnavailableReason> reasons)
        {
            return TranslateReasonToUserFriendlyString(SelectHighestPriorityReason(reasons));
        }

        public static Optional<UnavailableReason> SelectHighestPriorityReason(IImmutableSet<UnavailableReason> reasons)
        {
            // An empty set returns before the loop, so callers get an empty result instead of the
            // starting value.
            if (reasons.Count <= 0)
            {
                return Optional.empty<UnavailableReason>();
            }

            // Start from the lowest reason; any reason in the set replaces it if higher.
            UnavailableReason max = UnavailableReason.NO_NETWORK_CONNECTION;

            foreach (UnavailableReason reason in reasons)
            {
                // CompareTo orders by enum value, so a set containing only NO_NETWORK_CONNECTION
                // returns that reason unchanged.
                if (reason.CompareTo(max) > 0)
                {
                    max = reason;
                }
            }

            return Optional.of(max);
        }
    }
}
