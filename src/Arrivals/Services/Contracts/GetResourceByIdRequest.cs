/*
 * Data contract carrying one required resource id. The constructor rejects null, and the setter is
 * private, so outside code sets the id only through the constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Arrivals.Services.Contracts
{
    [DataContract]
    public class GetResourceByIdRequest
    {
        public GetResourceByIdRequest(string resourceId)
        {
            this.ResourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
        }

        [DataMember(IsRequired = true)]
        public string ResourceId { get; private set; }
    }
}
