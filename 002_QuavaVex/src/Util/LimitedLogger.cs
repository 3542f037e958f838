using QuavaVex.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace QuavaVex.Util
{
    /// <summary>
    /// A class for wrapping an NLog.Logger that can impliment the base Logger implicitly and also offers
    /// the ability to limit some logging calls to only perform once when someone calls LogOnce.
    /// </summary>
    public class LimitedLogger
    {
        #region Statics

        /// <summary>
        /// Object for locking shared memory of reported log messages.
        /// </summary>
        private static object _rlmLocker = new object();

        /// <summary>
        /// A list of messages for uniqueness generation
        /// </summary>
        private static HashSet<string> _reportedLogMessages = new HashSet<string>();

        static LimitedLogger()
        {
            Models.UserAccount.ActiveUserChanged += OnUserStateChange;
        }

        private static void OnUserStateChange(object sender, Models.UserAccount.ActiveUserChangedEventArgs e)
        {
            // First to sign in should prime this to log again for LogOnce
            var state = e.Change;
            if(state == UserAccount.UserChange.signedOut || state == UserAccount.UserChange.signedInHasToken)
            {
                // Reset so that the log once string will be logged again for thie new "signed in" user session
                lock (_rlmLocker)
                {
                    _reportedLogMessages.Clear();
                }
            }
        }

        #endregion Statics

        #region implicit operators

        /// <summary>
        /// gets the base logger
        /// </summary>
        /// <param name="d">the object to cast</param>
        /// <returns>the logger object (as opposed to this helper class)</returns>
        public static implicit operator NLog.Logger(LimitedLogger d) => d.BaseLogger;

        #endregion implicit operators

        /// <summary>
        /// Gets the base nlog logger.
        /// </summary>
        public NLog.Logger BaseLogger { get; private set; }

        /// <summary>
        /// inits the logger by name/category
        /// </summary>
        /// <param name="loggerObjectOrCategory">The logger object or category.</param>
        public LimitedLogger(string loggerObjectOrCategory)
        {
            BaseLogger = NLog.LogManager.GetLogger(loggerObjectOrCategory);
        }

        /// <summary>
        /// Determines whether or not a particular log message is performing its first write action since the app
        /// last did a sign in to the systems.
        /// </summary>
        /// <param name="id">uniqueid for the log entry, probably sometime set to the instanceid or string message like PersNavBruBinder.FinishedSuccessful</param>
        /// <param name="memberName">the internal method in which the logging was done (not the method perform the logger action like OutputData, but the thing that made the OutputData call)</param>
        /// <param name="sourceFilePath">not used, but the file that was compiled, could used to partially disambiguate static methods that have the same name but exist in different classes</param>
        /// <param name="sourceLineNumber">where in that file the log was done, again not used but could help disambiguate</param>
        /// <returns>true if this is the first usage, otherwise false</returns>
        private bool IsFirstUse(string id, string memberName, string sourceFilePath, int sourceLineNumber)
        {
            // Generate the unique key that should be enough to limit some stuff, instanceId could be changed to the message or string format
            var key = (memberName ?? string.Empty) + ":" + (sourceFilePath ?? string.Empty) + ":" + sourceLineNumber + ":" + (id ?? string.Empty);
            bool retVal;
            lock (_rlmLocker)
            {
                retVal = !_reportedLogMessages.Contains(key);
                if (retVal)
                {
                    // If successful lookup, mark it as logged and perform the action, otherwise do nothing
                    try
                    {
                        _reportedLogMessages.Add(key);
                    }
                    catch (Exception) {/* we will just say yes as a result of this */}
                }
            }

            return retVal;
        }

        /// <summary>
        /// Internal function to handle all the switching of the varying logger options based on incoming parameters.
        /// There are some extraneous message only overloads below that leverage this call and then could be
        /// calls into this from ILimitedLogger or others that wish to have this processing embedded.
        /// 
        /// The arg1 through arg5 values are for structured logging string replacement.
        /// </summary>
        /// <param name="id">uniqueness key</param>
        /// <param name="memberName">callermembername - the logger written by this method set in the _logger log calls below</param>
        /// <param name="sourceFilePath">callersourcefilepath</param>
        /// <param name="sourceLineNumber">callerlinenumber</param>
        /// <param name="level">log level to log out if logging the log</param>
        /// <param name="ex">an exception</param>
        /// <param name="messageOrTemplate">the log message or template</param>
        /// <param name="arg1">message arg1</param>
        /// <param name="arg2">message arg2</param>
        /// <param name="arg3">message arg3</param>
        /// <param name="arg4">message arg4</param>
        /// <param name="arg5">message arg5</param>
        /// <returns>true if the logger was written to (ie enabled for the level and uniquely called in the class/line it was sent)</returns>
        private bool InternalLogOnce(string id, string memberName, string sourceFilePath, int sourceLineNumber, LogLevel level, Exception ex, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null)
        {
            var retVal = BaseLogger.IsEnabled(level) && IsFirstUse(id, memberName, sourceFilePath, sourceLineNumber);
            if (retVal)
            {
                try
                {
                    // NLOG 4.5 supports Params now, NLog.2 (and maybe 4.0) requires ,null in the calls, and if doing nulls must call a direct call to the single/double/triple call bridges in the _logger class
                    //	so sticking with this approach for now, would use a reason like logger.Error.Log(exception, "my msg", params args);
                    if (ex != null)
                    {
                        // null messageOrTemplate works though at the bridge file, but it has to be casted exactly right when doing it.
                        if (messageOrTemplate == null)
                        {
                            BaseLogger.Log(level, ex);
                        }
                        else if (arg1 == null && arg2 == null && arg3 == null && arg4 == null && arg5 == null)
                        {
                            BaseLogger.Log(level, ex, messageOrTemplate);
                        }
                        else
                        {
                            BaseLogger.Log(level, ex, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
                        }
                    }
                    else
                    {
                        if (arg1 == null && arg2 == null && arg3 == null && arg4 == null && arg5 == null)
                        {
                            BaseLogger.Log(level, messageOrTemplate);
                        }
                        else
                        {
                            BaseLogger.Log(level, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
                        }
                    }
                }
                catch (Exception) { /* let this one go */}
            }

            return retVal;
        }

        #region parms and []callermember|filepath|linenumber overloads

        /// <summary>
        /// Method for performing LogOnce when someone wishes to reduce a logging call to only occur once per particular instance of some
        /// kind of id for reduced run time logging (see overloads).  This is nearly the main method, and is called by many of its
        /// overloads since it mises the ex and the first parm - so please ONLY call this when you have an Exception to log, other
        /// overloads call this and also could be called directly, but please call this only when you have an ex typed variable somewhere.
        /// </summary>
        /// <param name="id">uniqueness key int or string represented by an object - should be message with formatted values,or a constant, or ints, but not too random</param>
        /// <param name="level">the log level to write out if we are writing the message - if disabled, we will not log it and not update the unique list</param>
        /// <param name="ex">an expcetion</param>
        /// <param name="messageOrTemplate">a string with bracketed {0}..{4} placeholders for message formatting</param>
        /// <param name="arg1">message parm 1 of 5</param>
        /// <param name="arg2">message parm 2 of 5</param>
        /// <param name="arg3">message parm 3 of 5</param>
        /// <param name="arg4">message parm 4 of 5</param>
        /// <param name="arg5">message parm 5 of 5</param>
        /// <param name="memberName">who called - this is automatically set by the compiler to the caller's function name, so just don't set it</param>
        /// <param name="sourceFilePath">what file? also auto filled in just don't set it</param>
        /// <param name="sourceLineNumber">line number for using statics or between files with same function names, don't set it either, it's the compiler system for [callermember...] attributes</param>
        /// <returns>true if we wrote to the log for the first time in this instance of the program execution</returns>
        public bool LogOnce(string id, LogLevel level, Exception ex, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            return InternalLogOnce(id, memberName, sourceFilePath, sourceLineNumber, level, ex, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
        }

        /// <summary>
        /// Method for performing LogOnce when someone wishes to reduce a logging call to only occur once per particular instance of some
        /// kind of id for reduced run time logging (see overloads).  This is nearly the main method, and is called by many of its
        /// overloads since it mises the ex and the first parm - so please ONLY call this when you have an Exception to log, other
        /// overloads call this and also could be called directly, but please call this only when you have an ex typed variable somewhere.
        /// </summary>
        /// <param name="id">uniqueness key bool represented by an object - should be message with formatted values,or a constant, or ints, but not too random</param>
        /// <param name="level">the log level to write out if we are writing the message - if disabled, we will not log it and not update the unique list</param>
        /// <param name="ex">an expcetion</param>
        /// <param name="messageOrTemplate">a string with bracketed {0}..{4} placeholders for message formatting</param>
        /// <param name="arg1">message parm 1 of 5</param>
        /// <param name="arg2">message parm 2 of 5</param>
        /// <param name="arg3">message parm 3 of 5</param>
        /// <param name="arg4">message parm 4 of 5</param>
        /// <param name="arg5">message parm 5 of 5</param>
        /// <param name="memberName">who called - this is automatically set by the compiler to the caller's function name, so just don't set it</param>
        /// <param name="sourceFilePath">what file? also auto filled in just don't set it</param>
        /// <param name="sourceLineNumber">line number for using statics or between files with same function names, don't set it either, it's the compiler system for [callermember...] attributes</param>
        /// <returns>true if we wrote to the log for the first time in this instance of the program execution</returns>
        public bool LogOnce(bool id, LogLevel level, Exception ex, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            return InternalLogOnce(id ? "true" : "false", memberName, sourceFilePath, sourceLineNumber, level, ex, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
        }

        /// <summary>
        /// Method for performing LogOnce when someone wishes to reduce a logging call to only occur once per particular instance of some
        /// kind of id for reduced run time logging (see overloads).  This is nearly the main method, and is called by many of its
        /// overloads since it mises the ex and the first parm - so please ONLY call this when you have an Exception to log, other
        /// overloads call this and also could be called directly, but please call this only when you have an ex typed variable somewhere.
        /// </summary>
        /// <param name="level">the log level to write out if we are writing the message - if disabled, we will not log it and not update the unique list</param>
        /// <param name="ex">an expcetion</param>
        /// <param name="messageOrTemplate">a string with bracketed {0}..{4} placeholders for message formatting</param>
        /// <param name="arg1">message parm 1 of 5</param>
        /// <param name="arg2">message parm 2 of 5</param>
        /// <param name="arg3">message parm 3 of 5</param>
        /// <param name="arg4">message parm 4 of 5</param>
        /// <param name="arg5">message parm 5 of 5</param>
        /// <param name="memberName">who called - this is automatically set by the compiler to the caller's function name, so just don't set it</param>
        /// <param name="sourceFilePath">what file? also auto filled in just don't set it</param>
        /// <param name="sourceLineNumber">line number for using statics or between files with same function names, don't set it either, it's the compiler system for [callermember...] attributes</param>
        /// <returns>true if we wrote to the log for the first time in this instance of the program execution</returns>
        public bool LogOnce(LogLevel level, Exception ex, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            return InternalLogOnce(string.Empty, memberName, sourceFilePath, sourceLineNumber, level, ex, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
        }

        /// <summary>
        /// Method for performing LogOnce when someone wishes to reduce a logging call to only occur once per particular instance of some
        /// kind of id for reduced run time logging (see overloads).  This is nearly the main method, and is called by many of its
        /// overloads since it mises the ex and the first parm - so please ONLY call this when you have an Exception to log, other
        /// overloads call this and also could be called directly, but please call this only when you have an ex typed variable somewhere.
        /// </summary>
        /// <param name="id">uniqueness key int or string represented by an object - should be message with formatted values,or a constant, or ints, but not too random</param>
        /// <param name="level">the log level to write out if we are writing the message - if disabled, we will not log it and not update the unique list</param>
        /// <param name="messageOrTemplate">a string with bracketed {0}..{4} placeholders for message formatting</param>
        /// <param name="arg1">message parm 1 of 5</param>
        /// <param name="arg2">message parm 2 of 5</param>
        /// <param name="arg3">message parm 3 of 5</param>
        /// <param name="arg4">message parm 4 of 5</param>
        /// <param name="arg5">message parm 5 of 5</param>
        /// <param name="memberName">who called - this is automatically set by the compiler to the caller's function name, so just don't set it</param>
        /// <param name="sourceFilePath">what file? also auto filled in just don't set it</param>
        /// <param name="sourceLineNumber">line number for using statics or between files with same function names, don't set it either, it's the compiler system for [callermember...] attributes</param>
        /// <returns>true if we wrote to the log for the first time in this instance of the program execution</returns>
        public bool LogOnce(string id, LogLevel level, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            return InternalLogOnce(id, memberName, sourceFilePath, sourceLineNumber, level, null, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
        }

        /// <summary>
        /// Method for performing LogOnce when someone wishes to reduce a logging call to only occur once per particular instance of some
        /// kind of id for reduced run time logging (see overloads).  This is nearly the main method, and is called by many of its
        /// overloads since it mises the ex and the first parm - so please ONLY call this when you have an Exception to log, other
        /// overloads call this and also could be called directly, but please call this only when you have an ex typed variable somewhere.
        /// </summary>
        /// <param name="id">uniqueness key bool represented by an object - should be message with formatted values,or a constant, or ints, but not too random</param>
        /// <param name="level">the log level to write out if we are writing the message - if disabled, we will not log it and not update the unique list</param>
        /// <param name="messageOrTemplate">a string with bracketed {0}..{4} placeholders for message formatting</param>
        /// <param name="arg1">message parm 1 of 5</param>
        /// <param name="arg2">message parm 2 of 5</param>
        /// <param name="arg3">message parm 3 of 5</param>
        /// <param name="arg4">message parm 4 of 5</param>
        /// <param name="arg5">message parm 5 of 5</param>
        /// <param name="memberName">who called - this is automatically set by the compiler to the caller's function name, so just don't set it</param>
        /// <param name="sourceFilePath">what file? also auto filled in just don't set it</param>
        /// <param name="sourceLineNumber">line number for using statics or between files with same function names, don't set it either, it's the compiler system for [callermember...] attributes</param>
        /// <returns>true if we wrote to the log for the first time in this instance of the program execution</returns>
        public bool LogOnce(bool id, LogLevel level, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            return InternalLogOnce(id ? "true" : "false", memberName, sourceFilePath, sourceLineNumber, level, null, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
        }

        /// <summary>
        /// Method for performing LogOnce when someone wishes to reduce a logging call to only occur once per particular instance of some
        /// kind of id for reduced run time logging (see overloads).  This is nearly the main method, and is called by many of its
        /// overloads since it mises the ex and the first parm - so please ONLY call this when you have an Exception to log, other
        /// overloads call this and also could be called directly, but please call this only when you have an ex typed variable somewhere.
        /// </summary>
        /// <param name="level">the log level to write out if we are writing the message - if disabled, we will not log it and not update the unique list</param>
        /// <param name="messageOrTemplate">a string with bracketed {0}..{4} placeholders for message formatting</param>
        /// <param name="arg1">message parm 1 of 5</param>
        /// <param name="arg2">message parm 2 of 5</param>
        /// <param name="arg3">message parm 3 of 5</param>
        /// <param name="arg4">message parm 4 of 5</param>
        /// <param name="arg5">message parm 5 of 5</param>
        /// <param name="memberName">who called - this is automatically set by the compiler to the caller's function name, so just don't set it</param>
        /// <param name="sourceFilePath">what file? also auto filled in just don't set it</param>
        /// <param name="sourceLineNumber">line number for using statics or between files with same function names, don't set it either, it's the compiler system for [callermember...] attributes</param>
        /// <returns>true if we wrote to the log for the first time in this instance of the program execution</returns>
        public bool LogOnce(LogLevel level, string messageOrTemplate = null, object arg1 = null, object arg2 = null, object arg3 = null, object arg4 = null, object arg5 = null, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            return InternalLogOnce(string.Empty, memberName, sourceFilePath, sourceLineNumber, level, null, messageOrTemplate, arg1, arg2, arg3, arg4, arg5);
        }

        #endregion parms and []callermember|filepath|linenumber overloads
    }
}
