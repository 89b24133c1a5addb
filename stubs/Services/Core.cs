// Stand-in for Unity Gaming Services' core package (Unity.Services.Core): initialization and the
// request error type. The stand-in services keep their data in the stand-ins' data folder.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static async Task InitializeAsync()
        {
            // Like the real call, this completes on a later frame.
            await Task.Yield();
        }
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public static class CommonErrorCodes
    {
        public const int TransportError = 1;
        public const int Conflict = 8;
    }
}
