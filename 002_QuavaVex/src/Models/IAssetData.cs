/*
 * Asset metadata; only Title has a setter, and keywords come as a list.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
    public interface IAssetData
    {
        bool Featured { get; }
        string Category { get; }
        string Title { get; set; }
        string Description { get; }
        List<string>KeywordsList { get; }
    }
}
