using System;
using System.Text;

namespace Valvavan.SDK.Communication
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Creates a comprehensive message from the exception, including all aggregated exceptions if present
        /// </summary>
        public static string FlattenMessage(this Exception ex)
        {
            if (ex is AggregateException agex)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var innerEx in agex.Flatten().InnerExceptions)
                {
                    if (sb.Length > 0)
                        sb.Append(Environment.NewLine);
                    sb.Append(innerEx.Message);
                }

                return sb.ToString();
            }
            else if (ex.InnerException != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(ex.Message);

                do
                {
                    sb.Append(Environment.NewLine);
                    ex = ex.InnerException;
                    sb.Append(ex.Message);
                } while (ex.InnerException != null);

                return sb.ToString();
            }
            else
            {
                return ex.Message;
            }
        }
    }
}
