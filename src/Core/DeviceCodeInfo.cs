/*
 * Data holder for a user code, verification URI and message.
 */
using System.Web.Script.Serialization;

namespace FendaNix.Core
{
    public sealed class DeviceCodeInfo
    {
        public string UserCode;
        public string VerificationUri;
        public string Message;
    }
}
