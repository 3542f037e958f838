using System;
using System.Collections.Generic;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using System.Runtime.Serialization;
using QuavaVex.Properties;

namespace QuavaVex.Favorites
{
  [DataContract]
  class DeleteAssetsRequest : FavoriteRequestBase
  {
    // ReSharper disable InconsistentNaming
    private const string PayloadKey = "payload";
    // ReSharper restore InconsistentNaming

    /// <summary>
    /// Constructs an delete assets request. Must be non-public since the DataMember attribute requires us to allow unused fields
    /// </summary>
    /// <param name="assetsToDelete">The assets to delete</param>
    public DeleteAssetsRequest(params int[] assetsToDelete)
    {
      Assets = assetsToDelete;

      // state json payload in url
      SetParamValue(PayloadKey, this.ToJson());
    }

    public override string ErrorMessage
    {
      get { return Resources.FavoritesDeleteErrorMessage; }
    }

    public override string Action
    {
      get { return "DeleteAssets.do"; }
    }

    // This is a required field, forcefully disregard any warnings about it.
    [DataMember(Name = "assets")]
    #pragma warning disable 169
    #pragma warning disable 414
    #pragma warning disable 649
    public IEnumerable<int> Assets { get; private set; }
    #pragma warning restore 649
    #pragma warning restore 414
    #pragma warning restore 169

    public override bool ExpectData
    {
      get { return false; }
    }
  }
}
