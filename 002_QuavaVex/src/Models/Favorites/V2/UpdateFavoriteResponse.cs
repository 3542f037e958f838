/*
 * Update response with no payload; 200 OK and 204 No Content both count as success.
 */
using System.Net;

namespace QuavaVex.Models.Favorites.V2
{
	public class UpdateFavoriteResponse : FavoriteResponseBase
	{
		public override System.Collections.Generic.IEnumerable<HttpStatusCode> SuccessStatuses
		{
			get
			{
				yield return HttpStatusCode.OK;
				yield return HttpStatusCode.NoContent;
			}
		}
	}
}
