/*
 * Attaches one metric parameter string to any target, read through Value. BusinessMetricType uses
 * it, sometimes with an empty string.
 */
using System;

namespace QuavaVex.Attributes
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    public sealed class MetricParamValueAttribute : Attribute
    {
        public MetricParamValueAttribute(string value)
        {

            this.Value = value;

        }
        public string Value { get; private set; }
    }
    
}
