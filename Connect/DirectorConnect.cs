/*
 * Declares an empty internal class alongside an FTD2XX_NET namespace import.
 */
namespace Connect
{
    using FTD2XX_NET;

    internal class DirectorConnect
    {

    }
}
