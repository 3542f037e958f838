/*
 * Describes one desktop background for JavaScriptSerializer, which writes Name, Creator,
 * OriginalURL and Checksum but skips Url and CachePath, the Name joined under the handler's
 * default backgrounds folder.
 */
using QuavaVex.Util;
using System.IO;
using System.Web.Script.Serialization;

namespace QuavaVex.Models.DesktopBackground
{
	public class DesktopBackground
	{
		public string Name { get; set; } = string.Empty;


		public string Creator { get; set; } = string.Empty;


		public string OriginalURL { get; set; } = string.Empty;


		[ScriptIgnore]
		public string Url { get; set; }


		public string Checksum { get; set; }


		[ScriptIgnore]
		public string CachePath => Path.Combine(DesktopBackgroundHandler.Instance.DefaultBackgroundsFolder, Name);
	}
}
