namespace FT
{
    // The site's base page: the eDIS response page derives from it and uses no member of its own.
    public class BasePageUI : System.Web.UI.Page
    {
    }
}
