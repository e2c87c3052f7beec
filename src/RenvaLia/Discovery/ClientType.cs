/*
 * Client kinds; SYNC is 0 and WEB follows as 1.
 */
namespace RenvaLia.Discovery
{
    public enum ClientType
    {
        SYNC = 0,
        WEB
    }
}
