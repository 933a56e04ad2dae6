/*
 * Carries the outcome of an operation: a success flag, an error code and text, an optional
 * exception, and a growing list of extra info strings.
 */
using System;
using System.Collections.Generic;

namespace PELMEVEL.Cardio.DCPServer.Common
{
    public class StdReply
    {
        public bool IsSuccess { get; set; }
        public bool IsReported { get; set; }
        public int ErrorCode { get; set; }
        public int ReplyId { get; set; }
        public string ErrorMessage { get; set; }
        public string CommentText { get; set; }
        public Exception Exception { get; private set; }

        /// <summary>
        /// Returns the live backing list, so later AddInfo calls show up through a reference
        /// fetched earlier.
        /// </summary>
        public IEnumerable<string> ExtraInfos
        {
            get
            {
                return _extraInfos;
            }
        }
        public void ReportException(Exception e)
        {
            Exception = e;
            // e must be non-null. An exception "A" wrapping "B" gives the type name, " : ", then
            // "A\nB\n", so each message in the chain ends with a newline.
            ErrorMessage = e.GetType().Name + " : " + AddException(e);
        }

        public void AddInfo(string info)
        {
            _extraInfos.Add(info);
        }

        private static string AddException(Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }

            return e.Message + "\n" + AddException(e.InnerException);
        }

        private readonly List<string> _extraInfos = new List<string>();
    }
}
