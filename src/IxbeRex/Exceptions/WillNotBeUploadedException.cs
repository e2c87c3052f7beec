/*
 * InvalidOperationException for items that will not be uploaded. It carries a
 * WillNotBeUploadedErrorCode, which is also added to Message.
 */
using System;

namespace IxbeRex.Exceptions
{
    public class WillNotBeUploadedException : InvalidOperationException 
    {
        public WillNotBeUploadedErrorCode ErrorCode { get; private set; }

        public WillNotBeUploadedException(String msg, WillNotBeUploadedErrorCode errorCode) : base(msg)
        {
            ErrorCode = errorCode;
        }

        public WillNotBeUploadedException(String msg, WillNotBeUploadedErrorCode errorCode, Exception e) : base (msg, e)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Message is the base message followed by ", ErrorCode=" and the code's enum name, so logs
        /// that print only Message still show the code.
        /// </summary>
        public override string Message
        {
            get
            {
                return base.Message + string.Format(", ErrorCode={0}", ErrorCode);
            }
        }
    }
}
