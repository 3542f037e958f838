/*
 * Data contracts for a popup reply's JSON, mapping the "window" object to LanravexPopupConfig and
 * the "tab" and "userdata" objects to their own types.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuavaVex.Models.LanravexPopups
{
	/// <summary>
	/// Top-level reply: a numeric status and a message alongside the nested objects.
	/// </summary>
	[DataContract]
	class LanravexPopupResponse
	{
		[DataMember(Name = "status")]
		public int Status { get; set; }

		[DataMember(Name = "message")]
		public string Message { get; set; }

		[DataMember(Name = "window")]
		public LanravexPopupConfig Config { get; set; }

		[DataMember(Name = "tab")]
		public ETabConfig ETab { get; set; }

		[DataMember(Name = "userdata")]
		public UserInformation UserData { get; set; }
	}

    [DataContract]
    public class LanravexPopupConfig
    {
		[DataMember(Name = "modal")]
		public bool Modal { get; set; }

		[DataMember(Name = "x")]
		public string HorizontalAlignment { get; set; }

		[DataMember(Name = "y")]
		public string VerticalAlignment { get; set; }

		[DataMember(Name = "width")]
		public int Width { get; set; }

		[DataMember(Name = "height")]
		public int Height { get; set; }

		/// <summary>
		/// IsRequired makes data-contract deserialization fail when the JSON has no url member.
		/// </summary>
		[DataMember(Name = "url", IsRequired = true)]
		public string Url { get; set; }

		[DataMember(Name = "headers")]
		public Dictionary<string, string> Headers { get; set; }

		[DataMember(Name = "deferBrowserPopup")]
		public bool DeferBrowserPopup { get; set; }
	}
}
