/*
 * Base for favorites service requests. Each subclass names an Action, and values stored through
 * SetParamValue become encoded key=value pairs that WebRequestor combines with the Action to build
 * Url. Subclasses may override PostData, ErrorMessage and ExpectData; by default the body is
 * empty, the message is empty and data is expected. Url is rebuilt on every read, so parameters
 * set later are still picked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.Models;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using QuavaVex.Util;
using QuavaVex.Enums;
using System.Runtime.Serialization;

namespace QuavaVex.Favorites
{
  [DataContract]
  public abstract class FavoriteRequestBase
  {
    #region Properties

    public abstract string Action { get; }
    public virtual string ErrorMessage
    { get { return string.Empty; } }
    public virtual bool ExpectData { get { return true; } }

    public string Url 
    {
      get { return WebRequestor.Instance.GetFavoritesRequestUrl(Action, UrlParams); }
    }

    private Dictionary<string, object> requestParams = new Dictionary<string,object>();
    private Dictionary<string, object> RequestParams 
    { 
      get { return requestParams; }
    }

    private string[] UrlParams
    {
      get
      {
        var strs = new List<string>();
        foreach(var key in RequestParams.Keys)
        {
          var val = RequestParams[key];
          // Null values are skipped, so setting a key to null leaves it out of the URL while it
          // stays in the dictionary.
          if(val != null) strs.Add(string.Format("{0}={1}",TextFilter.Instance.EncodeUriComponent(key),TextFilter.Instance.EncodeUriComponent(val.ToString())));
        }
        return strs.ToArray();
      }
    }

    public virtual string PostData
    {
      get { return string.Empty; }
    }

    protected T GetParamValue<T>(string key)
    {
      if(RequestParams.ContainsKey(key))
      {
        // The cast throws if the stored value is not a T; GetAssetsRequest stores int? values and
        // reads them back as int?.
        return (T)RequestParams[key];
      }
      else
      {
        return default(T);
      }
    }

    protected void SetParamValue<T>(string key, T value)
    {
      RequestParams[key] = value;
    }
    #endregion

    #region Constructor
    protected FavoriteRequestBase()
    {
    }
    #endregion
  }
}
