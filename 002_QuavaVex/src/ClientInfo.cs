/*
 * Declares one public constant string, Scope, for other code to read.
 */
using System.Windows;

using QuavaVex.Util;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace QuavaVex
{
    public class ClientInfo
    {
        public const string Scope = "DWEB";
    }
}
