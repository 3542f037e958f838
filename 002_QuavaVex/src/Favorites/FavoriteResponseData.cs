using System;
using System.Collections.Generic;
using QuavaVex.Models;
using Newtonsoft.Json;
using System.Data.Linq.Mapping;
using System.Data.Linq;

namespace QuavaVex.Favorites
{
  public class FavoriteResponseData
  {
    // ReSharper disable InconsistentNaming
      public object Version { get; set; } // this comes back as empty or absent at times, we don't care for it
      public IEnumerable<AssetError> AssetErrors { get; set; }
      // ReSharper restore InconsistentNaming
  }
}
