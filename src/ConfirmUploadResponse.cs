/*
 * Holds the service's reply to an upload confirmation: a required Confirmed flag, an optional
 * internal hash and an optional error code.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SvcPckDeliveryFileTrans
{
    [DataContract(Name="ConfirmUploadResp",Namespace="http://tempuri.org/PrepUpResp")]
    public class ConfirmUploadResponse
    {
        [DataMember(Name="Confirmed", IsRequired = true)]
        public Boolean Confirmed { get; set; }

        [DataMember(Name="FileInternalHash",IsRequired=false)]
        public String FileInternalHash { get; set; }

        public enum ConfirmErrorType { ConcurrentUpload, FileNotFound, InvalidHash, Unspecified }

        /// <summary>
        /// When absent, Error deserializes as the enum's zero value, ConcurrentUpload, not
        /// Unspecified.
        /// </summary>
        [DataMember(Name="Error",IsRequired=false)]
        public ConfirmErrorType Error { get; set; }
    }

}
