using System;

namespace Veltano.PluManager.Exceptions
{
    /// <summary>
    /// A failure in the exchange with the register: a caption, a hint for the user and a technical
    /// detail for the log. Message joins the caption and the hint, which is what windows show.
    /// IsError is false only for a cancel raised through a status update.
    /// </summary>
    public class EcrCommunicationException : Exception
    {
        public EcrCommunicationException(bool is_error, string caption, string hint, string detail)
            : this(is_error, caption, hint, detail, LowLevelCommunication.ErrorCode.OK)
        {
        }

        public EcrCommunicationException(bool is_error, string caption, string hint, string detail, LowLevelCommunication.ErrorCode error_code)
            : base(caption + ": " + hint)
        {
            IsError = is_error;
            Caption = caption;
            Hint = hint;
            Detail = detail;
            ErrorCode = error_code;
        }

        public EcrCommunicationException(string caption, string hint, string detail)
            : this(true, caption, hint, detail)
        {
        }

        public bool IsError { get; }
        public string Caption { get; }
        public string Hint { get; }
        public string Detail { get; }
        public LowLevelCommunication.ErrorCode ErrorCode { get; }
    }
}
