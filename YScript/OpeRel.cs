/*
 * The three relations IScript.Compare accepts: Eq, Lt and Le.
 */
namespace YScript
{
    public enum OpeRel
    {
        Eq, Lt, Le
    }
}
