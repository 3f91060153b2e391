namespace FT.GenericBL
{
    public static class GenericConfigManager
    {
        // Name of the WebAdmin connection string in Web.config.
        public const string WEBADMIN_CONN_STRING = "WebAdmin";
    }
}
