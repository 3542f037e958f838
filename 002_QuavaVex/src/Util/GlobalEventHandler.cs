/*
 * Holds one process-wide Prism event aggregator, built lazily through a private constructor so
 * that every caller of Instance shares a single publish/subscribe hub.
 */
using System;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Util
{
    public class GlobalEventHandler : EventAggregator
    {
        static GlobalEventHandler instance;

        static GlobalEventHandler()
        {

        }

        GlobalEventHandler()
        {

        }

        public static IEventAggregator Instance
        {
            get
            {
                if (instance == null)
                {
                    // Construction is handed to StartOnUiThread, and the getter returns whatever
                    // the field holds once that call returns.
                    ExtensionMethods.ExtensionMethods.StartOnUiThread((Action)delegate
                    {
                        instance = new GlobalEventHandler();
                    }, true);
                }
                return instance;
            }
        }
    }
}
