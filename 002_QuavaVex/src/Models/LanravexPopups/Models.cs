/*
 * Defines the JSON contracts for the ETab part of a popup reply, namely teaser text and colours,
 * content URL and headers, plus subscription data for the user. It also defines the event argument
 * types that LanravexPopupsImpl raises after parsing. The DataMember names give the lowercase keys
 * read from the server reply.
 */
using QuavaVex.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace QuavaVex.Models.LanravexPopups
{
    [DataContract]
    public class ETabConfig
    {
        [DataMember(Name = "teaser")]
        public ETabTeaser Teaser { get; set; }

        [DataMember(Name = "content")]
        public ETabContent Content { get; set; }

        /// <summary>
        /// Read as a plain JSON object because the parser uses the simple dictionary format.
        /// </summary>
        [DataMember(Name = "headers")]
        public Dictionary<string, string> Headers { get; set; }
    }

    [DataContract]
    public class ETabTeaser
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "textcolor")]
        public string TextColor { get; set; }

        [DataMember(Name = "backgroundcolor")]
        public string BackgroundColor { get; set; }

        [DataMember(Name = "textcolor-selected")]
        public string TextColorSelected { get; set; }

        [DataMember(Name = "backgroundcolor-selected")]
        public string BackgroundColorSelected { get; set; }
    }

    [DataContract]
    public class ETabContent
    {
        /// <summary>
        /// May contain "{screenname}", which is replaced with the active screen name before
        /// ETabRequested is raised.
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }

    [DataContract]
    public class UserInformation
    {
        /// <summary>
        /// Both fields are nullable, so a key missing from the reply leaves null rather than a
        /// default subscription value.
        /// </summary>
        [DataMember(Name = "paiddesktop")]
        public PaidDesktopSubscription? PaidDesktopSub { get; set; }

        [DataMember(Name = "adfree")]
        public AdFreeSubscription? AdFreeSub { get; set; }
    }


    public class LanravexPopupRequestedEventArgs : EventArgs
    {
        public LanravexPopupRequestedEventArgs(LanravexPopupConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// When raised for pre-welcome, DeferBrowserPopup on this config has already been set to
        /// true; other popup types get false.
        /// </summary>
        public LanravexPopupConfig Config { get; set; }
    }
    public class ETabRequestedEventArgs : EventArgs
    {
        public ETabRequestedEventArgs(ETabConfig config)
        {
            Config = config;
        }

        public ETabConfig Config { get; set; }
    }

    public class UserDataReceivedEventArgs : EventArgs
    {
        public UserDataReceivedEventArgs(UserInformation userData)
        {
            UserData = userData;

        }

        public UserInformation UserData { get; set; }
    }

}
