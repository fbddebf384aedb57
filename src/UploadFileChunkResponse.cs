/*
 * Reports whether one uploaded chunk was accepted; Success is required on the wire while Error is
 * optional.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SvcPckDeliveryFileTrans
{
    [DataContract(Name="UploadFileChunkResp",Namespace="http://tempuri.org/PrepUpResp")]
    public class UploadFileChunkResponse
    {
        [DataMember(Name="Success", IsRequired = true)]
        public Boolean Success { get; set; }

        public enum ErrorType { ConcurrentUpload, FileNotFound, InvalidChunk, Unspecified }

        /// <summary>
        /// When absent, Error deserializes as ConcurrentUpload, the enum's zero value.
        /// </summary>
        [DataMember(Name="Error",IsRequired=false)]
        public ErrorType Error { get; set; }
    }

}
