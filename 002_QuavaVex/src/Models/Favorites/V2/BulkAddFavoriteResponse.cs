/*
 * Bulk add response returning items in Data; only 200 OK counts as success.
 */
using System.Net;

namespace QuavaVex.Models.Favorites.V2
{
	internal class BulkAddFavoriteResponse : FavoriteResponseBase
	{
		public System.Collections.Generic.IEnumerable<IFavoriteItem> Data { get; set; }

		public override System.Collections.Generic.IEnumerable<HttpStatusCode> SuccessStatuses
		{
			get
			{
				yield return HttpStatusCode.OK;
			}
		}
	}
}
