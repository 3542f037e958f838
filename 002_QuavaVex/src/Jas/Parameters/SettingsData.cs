using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Settings Data for a JasRequestBase
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class SettingsData
    {
        /// <summary>
        /// Gets or sets ViewNewOld setting in JasRequestBase
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public bool ViewNewOld { get; set; }

        /// <summary>
        /// Gets or sets FromDisplayName setting in JasRequestBase
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string FromDisplayName { get; set; }

        /// <summary>
        /// Gets or sets GuidHash setting in JasRequestBase
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string GuidHash { get; set; }

        /// <summary>
        /// Gets or sets SpellCheckBeforeSend setting in JasRequestBase
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public bool? SpellCheckBeforeSend { get; set; }
    }
}
