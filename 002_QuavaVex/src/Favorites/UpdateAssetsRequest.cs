using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;

namespace QuavaVex.Favorites
{
  [DataContract]
  public class UpdateAssetsRequest : FavoriteRequestBase
  {
    // ReSharper disable InconsistentNaming
    private const string PayloadKey = "payload";
    // ReSharper restore InconsistentNaming

    /// <summary>
    /// Constructs an update assets request.
    /// </summary>
    /// <param name="assetsToUpdate">A flat list of assets to update.</param>
    /// <param name="newParentId">This should be reserved for when you need to take a set of
    /// assets that all have the same parentId and move them to a different folder in a single
    /// request.</param>
    /// <param name="newPreviousId">Null if moving to front of the new parent. Otherwise the 
    /// id of the asset to move them behind (sequenceNumber of that asset).</param>
    public UpdateAssetsRequest(IEnumerable<FavoriteAsset> assetsToUpdate, int? newParentId, int? newPreviousId)
    {
      Assets = assetsToUpdate;
      NewParentId = newParentId;
      NewPreviousId = newPreviousId;
      if(Assets != null && Assets.Count() > 0) SetParamValue(PayloadKey, this.ToJson());
    }

    public override string Action
    {
      get { return "UpdateNGetAssets.do"; }
    }

    [DataMember(Name = "assets")]
    public IEnumerable<FavoriteAsset> Assets { get; private set; }

    [DataMember(Name = "newParentId", EmitDefaultValue = false)]
    public int? NewParentId { get; private set; }

    [DataMember(Name = "newPreviousId", EmitDefaultValue = false)]
    public int? NewPreviousId { get; private set; }
  }
}
