/*
 * Payload format; unset is -1, so embedded is 0 and multipart is 1.
 */
namespace QuavaVex.Enums {
    public enum JwsPayloadTypes {
        unset = -1,
        embedded,
        multipart
    }
}
