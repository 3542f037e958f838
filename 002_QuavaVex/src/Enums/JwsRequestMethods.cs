namespace QuavaVex.Enums {
    /// Must match the strings used as keys in HttpRequestMessage.setDefaultHeaders 
    /// since we jam this value in as a string to the request method parameter name.
    public enum JwsRequestMethods {
        GET,
        PUT,
        POST,
        DELETE
    }
}
