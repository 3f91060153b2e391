public partial class EDISGatewayResponse
{
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.HiddenField hdfldresponse;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl edisdata;
    protected global::System.Web.UI.WebControls.GridView grdResp;
}
