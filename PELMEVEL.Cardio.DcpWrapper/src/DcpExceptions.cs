using System;
using System.Linq;
using System.Runtime.Serialization;
using PELMEVEL.Cardio.DcpWrapper.Resources;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Helper extensions for the <see cref="Exception"/> class.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Extension combining DCP error handling with the .NET framework.
        /// Calls the static <see cref="DcpWrapper.DcpFault"/> function internally.
        /// Allows trapping the exception in a try/catch, rather than in the
        /// static DcpCallbacks wrapper method.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns>DcpStatus.OK if no actual exception is passed in (null), otherwise the status returned by DcpFault.</returns>
        public static int ReportFault(this Exception exception)
        {
            // Stays OK when the exception is null, so a caller can pass a caught-or-null exception
            // straight through and get a success code.
            DcpStatus status = DcpStatus.OK;
            // The callback exception is tested first because it carries its own origin, code and
            // detail; every other type is reported as a general server failure from the receiver.
            if (exception is DcpCallbackException)
            {
                DcpCallbackException dce = exception as DcpCallbackException;
                status = DcpWrapper.DcpFault(dce.ErrorOrigin, dce.Message, dce.ErrorCode, dce.ErrorDetail);
            }
            else if (exception is OutOfMemoryException)
            {
                // Out-of-memory gets its own branch so the report uses only the original message,
                // without formatting a new string while memory is short.
                OutOfMemoryException ome = exception as OutOfMemoryException;
                status = DcpWrapper.DcpFault(DcpErrorOrigin.Receiver, ome.Message, DcpErrorCode.ServerGeneralFailure, null);
            }
            else if (exception != null)
            {
                // The type name is kept in the text because the fault report has no other field
                // that records which managed exception occurred.
                string message = string.Format("Unexpected exception ({0}) : {1}", exception.GetType().Name, exception.Message);
                status = DcpWrapper.DcpFault(DcpErrorOrigin.Receiver, message, DcpErrorCode.ServerGeneralFailure, null);
            }

            return (int)status;
        }
    }

    /// <summary>
    /// Exceptions thrown <b>into</b> native code must (a) derive from ApplicationException (or a derivation thereof)
    /// and (b) be serializable (see http://msdn.microsoft.com/en-us/library/ms229064.aspx for more details).
    /// Additonally, exceptions thrown from managed code must catch <b>all</b> exceptions and throw this exception
    /// type. .NET-specific exceptions thrown into native code will crash the process
    /// (see http://support.microsoft.com/kb/893834 for further explanation).
    /// </summary>
    [Serializable]
    public class DcpException : ApplicationException
    {
        /// <summary>
        /// When no message is given, the inner exception's message is used, so a wrapped exception
        /// still shows readable text.
        /// </summary>
        public DcpException(string message = null, Exception innerException = null)
            : base(message ?? (innerException != null ? innerException.Message : null), innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected DcpException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Must read the same key that GetObjectData writes, or deserialization across the
            // AppDomain boundary throws.
            IsFatal = info.GetBoolean("IsFatal");
        }

        /// <summary>
        /// Does this exception have a fatal native server DcpFault as its cause
        /// </summary>
        public bool IsFatal { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // Extra state must be added explicitly here; the base class serializes only its own
            // fields.
            info.AddValue("IsFatal", IsFatal);
        }
    }

    [Serializable]
    public class DcpCallbackException : DcpException
    {
        /// <summary>
        /// This overload never sets an inner exception, so the message given (or null) is the whole
        /// description.
        /// </summary>
        public DcpCallbackException(DcpErrorOrigin errorOrigin, DcpErrorCode errorCode, string message = null, string errorDetail = null)
            : base(message, null)
        {
            ErrorOrigin = errorOrigin;
            ErrorCode = errorCode;
            ErrorDetail = errorDetail;
        }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected DcpCallbackException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Origin and code are read back as Int16, so their serialized values must fit that
            // size and type.
            ErrorOrigin = (DcpErrorOrigin)info.GetInt16("ErrorOrigin");
            ErrorCode = (DcpErrorCode)info.GetInt16("ErrorCode");
            ErrorDetail = info.GetString("ErrorDetail");
        }

        /// <summary>
        /// This overload leaves ErrorDetail null, which ReportFault passes on to DcpFault as is.
        /// </summary>
        public DcpCallbackException(DcpErrorOrigin errorOrigin, DcpErrorCode errorCode, Exception innerException, string message = null)
            : base(message, innerException)
        {
            ErrorOrigin = errorOrigin;
            ErrorCode = errorCode;
        }

        public DcpErrorOrigin ErrorOrigin { get; private set; }
        public DcpErrorCode ErrorCode { get; private set; }
        public string ErrorDetail { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // part of the DCPCallback exception interface that we need to transport with the exception across the AppDomains
            info.AddValue("ErrorOrigin", ErrorOrigin);
            info.AddValue("ErrorCode", ErrorCode);
            info.AddValue("ErrorDetail", ErrorDetail);
        }
    }

    [Serializable]
    public class DcpStatusException : DcpException
    {
        public DcpStatusException(IDcpContext context, DcpStatus status, Exception innerException = null)
            : base(MakeMessage(context), innerException)
        {
            Status = status;
            if (status == DcpStatus.DpwsCallFailed)
            {
                // The DPWS error is fetched only for a failed DPWS call, so it stays null for
                // every other status.
                DpwsError = UnsafeNativeMethods.dcpGetDPWSError(context.Context);
            }
        }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected DcpStatusException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // DpwsError is read back as a nullable value, since it is null for every status other
            // than a failed DPWS call.
            Status = (DcpStatus)info.GetInt16("Status");
            DpwsError = (DpwsError?)info.GetValue("DpwsError", typeof(DpwsError?));
        }

        public DcpStatusException(IDcpContext context, DcpStatus status, string functionName, Exception innerException = null)
            : base(MakeMessage(context, functionName), innerException)
        {
            Status = status;
            if (status == DcpStatus.DpwsCallFailed)
            {
                DpwsError = UnsafeNativeMethods.dcpGetDPWSError(context.Context);
            }
        }
        public DcpStatus Status { get; private set; }
        public DpwsError? DpwsError { get; private set; }

        private static string MakeMessage(IDcpContext context, string functionName = null)
        {
            // The native error text is read when the exception is built, so the exception must be
            // created right after the failing call, before another call replaces that text.
            string message = DcpWrapper.GetErrorMessage();

            if (!string.IsNullOrEmpty(functionName))
            {
                // The function name goes on its own line in front of the native error text.
                message = string.Format(Strings.ErrorInDcpFunction, functionName) + Environment.NewLine + message;
            }

            return message;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("Status", Status);
            info.AddValue("DpwsError", DpwsError);
        }
    }
}
