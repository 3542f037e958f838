using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using NLog;
using System.Web.Script.Serialization;
using System.Windows;

namespace QuavaVex.Util
{
    public class FlickrHandler
    {
    
    }
}
