/*
 * Holds one payload part whose content comes from one of four mutually exclusive sources: an
 * object, a plain string, a reference or an export value. Each source setter given a non-null
 * value clears the other three, so the last non-null assignment wins. String, reference and export
 * setters also reset the metadata fields, so set contentType or encoding after choosing the
 * source.
 */
using System.Collections.Generic;

namespace QuavaVex.Jws
{
    public class JwsPayloadPartElement
    {
        public string partName { get; set; }
        public string filename { get; set; }

        public string contentType { get; set; }
        public string encoding { get; set; }

        /// <summary>
        /// Protected, so a subclass writing this field directly skips the clearing of the other
        /// sources.
        /// </summary>
        protected object _payload = null;
        public object payload
        {
            get { return _payload; }
            set
            {
                _payload = value;
                // Assigning null clears only this source and leaves the others intact; existing
                // metadata is kept either way.
                if (_payload != null)
                {
                    _payloadString = null;
                    _payloadReference = null;
                    _payloadFomExport = null;
                }
            }
        }

        private string _payloadString = null;
        public string payloadString
        {
            get { return _payloadString; }
            set
            {
                _payloadString = value;
                if (_payloadString != null)
                {
                    _payload = null;
                    _payloadReference = null;
                    _payloadFomExport = null;
                    // A string payload always overwrites any earlier contentType with UTF-8 plain
                    // text and drops encoding, but keeps filename.
                    this.contentType = "text/plain; charset=\"utf-8\"";
                    this.encoding = null;
                }
            }
        }

        //optiononal__If this properties are sent in request then href attribute must be also included, for now not used in the request to the mail service
        private string _payloadReference = null;
        public string payloadReference
        {
            get { return _payloadReference; }
            set
            {
                _payloadReference = value;
                if (_payloadReference != null)
                {
                    _payload = null;
                    _payloadString = null;
                    _payloadFomExport = null;
                    // A reference carries no inline content, so filename, contentType and encoding
                    // are all cleared.
                    this.filename = null;
                    this.contentType = null;
                    this.encoding = null;
                }
            }
        }

        private string _payloadFomExport = null;
        public string payloadFomExport
        {
            get { return _payloadFomExport; }
            set
            {
                _payloadFomExport = value;
                if (_payloadFomExport != null)
                {
                    _payload = null;
                    _payloadString = null;
                    _payloadReference = null;
                    // Same clearing as the reference setter, so earlier metadata is lost.
                    this.filename = null;
                    this.contentType = null;
                    this.encoding = null;
                }
            }
        }
        //optiononal

        public JwsFiltersElement filters { get; set; }
        public List<JwsBatchRequestElement> requests { get; set; }
    }
}
