namespace QuavaVex.Jas.Parameters
{
    public interface IRichBodyMessage
    {
        /// <summary>
        /// An HTML version of the message to send to clients that support it.
        /// </summary>
        string RichBody { get; set; }
    }
}
