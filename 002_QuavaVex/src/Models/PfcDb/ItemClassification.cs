namespace QuavaVex.Models.PfcDb
{
    public enum ItemClassification
    {
        FOLDER = 1,
        COMPOUND_DOCUMENT = 2,
        TAB_SET = 3,
        ITEM = 4,
        MAIL_ITEM = 5,
        DOCUMENT = 6,
        ARCHIVE = 7
    }

    public enum ContentKinds
    {
        MIP_DATA_TEXT = 0,
        MIP_DATA_INDENT = 1
    }
}
