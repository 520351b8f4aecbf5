using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Arrivals.Services.Contracts
{
    /// <summary>
    /// Базовый запрос операции со скриншотом.
    /// </summary>
    [DataContract]
    public class ScreenshotOperationRequest
    {
    }
}
