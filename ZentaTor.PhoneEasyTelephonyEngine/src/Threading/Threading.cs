

/*
 * Declares Work, a delegate for a unit of work that takes no arguments and returns nothing.
 */
namespace ZentaTor.PhoneEasyTelephonyEngine.Threading
{
    public delegate void Work();
}
