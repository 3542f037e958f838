using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace QuavaVex.Favorites
{
  [DataContract]
  public class AddAssetsRequest : FavoriteRequestBase
  {
    // ReSharper disable InconsistentNaming
    private const string ClientTreeKey = "clientTree";
    // ReSharper restore InconsistentNaming

    /// <summary>
    /// Construct a new AddAssetsRequest.
    /// </summary>
    /// <param name="parentId">The folderId to save it in. Root Menu is 0.</param>
    /// <param name="previonsId">Null to save the asset at the front. to insert
    /// in the middle use the sequence number of the asset we are saving it after</param>
    /// <param name="assets">The assets to add. EXPECTED to be a flat list.</param>
    public AddAssetsRequest(int parentId, int? previonsId, IEnumerable<FavoriteAsset> assets)
    {
      Assets = assets;
      ParentId = parentId;
      PreviousId = previonsId;
    }

    /// <summary>
    /// The URL.
    /// </summary>
    public override string Action
    {
      get { return "AddNGetAssets.do"; }
    }

    /// <summary>
    /// The assets to add.
    /// </summary>
    [DataMember(Name="assets")]
    public IEnumerable<FavoriteAsset> Assets { get; set; }
    
    /// <summary>
    /// Where to put the data.
    /// </summary>
    [DataMember(Name = "parentId")]
    public int ParentId { get; private set; }

    /// <summary>
    /// Top level is 1-based. Sub folder is 0-based.
    /// </summary>
    [DataMember(Name = "previousId", EmitDefaultValue = false)]
    public int? PreviousId { get; private set; }

    /// <summary>
    /// Since we can't use the standard UrlParams (would end up with a technically malformed request body because we'd be sending =clientTree={})
    /// Only add it to PostData if assets are present.
    /// </summary>
    public override string PostData
    {
      get
      {
        return Assets == null || !Assets.Any() ? base.PostData : 
          string.Format("{0}={1}", ClientTreeKey,
                              WebUtility.UrlEncode(this.ToJson()));
      }
    }
  }
}
