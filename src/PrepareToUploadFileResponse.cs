/*
 * Carries the reply to a prepare-to-upload request: the chunk index to send next and an internal
 * hash. Both are required, so a reply missing either fails deserialization.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SvcPckDeliveryFileTrans
{
    [DataContract(Name="PrepareToUploadFileResp",Namespace="http://tempuri.org/PrepUpResp")]
    public class PrepareToUploadFileResponse
    {
        #region new form:

        [DataMember(Name="NextChunkIndex", IsRequired = true)]
        public Int32 NextChunkIndex { get; set; }

        [DataMember(Name="InternalHash", IsRequired = true)]
        public String InternalHash { get; set; }


        #endregion

    }

}
