/*
 * Warning callback receiving userData, the message and a toContinue flag, the last two matching
 * the arguments of IScript.Warning.
 */
namespace YScript
{
    public delegate void WarnFunction(object userData, string message, bool toContinue);
}
