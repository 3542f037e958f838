namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Writing as an interface in case the need arises, but for now uses base class / extension methods.
    /// </summary>
    /// <remarks>
    /// The fact that these are an interface with an extension method makes it easy to cast via keyword 'as'.
    /// </remarks>
    public interface IJasResponse
    {
        bool IsSuccess { get; }

        string ErrCode { get; }

        string Error { get; }
    }
}
