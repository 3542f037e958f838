using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using System.Runtime.Serialization;

namespace QuavaVex.Favorites
{
  [DataContract]
  public class MoveAssetsRequest : FavoriteRequestBase
  {
    // ReSharper disable InconsistentNaming
    private const string PayloadKey = "payload";
    // ReSharper restore InconsistentNaming

    /// <summary>
    /// Constructrs a MoveAssetsRequest
    /// </summary>
    /// <param name="newParentId">The new parent</param>
    /// <param name="newPreviousId">Null will move to the front.</param>
    /// <param name="assetIds">The assets to move.</param>
    public MoveAssetsRequest(int? newParentId, int? newPreviousId, IEnumerable<int> assetIds)
    {
      Assets = assetIds;
      NewParentId = newParentId;
      NewPreviousId = newPreviousId;
      if (Assets != null && Assets.Any()) SetParamValue(PayloadKey, this.ToJson());
    }

    public override string Action
    {
      get { return "MoveAssets.do"; }
    }

    [DataMember(Name = "assetIds")]
    public IEnumerable<int> Assets { get; private set; }

    [DataMember(Name = "newParentId", EmitDefaultValue = false)]
    public int? NewParentId { get; private set; }

    [DataMember(Name = "newPreviousId", EmitDefaultValue = false)]
    public int? NewPreviousId { get; private set; }
  }
}
