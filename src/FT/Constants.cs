/*
 * Holds the two depository names, CDSL and NSDL, as string constants.
 */
namespace FT.Constant
{
    public static class Constants
    {
        public const string C_S_CDSL = "CDSL";
        public const string C_S_NSDL = "NSDL";
    }
}
