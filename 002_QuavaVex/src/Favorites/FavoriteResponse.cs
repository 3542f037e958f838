using System.Linq;
using System.Security;
using QuavaVex.Models;
using System.Windows;
using Newtonsoft.Json;
using QuavaVex.Util;


namespace QuavaVex.Favorites
{
  public class FavoriteResponse
  {
    public int Status { get; set; }
    public FavoriteResponseData Data { get; set; }

    /// <summary>
    /// Does the API call think it was successful.
    /// For delete api calls can fail silently only
    /// providing the status code to tell.
    /// </summary>
    public bool Success
    {
      get
      {
        return (Data != null && Data.AssetErrors == null) ||
               (Data != null && Data.AssetErrors != null && Data.AssetErrors.All(ae => ae.Status.Success));
      }
    }
  }
}
