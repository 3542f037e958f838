/*
 * Reads a feature-flag string from the LANRAVEX_FEATURE_FLAG environment variable into a lazily
 * created shared instance and answers case-insensitive membership checks on it. Null input is
 * stored as an empty string, so no flag is ever found in that case.
 */
using System;
using System.Linq;

namespace QuavaVex.Util
{
    public class FeatureFlags
    {
        private static FeatureFlags _instance;

        public string Flags {
            get
            {
                return _flags;
            }
            set
            {
                // Null is stored as "" and any other value is lowercased, so HasFeatureFlag can
                // compare lowercase text.
                if (value != null)
                {
                    _flags = value.ToLower();
                }
                else
                {
                    _flags = "";
                }
            }
        }

        private string _flags = "";

        public FeatureFlags()
        {

            Flags = Environment.GetEnvironmentVariable("LANRAVEX_FEATURE_FLAG");

            if (Flags == null)
            {
                Flags = "";
            }

            Flags = Flags.ToLower();
        }

        /// <summary>
        /// The instance is created on first access, so the environment variable is read only once.
        /// </summary>
        public static FeatureFlags Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FeatureFlags();
                }
                return _instance;
            }
        }

        public bool HasFeatureFlag(string feature)
        {
            if (string.IsNullOrEmpty(feature))
            {
                return false;
            }
            // This is a substring test, not a token match. For example, with Flags "-qa-,beta",
            // both "-QA-" and "bet" return true.
            return Flags.Contains(feature.ToLower());
        }
    }
}
