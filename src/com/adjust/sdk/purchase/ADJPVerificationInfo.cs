/*
 * Builds a purchase verification result from a JSON string, reading the message, status code and
 * verification state through ADJPUtils helpers.
 */
using System;
namespace com.adjust.sdk.purchase
{
    public class ADJPVerificationInfo
    {
        public ADJPVerificationInfo()
        {
        }

        public ADJPVerificationInfo(string jsonString)
        {
			var jsonObject = JSON.Parse(jsonString);
            // When parsing yields null, the defaults remain: status 0, a null message and a null
            // state.
            if (ReferenceEquals(jsonObject, null))
            {
                return;
            }
            this.Message = ADJPUtils.GetJsonString(jsonObject, ADJPUtils.KeyMessage);
            var statusCode = ADJPUtils.GetJsonString(jsonObject, ADJPUtils.KeyStatusCode);
            var verificationState = ADJPUtils.GetJsonString(jsonObject, ADJPUtils.KeyVerificationState);
            // Int32.Parse throws if the status code string is null or not an integer.
            this.StatusCode = Int32.Parse(statusCode);
            this.VerificationState = ADJPUtils.StringToVerificationState(verificationState);
        }

        public
        int StatusCode { get; set; }

        public
        string Message { get; set; }

        public
        ADJPVerificationState? VerificationState { get; set; }
    }
}
