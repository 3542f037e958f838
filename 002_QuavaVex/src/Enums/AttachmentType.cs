namespace QuavaVex.Enums
{
    /// <summary>
    /// Enum representing Attachment Type This indicates that attachment type 
    /// </summary>
    public enum AttachmentType
    {
        /// <summary>
        /// No Atatchments in the message
        /// </summary>
        None = 0,
        /// <summary>
        /// Message has only embedded inline images
        /// </summary>
        EmbeddedImages = 1,
        /// <summary>
        /// Message has only files, no embedded inline images
        /// </summary>
        Files = 2,
        /// <summary>
        /// Message has both embedded inline images and files
        /// </summary>
        EmbeddedImagesAndFiles = 3,

    }
}
