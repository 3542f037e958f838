using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    /// <summary>
    /// This enum provides the different options for Jas Launch parameter in Compose .
    /// </summary>
    public enum ComposeMailOption 
    {
        New = 0,

        [JasType("reply")]
        Reply,

        [JasType("forward")]
        Forward,

        [JasType("reply-all")]
        ReplyAll,

        [JasType("draft")]
        Draft,

        Mailto,

        Invalid,
    }
}
