/*
 * Data holder for a user code, verification URI and message.
 */

namespace FendaNix.Core
{
    public sealed class DeviceCodeInfo
    {
        public string UserCode;
        public string VerificationUri;
        public string Message;
    }
}
