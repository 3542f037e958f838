using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    /// <summary>
    /// Mapping of Mail tabs to values used in ETABS. The name of the enum value will map to the tabname in etabs
    /// </summary>
    public enum MailTabType
    {
        [BusinessMetricParamValues("Manage Mail{0}: Inbox Tab", "msgLst_inbx", "inboxTab")]
        Inbox = 0,

        [BusinessMetricParamValues("Manage Mail{0}: New Tab", "msgLst_newMail", "newTab")]
        New = 1,

        [BusinessMetricParamValues("Manage Mail{0}: Old Tab", "msgLst_oldMail", "oldTab")]
        Old = 2,

        [BusinessMetricParamValues("Manage Mail{0}: Sent Tab", "msgList_sent", "sentTab")]
        Sent = 3,

        [BusinessMetricParamValues("Manage Mail{0}: More Tab", "msgList_more", "moreTab")]
        More = 4,

        [BusinessMetricParamValues("Manage Mail{0}: Search Tab", "msgList_search")]
        Search = 5,

        Etab = 6,
    }
}
