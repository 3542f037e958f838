/*
 * Delete response with no payload; only 204 No Content counts as success.
 */
using System.Net;

namespace QuavaVex.Models.Favorites.V2
{
	internal class DeleteFavoriteResponse : FavoriteResponseBase
	{
		public override System.Collections.Generic.IEnumerable<HttpStatusCode> SuccessStatuses
		{
			get
			{
				yield return HttpStatusCode.NoContent;
			}
		}
	}
}
