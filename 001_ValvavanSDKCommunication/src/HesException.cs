using System.Text;

namespace Valvavan.SDK.Communication
{
    public class HesException: ValvavanException
    {
        public string ServerErrorMessage { get; set; }

        public HesException(ValvavanErrorCode code, string serverErrorMessage, params object[] parameters)
            :base(code, parameters)
        {
            ServerErrorMessage = serverErrorMessage;
        }

        public override string Message
        {
            get
            {
                if (ErrorCode == ValvavanErrorCode.HesNotConnected)
                    return base.Message;

                StringBuilder sb = new StringBuilder("Server: ");

                if (ErrorCode == ValvavanErrorCode.ThirdPartyException)
                    sb.Append(ServerErrorMessage);
                else
                    sb.Append(base.Message);

                return sb.ToString();
            }
        }
    }
}
