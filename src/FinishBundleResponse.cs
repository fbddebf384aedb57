using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SvcPckDeliveryFileTrans
{
    [DataContract(Name="FinishBundleResp",Namespace="http://tempuri.org/PrepUpResp")]
    public class FinishBundleResponse
    {

        /// <summary>
        /// Wire name is "Success"; an absent value deserializes
        /// as false.
        /// </summary>
        [DataMember(Name="Success",IsRequired=false)]
        public Boolean Success { get; set; }


    }
}
