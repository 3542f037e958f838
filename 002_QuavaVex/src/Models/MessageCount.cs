/*
 * Holds a nullable message count and a nullable success flag for data binding. A new instance
 * starts as successful with zero messages.
 */
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Models
{
    public class MessageCount : BindableBase
    {
        public MessageCount()
        {
            isSuccess = true;
            msgCount = 0;
        }

        public bool? isSuccess
        {
            get;
            set;
        }

        public long? msgCount
        {
            get;
            set;

        }
        /// <summary>
        /// A null count reads as 0.
        /// </summary>
        public long GetMsgCount()
        {
            if (this.msgCount.HasValue)
                return this.msgCount.Value;

            return 0;
        }
    }
}
