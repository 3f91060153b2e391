namespace FT.GenericBL
{
    // A depository's eDIS answer as the page stores it and hands it on.
    public class EDISReqResp
    {
        public string Depository { get; set; }
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string Remark { get; set; }
        public string RefNum { get; set; }
        public string BrokerOrdrNo { get; set; }
        public string TransRefNum { get; set; }
        public string dpId { get; set; }
        public string clientId { get; set; }
        public string isin { get; set; }
        public string BlkQty { get; set; }
        public string OriginalQty { get; set; }
        public string Channel { get; set; }
        public string ScripDetails { get; set; }
        public string ReqId { get; set; }
        public string UserId { get; set; }
        public string GroupId { get; set; }
    }

    // The request side's API answer, kept in Cache["EDISAPIResp"] by eDIS reference until the depository answers.
    public class EDISAPIResposne
    {
    }
}
