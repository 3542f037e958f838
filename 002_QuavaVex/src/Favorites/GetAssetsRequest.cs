/*
 * Request for the GetAssets action. Its optional start, count, sort and recursion settings live as
 * URL parameters in the base class rather than as serialized data members.
 */
using System;
using QuavaVex.Favorites.Enums;
using System.Runtime.Serialization;

namespace QuavaVex.Favorites
{
  [DataContract]
  public class GetAssetsRequest : FavoriteRequestBase
  {
    public override string Action
    {
      get { return "GetAssets.do"; }
    }

    // ReSharper disable InconsistentNaming
    private const string StartKey = "start";
    private const string CountKey = "count";
    private const string SortKey = "sort";
    private const string RecurseLevelsKey = "recurseLevels";
    // ReSharper enable InconsistentNaming

    public int? Start
    {
      // An unset key returns null, because the default of int? is null.
      get { return GetParamValue<int?>(StartKey); }
      set { SetParamValue(StartKey,value); }
    }

    public int? Count
    {
      get { return GetParamValue<int?>(CountKey); }
      set { SetParamValue(CountKey,value); }
    }

    public GetAssetsSort? Sort
    {
      get
      {
        var sortVal = GetParamValue<int?>(SortKey);
        return sortVal == null? (GetAssetsSort?)null:(GetAssetsSort)sortVal;
      }
      // The enum is stored as its int value, so the URL carries a number that the getter casts
      // back; setting null drops the parameter from the URL.
      set { SetParamValue(SortKey, value == null?(int?)null:(int)value);}
    }

    public int? RecurseLevels
    {
      get { return GetParamValue<int?>(RecurseLevelsKey); }
      set { SetParamValue(RecurseLevelsKey, value); }
    }
  }
}
