/*
 * Base for favorites API responses. Each subclass lists the HTTP statuses it accepts, and Success
 * is true only when ResponseStatusCode is set and appears in that list; null gives false.
 */
using System.Linq;
using System.Net;

namespace QuavaVex.Models.Favorites.V2
{
	public abstract class FavoriteResponseBase
	{
		public abstract System.Collections.Generic.IEnumerable<HttpStatusCode> SuccessStatuses { get; }

		public string Message { get; set; }
		public string ErrorId { get; set; }
		public string Error { get; set; }
		public bool Success
		{
			get
			{
				if (ResponseStatusCode.HasValue)
				{
					return this.SuccessStatuses.Contains(ResponseStatusCode.Value);
				}

				return false;
			}
		}
		public string Etag { get; set; }
		public string EncryptionKey { get; set; }

		public HttpStatusCode? ResponseStatusCode { get; set; }
	}
}
