/*
 * Builds an https ad URL from the host and path held in application resources plus a
 * caller-supplied query string, and ToString returns the full URL.
 */
namespace QuavaVex.Util
{
    using System;
    using QuavaVex.ExtensionMethods;
    using Properties;


    internal class AdUrlBuilder
    {
        #region Protected Fields

        protected static readonly string _host;
        protected static readonly string _scheme;
        
        #endregion
        
        #region Protected Properties

        protected UriBuilder _uriBuilder;

        #endregion

        #region Static constructor

        /// <summary>
        /// Runs once per app domain, so every instance shares one host and scheme.
        /// </summary>
        static AdUrlBuilder()
        {
            _host = Resources.Ad_Host;
            _scheme = "https";
        }

        #endregion

        #region C'tor

        public AdUrlBuilder(string queryString)
        {
            _uriBuilder = new UriBuilder
            {
                Scheme = _scheme,
                Host = _host,
                Query = queryString
            };

            _uriBuilder.Path = Resources.Ad_Path_Jac;


        }


        #endregion

        #region Overrides

        public override string ToString()
        {
            // Returns an empty string when no builder exists.
            return _uriBuilder?.ToString() ?? "";
        }

        #endregion
    }
}
