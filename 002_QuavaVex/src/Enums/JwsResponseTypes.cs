namespace QuavaVex.Enums {
    /// <summary>
    /// In the real world, this would also be validated (or mimicked) in the JWS.
    /// </summary>
    public enum JwsResponseTypes {
        json,
        multipart
    }
}
