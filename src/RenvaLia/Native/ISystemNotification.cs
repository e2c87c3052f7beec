using IxbeRex.Util;

namespace RenvaLia.Native
{
    /// <summary>
    /// The system's notification area: a message to the user and the status text.
    /// </summary>
    public interface ISystemNotification
    {
        void ShowNotification(string message);

        void SetText(Optional<string> text);
    }
}
