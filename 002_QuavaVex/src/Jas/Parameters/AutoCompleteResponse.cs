using System.Collections.Generic;

namespace QuavaVex.Jas.Parameters
{
   /// <summary>
    /// The AutoCompleteResponse action response
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class AutoCompleteResponse
    {
        /// <summary>
        /// Gets or sets the isSuccess flag value
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="isSuccess")]
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Gets or sets the list hash for this response
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the top contact feature is enabled.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "tcenabled")]
        public bool TopContactEnabled { get; set; }

        /// <summary>
        /// Gets or sets the list fields JSON object containing the matched contacts.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "listFields")]
        public IDictionary<string, string> ListFields { get; set; }

        /// <summary>
        /// Gets or sets any matched categories.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "categories")]
        public List<object> Categories { get; set; }

        /// <summary>
        /// Gets or sets the list string of all matched contacts.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "listString")]
        public string ListString { get; set; }
    }
}
