/*
 * Wraps the outcome of an HES call as an error code plus an optional message. A generic subclass
 * also carries a payload. Constructors cover defaults, copies, explicit codes and exceptions. When
 * no code is given, a response starts as UnknownError rather than Ok.
 */
using System;
using Valvavan.SDK.Communication;

namespace Valvavan.SDK.Communication.HES.Client
{
    public class HesResponse
    {
        public ValvavanErrorCode Code { get; set; }
        public string Message  { get; set; }

        /// <summary>
        /// Defaulting to UnknownError means a response whose code is never set is not read as a
        /// success.
        /// </summary>
        public HesResponse()
        {
            Code = ValvavanErrorCode.UnknownError;
        }

        public HesResponse(HesResponse copy) : this(copy.Code, copy.Message)
        {
        }

        public HesResponse(ValvavanErrorCode code)
        {
            Code = code;
        }

        public HesResponse(ValvavanErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public HesResponse(Exception ex)
        {
            // A ValvavanException keeps its own error code and message. Any other exception
            // becomes ThirdPartyException with only its top-level message.
            if (ex is ValvavanException valvavanException)
            {
                Code = valvavanException.ErrorCode;
                Message = valvavanException.Message;
            }
            else
            {
                Code = ValvavanErrorCode.ThirdPartyException;
                Message = ex.Message;
            }
        }

        /// <summary>
        /// Shared success response with Ok and an empty message, reachable without constructing a
        /// new instance.
        /// </summary>
        public static HesResponse Ok = new HesResponse(ValvavanErrorCode.Ok, string.Empty);
    }

    public class HesResponse<T> : HesResponse
    {
        public T Data { get; set; }

        public HesResponse()
        {
            Code = ValvavanErrorCode.UnknownError;
        }

        public HesResponse(HesResponse<T> copy) : this(copy.Data, copy.Code, copy.Message)
        {
        }

        /// <summary>
        /// Supplying data alone marks the response as Ok. The other non-copy constructors leave
        /// Data at its default.
        /// </summary>
        public HesResponse(T data)
        {
            Data = data;
            Code = ValvavanErrorCode.Ok;
        }

        public HesResponse(Exception ex) : base(ex)
        {
        }

        public HesResponse(ValvavanErrorCode code)
        {
            Code = code;
        }

        public HesResponse(ValvavanErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        /// <summary>
        /// Runs the code-and-message constructor first, then assigns Data.
        /// </summary>
        public HesResponse(T data, ValvavanErrorCode code, string message) : this(code, message)
        {
            Data = data;
        }
    }
}
