/*
 * Builds a WebRequestState from a reader, local attachments, a URL and an optional query string.
 */
using QuavaVex.Models;
using System.Collections.Generic;

namespace QuavaVex.Util
{
  public delegate WebRequestState WebRequestSetup(WebRequestDataReader reader, List<LocalAttachment> fileNames, string url, string queryString = "");
}
