/*
 * Shapes for the GetAssets reply: a status, plus data holding an asset tree, a bookmark total and
 * a preference string.
 */
using System.Collections.Generic;
using QuavaVex.Models;

namespace QuavaVex.Favorites
{
  public class FavoriteAssetDetails
  {
    public IList<FavoriteAsset> Assets { get; set; }
    public int ParentId { get; set; }
  }

  public class FavoriteData
  {
    public FavoriteAssetDetails AssetTree { get; set; }
    public int TotalBookmarks { get; set; }
    public string Preference { get; set; }
  }

  /// <summary>
  /// HasData is true only when Data, its AssetTree and that tree's Assets list are all non-null; an
  /// empty Assets list still counts.
  /// </summary>
  public class GetAssetsResponse
  {
    public int Status { get; set; }
    public FavoriteData Data { get; set; }
    // ReSharper disable CompareNonConstrainedGenericWithNull
    public bool HasData { get { return Data != null && Data.AssetTree != null && Data.AssetTree.Assets != null; } }
    // ReSharper restore CompareNonConstrainedGenericWithNull
  }
}
