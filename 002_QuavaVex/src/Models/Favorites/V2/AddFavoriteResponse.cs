/*
 * Add response carrying the new Id; only 201 Created counts as success.
 */
using System.Net;

namespace QuavaVex.Models.Favorites.V2
{
	public class AddFavoriteResponse : FavoriteResponseBase
	{
		public string Id { get; set; }

		public override System.Collections.Generic.IEnumerable<HttpStatusCode> SuccessStatuses
		{
			get
			{
				yield return HttpStatusCode.Created;
			}
		}
	}
}
