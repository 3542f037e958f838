/*
 * The GetSettings request, with a fixed action and scope and an optional collection id, and the
 * response that holds the returned settings.
 */
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters
{
	[DataContract]
	public class GetSettingsRequest
	{
		[DataMember(Name = "action", IsRequired = true)]
		public string Action
		{
			get { return "GetSettings"; }
		}

        /// <summary>
        /// Left out of the output while it is null.
        /// </summary>
        [DataMember(Name = "collectionId", EmitDefaultValue = false)]
        public string CollectionId { get; set; }
		
		/// <summary>
		/// Although the property is protected, its DataMember attribute still makes the data
		/// contract serializer include it, so every request sends this fixed scope.
		/// </summary>
		[DataMember(Name = "scope", IsRequired = true)]
		protected string Scope
		{
            get { return "DWEB"; }
		}
	}

	internal class GetSettingsResponse : IJasResponse
	{
        public bool IsSuccess { get; set; }
        public string ErrCode { get; set; }
        public string Error { get; set; }

		public SettingsData Settings { get; set; }
    }
}
