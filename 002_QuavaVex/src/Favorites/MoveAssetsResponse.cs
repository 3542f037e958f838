/*
 * Shapes for the reply to an asset move: a status, plus data listing per-asset errors, each with
 * its own status record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.Models;

namespace QuavaVex.Favorites
{
  public class StatusData
  {
    public int Code { get; set; }
    public string Comment { get; set; }
    public bool Success { get; set; }
  }

  public class AssetError
  {
    public int Id { get; set; }
    public StatusData Status { get; set; }
  }

  public class MoveResponseData
  {
    // ReSharper disable InconsistentNaming
    public object Version { get; set; }
    public IEnumerable<AssetError> AssetErrors { get; set; }
    // ReSharper restore InconsistentNaming
  }

  public class MoveAssetsResponse
  {
    public int Status { get; set; }
    public MoveResponseData Data { get; set; }

    public bool Success
    {
      get
      {
        // The result is false when Data is null. It is true when there is no AssetErrors list, and
        // otherwise only if every entry reports Success, so an empty list counts as success.
        return (Data != null && Data.AssetErrors == null) ||
               (Data != null && Data.AssetErrors != null && Data.AssetErrors.All(ae => ae.Status.Success));
      }
    }
  }
}
