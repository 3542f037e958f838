/*
 * Keeps an optional Message and a Stopwatch behind IDisposable; Dispose just drops the stopwatch,
 * name and message references.
 */
using System;
using System.Diagnostics;

namespace QuavaVex.Util
{
    internal class Profiler : IDisposable
    {
        string _name;
        Stopwatch _sw;
        private string _message;
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public Profiler()
        {
        }

        public Profiler(string methodName)
        {
        }

        public Profiler( string methodName, string message )
        {
        }

        private void StartStopWatch()
        {
            _sw = new Stopwatch();
            _sw.Start();
        }

        /// <summary>
        /// Nothing native is held, so clearing the references is all the cleanup there is.
        /// </summary>
        public void Dispose()
        {
            _sw = null;
            _name = null;
            _message = null;
        }
    }
}
